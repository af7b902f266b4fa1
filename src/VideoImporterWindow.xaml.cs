/*
 * Shows a video in an embedded VLC player, lets the user choose a time range with a range slider
 * or start/end time boxes, and extracts frames from that range into .smpt files in OutputFolder.
 * The first time playback starts, MediaPlayer_VideoPreperation reads the duration, frame size and
 * frame rate, then builds a strip of thumbnails with FFMpeg on a background thread and uses it as
 * the slider background. The slider handlers and the time-box handlers update each other, and two
 * flags stop each side from feeding its change back to the other. GetFrames works out the start,
 * end and step in milliseconds, then on a worker thread has FFMpeg take snapshots. Each snapshot
 * is converted by an external tool in CreateSMPT, renamed by its timestamp and recorded in a
 * VideoImportResult. That result is passed to OnGeneratedAll once every snapshot task has
 * completed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.WindowsAPICodePack.Shell;
using Vlc.DotNet.Core;
using Vlc.DotNet.Core.Interops.Signatures;
using Vlc.DotNet.Wpf;
using PhotomeshTools;
using MahApps.Metro.Controls;

namespace PhotomeshWpfControls
{
    public partial class VideoImporterWindow : MetroWindow
    {
        /// <summary>
        /// GetFrames creates this folder if it is missing and writes each converted frame into it
        /// as &lt;prefix&gt;_&lt;milliseconds&gt;.smpt.
        /// </summary>
        public string OutputFolder = String.Empty; //folder where video will placed
        /// <summary>
        /// The thumbnail strip is split into this many equal slots, and the media length is divided
        /// into this many intervals, one snapshot per interval.
        /// </summary>
        public const int ThumbnailsCount = 10;
        /// <summary>
        /// Subtracted from the slider width when rangeSlider_CentralThumbDragStarted turns a drag
        /// offset into a slider fraction.
        /// </summary>
        private const float ThumbsWidth = 20f;
        /// <summary>
        /// Background of stackPanelMinMaxValue. Its ImageSource is replaced after each thumbnail
        /// batch, and Stretch.None keeps the strip at its pixel size.
        /// </summary>
        private readonly ImageBrush thumbnailsBrush = new ImageBrush() { Stretch = Stretch.None };
        /// <summary>
        /// Created on the first extract click and cancelled by the cancel button; its token is
        /// passed to the FFMpeg calls in GetFrames.
        /// </summary>
        private CancellationTokenSource cts;        
        public VlcControl vlcWpfControl;
        public Vlc.DotNet.Forms.VlcControl VlcControl;
        public TimeSpan mediaDuration { get; set; }
        /// <summary>
        /// Folder that holds the VLC native libraries, a "VLC" subfolder of the application base
        /// directory.
        /// </summary>
        private DirectoryInfo libDir = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VLC"));
        /// <summary>
        /// Frame size and rate start at zero, which means unknown; MediaPlayer_VideoPreperation
        /// probes the file while any of them is zero.
        /// </summary>
        uint videoWidth = 0;
        uint videoHeight = 0;
        /// <summary>
        /// Set by the FFMpeg probe. GetFrames reads its Rotate value to decide whether width and
        /// height are swapped.
        /// </summary>
        FFMpeg.VideoInfo videoInfo;
        float videoFPS = 0;
        private FileInfo videoPath { get; set; }
        /// <summary>
        /// Length in milliseconds, from the player or from the FFMpeg duration. Zero means unknown,
        /// and GetFrames then probes the file itself.
        /// </summary>
        private long mediaLength { get; set; }
        /// <summary>
        /// When true, GenerateUID skips the native call and returns an empty string, so frame files
        /// are named after the video file.
        /// </summary>
        public bool UseLegacyAuxFileFormat { get; set; }

        /// <summary>
        /// Native function whose returned string, when not blank, becomes the prefix of every frame
        /// file name.
        /// </summary>
        [DllImport("tbplugswrapper.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, BestFitMapping = false)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public static extern string CalcUniqueName(string FileName);

        /// <summary>
        /// Disposes the underlying VLC player once the base closing logic has run.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
            VlcControl.myVlcMediaPlayer.Dispose();
        }
        /// <summary>
        /// Builds the VLC WPF control in code and hosts it in VLC_StackPanel. Options are set
        /// before EndInit, and the media itself is set later, in Window_Loaded.
        /// </summary>
        public VideoImporterWindow(string videoPath)
        {
            InitializeComponent();
            this.videoPath = new FileInfo(videoPath);
           

            vlcWpfControl = new VlcControl()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = System.Windows.Media.Brushes.Transparent
            };

            VlcControl = vlcWpfControl.MediaPlayer;
            VlcControl.VlcLibDirectory = libDir;
            VlcControl.BackColor = System.Drawing.Color.Black;
            this.VlcControl.Name = "vlcControl1";
            VlcControl.Spu = -1; //отключить субтитры в плеере
            this.VlcControl.TabIndex = 0;
            this.VlcControl.Text = "vlcControl1";
            VlcControl.PositionChanged += (s, e) => //изменения позиции ползунка виде => и т.д.
            {
                // The player raises this event off the UI thread, so the marker is moved through
                // the dispatcher. A position of 0.25 on an 800 px slider puts the marker 200 px
                // from the left.
                Dispatcher.Invoke(new Action(() => recCurrentValue.Margin = new Thickness(e.NewPosition * rangeSlider.ActualWidth, 0, 0, 0)));
            };
            VlcControl.Click += VlcControl_Click;

            // These options ask VLC for VA-API hardware decoding and no audio output; they have to
            // be in place before EndInit below.
            VlcControl.VlcMediaplayerOptions = new string[] { "--avcodec-hw", "vaapi", "--no-audio" };

            stackPanelMinMaxValue.Background = thumbnailsBrush;

            VLC_StackPanel.Children.Add(vlcWpfControl);

            VlcControl.EndInit();

            // Zero widths mean no range shading is drawn until the slider values first change.
            recMaxValue.Width = 0;
            recMinValue.Width = 0;

            // The converter gets its window reference later, through Init in Window_Loaded.
            rangeSlider.AutoToolTipTextConverter = new RangeBarToolTipTextConverter();
        }

        /// <summary>
        /// Raised on the worker thread started by GetFrames, not on the UI thread, after all
        /// snapshot tasks have completed.
        /// </summary>
        public event Action<VideoImportResult> OnGeneratedAll;
        /// <summary>
        /// Starts playback from the lower end of the chosen range when the player is idle, opening,
        /// paused or stopped, and pauses it when it is buffering, playing or ended. In the error
        /// state a click does nothing.
        /// </summary>
        private void VlcControl_Click(object sender, EventArgs e)
        {
            switch (vlcWpfControl.MediaPlayer.State)
            {
                case MediaStates.NothingSpecial:
                case MediaStates.Opening:
                case MediaStates.Paused:
                case MediaStates.Stopped:
                    // Slider values are fractions from 0 to 1, the same scale as the player
                    // Position, so the lower value is used directly.
                    vlcWpfControl.MediaPlayer.Position = (float)rangeSlider.LowerValue;
                    vlcWpfControl.MediaPlayer.Play();
                    break;
                case MediaStates.Buffering:
                case MediaStates.Playing:
                case MediaStates.Ended:
                    vlcWpfControl.MediaPlayer.Pause();
                    break;
                case MediaStates.Error:
                default:
                    break;
            }
        }
        /// <summary>
        /// Time format for the start and end boxes, for example 00:01:05.250.
        /// </summary>
        string _TimeSpanFormat = "hh\\:mm\\:ss\\.fff";

        /// <summary>
        /// One-shot handler for the first Playing event. It unsubscribes itself first, so later
        /// plays do not run it again. It fills in duration, length, size and frame rate from
        /// FFMpeg, shell properties or the player, then resets the slider and builds the thumbnail
        /// strip.
        /// </summary>
        private void MediaPlayer_VideoPreperation(object sender, VlcMediaPlayerPlayingEventArgs e)
        {
            var p = (VlcMediaPlayer)sender;
            p.Playing -= new EventHandler<VlcMediaPlayerPlayingEventArgs>(MediaPlayer_VideoPreperation);
            mediaDuration = p.GetMedia().Duration;
            mediaLength = p.Length;

            if (videoWidth == 0 || videoHeight == 0 || videoFPS == 0)
            {
                videoInfo = FFMpeg.GetVideoInfo(videoPath.FullName, CancellationToken.None);
                // A missing width or height stays 0.
                videoWidth = videoInfo.Width ?? 0; //width not provided
                videoHeight = videoInfo.Height ?? 0; //height not provided

                var shell = ShellObject.FromParsingName(videoPath.FullName);
                ShellProperty<uint?> frameRateProperty = shell.Properties.GetProperty<uint?>("System.Video.FrameRate");
                ShellProperty<uint?> frameWidthProperty = shell.Properties.GetProperty<uint?>("System.Video.FrameWidth");
                ShellProperty<uint?> frameHeightProperty = shell.Properties.GetProperty<uint?>("System.Video.FrameHeight");
                // Shell properties, when all three are present, take precedence over the FFMpeg
                // width and height.
                if (frameRateProperty.Value != null && frameWidthProperty.Value != null && frameHeightProperty.Value != null)
                {
                    // The shell reports frame rate in frames per 1000 seconds, so 29970 becomes
                    // 29.97.
                    videoFPS = frameRateProperty.Value.Value / 1000f;
                    videoWidth = frameWidthProperty.Value.Value;
                    videoHeight = frameHeightProperty.Value.Value;
                }
                else
                {
                    // Falls back to the player for size, length and frame rate. A nonzero result
                    // from GetVideoSize is treated as a failure: the user is told and the window
                    // closes.
                    int resSize = p.GetVideoSize(0, ref videoWidth, ref videoHeight);
                    mediaDuration = p.GetMedia().Duration;
                    mediaLength = p.Length;
                    videoFPS = p.FramesPerSecond;
                    if (resSize != 0)
                    {
                        MessageBox.Show(videoPath + " - mismatch data file", "Error open file", MessageBoxButton.OK, MessageBoxImage.Error);
                        // The close is handed to a task that invokes onto the window thread after
                        // a 300 ms pause, instead of being called directly in this player
                        // callback.
                        Task t = new Task(() => this.Invoke(() =>
                        {
                            Thread.Sleep(300);
                            this.Close();
                        }));
                        t.Start();
                        return;
                    }
                }

            }

            // Each of the 10 thumbnails gets a tenth of the slider width, with the height scaled
            // to the video aspect. An 800 px slider and a 1920x1080 video give 80x45 thumbnails.
            // This handler runs on the player's thread, so the width is read on the UI thread.
            var takenWidth = (uint)(Dispatcher.Invoke(() => rangeSlider.ActualWidth) / ThumbnailsCount);
            var takenHeight = (uint)(takenWidth * (1.0 * videoHeight / videoWidth));
            
            // A 60000 ms video gives a 6000 ms step between thumbnails.
            var stepMS = p.Length / ThumbnailsCount;

            // Runs on its own thread and builds one bitmap as wide as all the slots together,
            // takenWidth × ThumbnailsCount pixels, filling it as FFMpeg reports snapshot files.
            Action ShowThumbnails = () =>
                        {
                            Bitmap bitmap = new Bitmap((int)(takenWidth * ThumbnailsCount), (int)takenHeight);
                            List<string> thumbnails = new List<string>();

                            FFMpeg conv = new FFMpeg();

                            Action<FFMpeg.OnCreatedEventArgs> OnCreated = (FFMpeg.OnCreatedEventArgs OnCreatedRes) =>
                            {
                                var takenThumbnails = OnCreatedRes.Files.Select(f => f.FileName).ToList();
                                // Callbacks run on several threads at once, so the list and the
                                // strip bitmap are each used by one thread at a time.
                                lock (thumbnails) thumbnails.AddRange(takenThumbnails);
                                foreach (var thumbnail in takenThumbnails)
                                {
                                    // The slot number is the digits between the last underscore
                                    // and ".png". The numbers start at 1, so "clip_3.png" is drawn
                                    // at x = 2 × takenWidth.
                                    var index = int.Parse(Regex.Match(thumbnail, "(?<=_)[0-9]{1,}(?=\\.png$)").Value);
                                    lock (bitmap)
                                    using (Graphics gr = Graphics.FromImage(bitmap))
                                    {
                                        try
                                        {
                                            var requestTime = DateTime.Now;
                                            while (!File.Exists(thumbnail) && DateTime.Now.Subtract(requestTime).TotalSeconds < 15) Thread.Sleep(500);
                                            using (Bitmap bmimg = new Bitmap(thumbnail))
                                            {
                                                gr.DrawImage(bmimg, (index - 1) * (int)takenWidth, 0);
                                            }
                                        }
                                        catch { }
                                    }
                                    // Each drawn file is deleted and removed from the list, so the
                                    // final cleanup only touches files that were never handled
                                    // here.
                                    try
                                    {
                                        File.Delete(thumbnail);
                                        lock (thumbnails) thumbnails.Remove(thumbnail);
                                    }
                                    catch { }
                                }
                                // After every batch, the whole strip drawn so far is converted and
                                // shown, so thumbnails appear progressively.
                                Dispatcher.Invoke(() =>
                                {
                                    try
                                    {
                                        lock (bitmap) thumbnailsBrush.ImageSource = (BitmapFrame)new BitmapToImageSourceConverter().Convert(bitmap, typeof(ImageSource), null, CultureInfo.InvariantCulture);
                                    }
                                    catch { }
                                });

                            };

                            // Snapshots fall at the middle of each interval. For a 60000 ms video:
                            // start 3000, step 6000, end 63000, so frames come at 3 s, 9 s, … 57
                            // s.
                            TimeSpan takenTS = TimeSpan.FromMilliseconds(stepMS);
                            TimeSpan startTimeTS = TimeSpan.FromMilliseconds(stepMS / 2);
                            TimeSpan endTimeTS = TimeSpan.FromMilliseconds(stepMS / 2 + stepMS * ThumbnailsCount);

                            // Each snapshot is requested at the size of one slot.
                            conv.TakeSnapshots(videoPath.FullName, startTimeTS, endTimeTS, takenTS, (int)takenWidth, (int)takenHeight, OnCreated, CancellationToken.None);

                            // Deletes any thumbnail files still listed after TakeSnapshots
                            // returns.
                            lock (thumbnails)
                            foreach (var thumbnail in thumbnails.ToList())
                                try
                                {
                                    File.Delete(thumbnail);
                                }
                                catch { }
                        };

            // Moves each bound away and back so both value-changed handlers fire again now that
            // the duration is known. OnUpperValueChanged did nothing earlier while the duration
            // was zero. This order keeps the lower value no greater than the upper value at every
            // step.
            Action ResetRange = () =>
            {
                rangeSlider.UpperValue = 0;
                rangeSlider.UpperValue = 1;
                rangeSlider.LowerValue = 1;
                rangeSlider.LowerValue = 0;
            };

            this.Dispatcher.Invoke(ResetRange);
            // Thumbnails are built on a separate thread so this player callback can return at
            // once.
            new Thread(() => { ShowThumbnails(); }).Start();

        }




        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }


        /// <summary>
        /// Sizes the player to its host panel; called on load and on every resize of
        /// VLC_StackPanel.
        /// </summary>
        private void CalculateVlcControlSize()
        {
            vlcWpfControl.MediaPlayer.Width = (int)VLC_StackPanel.ActualWidth;
            vlcWpfControl.MediaPlayer.Height = (int)VLC_StackPanel.ActualHeight;
        }

        /// <summary>
        /// The Playing handler is subscribed before Play so it catches the first start. The
        /// VideoOutChanged handler pauses the player, leaving the preview still once video output
        /// changes. The slider is then set to the full range.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The null arguments are fine because the handler reads only the controls, never its
            // parameters.
            comboFocalLengthNormalization_SelectionChanged(null, null);
            CalculateVlcControlSize();
            VlcControl.SetMedia(videoPath);
            VlcControl.myVlcMediaPlayer.Playing += new EventHandler<VlcMediaPlayerPlayingEventArgs>(this.MediaPlayer_VideoPreperation);
            VlcControl.Play();
            VlcControl.VideoOutChanged += (VlcPlayer, args) =>
            {
                VlcControl.Pause();
            };
            rangeSlider.LowerValue = 0;
            rangeSlider.UpperValue = 1;
            (rangeSlider.AutoToolTipTextConverter as RangeBarToolTipTextConverter).Init(this);
        }

        private void VLC_StackPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            CalculateVlcControlSize();
        }

        private void RangeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

        }

        /// <summary>
        /// Shades the slider up to the lower handle and between the handles, then seeks the player
        /// there. On an 800 px panel with lower 0.2 and upper 0.7, recMinValue is 160 px wide and
        /// recMaxValue 400 px. The 0.0001 minimum keeps the width positive when the handles meet.
        /// </summary>
        private void OnLowerValueChanged(object sender, RangeParameterChangedEventArgs e)
        {
            float lovalue = (float)e.NewValue;
            recMinValue.Width = Math.Round(stackPanelMinMaxValue.ActualWidth * lovalue,4);
            recCurrentValue.Margin = new Thickness(recMinValue.Width, 0, 0, 0);

            var w = Math.Round(stackPanelMinMaxValue.ActualWidth * rangeSlider.UpperValue - recMinValue.Width,4);
            recMaxValue.Width = w > 0 ? w : 0.0001;

            VlcControl.Position = lovalue; 

            // Skipped when the change came from typing in txtStartFrom. Otherwise the flag set
            // here makes txtStartFrom_TextChanged ignore the text written back.
            if (!_IsDurationManuallyChanging)
                try
                {
                    _IsRangeBarManuallyChanging = true;
                    // A 120 s duration at 0.25 writes 00:00:30.000.
                    this.txtStartFrom.Text = TimeSpan.FromMilliseconds(this.mediaDuration.TotalMilliseconds * lovalue).ToString(_TimeSpanFormat);
                }
                finally
                {
                    _IsRangeBarManuallyChanging = false;
                }

        }

        private void OnLowerDragStarted(object sender, DragStartedEventArgs e)
        {

        }

        private void OnUpperDragStarted(object sender, DragStartedEventArgs e)
        {

        }

        private void OnLowerDragCompleted(object sender, DragCompletedEventArgs e)
        {

        }

        private void OnUpperDragCompleted(object sender, DragCompletedEventArgs e)
        {

        }

        /// <summary>
        /// Does nothing while the duration is still unknown. ResetRange fires it again once the
        /// duration has been read.
        /// </summary>
        private void OnUpperValueChanged(object sender, RangeParameterChangedEventArgs e)
        {
            if (mediaDuration.TotalMilliseconds == 0)
            {
                e.Handled = false;
                return;
            }
            float upvalue = (float)e.NewValue;
            // Width from the lower handle to the upper one. The marker is then placed at the right
            // edge of the shaded range, and the player seeks there.
            recMaxValue.Width = Math.Round(stackPanelMinMaxValue.ActualWidth * upvalue - recMinValue.Width,4);
            recCurrentValue.Margin = new Thickness(recMinValue.Width + recMaxValue.Width, 0, 0, 0);
            VlcControl.Position = upvalue;

            // Same guard and flag pattern as in OnLowerValueChanged, applied to txtEnd.
            if (!_IsDurationManuallyChanging)
                try
                {
                    _IsRangeBarManuallyChanging = true;
                    this.txtEnd.Text = TimeSpan.FromMilliseconds(this.mediaDuration.TotalMilliseconds * upvalue).ToString(_TimeSpanFormat);
                }
                finally
                {
                    _IsRangeBarManuallyChanging = false;
                }
        }

        /// <summary>
        /// Starts an extraction run that takes its range, step and camera settings from the
        /// controls, and disables the clicked button.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            if (cts == null)
            {
                cts = new CancellationTokenSource();
            }
            ((Button)sender).IsEnabled = false;
            GetFrames(cts.Token);
        }

        /// <summary>
        /// Rejects a typed character if the current text with it appended would not parse as an
        /// invariant float. "2" followed by "5" is accepted; "2" followed by "x" is blocked.
        /// </summary>
        private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            string text = (sender as TextBox).Text;
            e.Handled = !float.TryParse(text + e.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }

        /// <summary>
        /// Returns an empty string for a blank path, in legacy mode, or when the native call
        /// throws; in the last case a trace line is written. The caller then uses the video file
        /// name instead.
        /// </summary>
        public static string GenerateUID(string photoPath, bool useLegacyFormat)
        {
            var ret = "";
            if (string.IsNullOrWhiteSpace(photoPath))
                return ret;
            try
            {
                if (!useLegacyFormat)
                {
                    ret = CalcUniqueName(photoPath);
                }
            }
            catch
            {
                Trace.WriteLine($"Error generating unique frame name for: {photoPath}");
            }
            return ret;
        }

        /// <summary>
        /// Runs FeatureDetect2.unt, looking first in a fuser subfolder next to the assembly and
        /// then in the assembly folder itself. The tool gets the input image, the output folder,
        /// the frame size and RGB channel options. Success means exit code 0 and a file at exactly
        /// outputPath. onExit is called in both cases, but not if the process fails to start.
        /// </summary>
        private void CreateSMPT(string inputFilePath, uint width, uint height, string outputPath, Action<bool, string, uint, uint, string> onExit)
        {
            string exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string featureToolPath = Path.Combine(exeDir, @"fuser\FeatureDetect2.unt");
            if (!File.Exists(featureToolPath)) featureToolPath = Path.Combine(exeDir, @"FeatureDetect2.unt");
            string arguments = $"-if \"{inputFilePath}\" -ols \"{Path.GetDirectoryName(outputPath)}\" -iw {width} -ih {height} -iib RGB -iob RGB";

            using (Process process = new Process())
            {
                StringBuilder output = new StringBuilder();
                StringBuilder error = new StringBuilder();
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.FileName = featureToolPath;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.EnableRaisingEvents = true;
 

                if (!process.Start())
                {
                    return;
                }
                
                // Standard error is read on a task of its own while standard output is read to its
                // end, so neither pipe fills up and blocks the tool before it exits.
                var errorText = process.StandardError.ReadToEndAsync();
                output.Append(process.StandardOutput.ReadToEnd());
                error.Append(errorText.Result);

                // Both streams are drained before this wait, so the exit code can be read right
                // after it.
                process.WaitForExit();

                try
                {
                    // The exception thrown below, and any exception from onExit, is caught at
                    // once, so failure reaches the caller only through onExit's flag.
                    var success = process.ExitCode == 0 && File.Exists(outputPath);
                    onExit?.Invoke(success, inputFilePath, width, height, outputPath);

                    if (!success) throw new Exception(string.Format(CultureInfo.CurrentCulture, "Failed to create SMPT from {0}", inputFilePath));
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Builds a VideoImportResult from the arguments or, when they are absent, from the
        /// controls. It then works out the range and step in milliseconds and extracts, converts
        /// and counts frames on a new thread, raising OnGeneratedAll at the end. It returns early,
        /// without raising the event, when the step is longer than the media.
        /// </summary>
        public void GetFrames(CancellationToken ct,
            double? focalLength35 = null,
            bool? fixedZoom = null,
            TimeSpan? startTime = null, TimeSpan? endTime = null, TimeSpan? step = null)
        {
            VideoImportResult res = new VideoImportResult();

            // An explicit 35 mm focal length overrides the combo box, and the text boxes are not
            // read.
            if(focalLength35.HasValue)
            {
                res.FocalLengthMethod = EnumFocalLengthMethod.Focal35;
                res.FocalLength = focalLength35.Value;
            }
            else
            {
                // The text boxes are read through their dispatcher so that this method can also be
                // called from a thread other than the UI thread.
                txtFocalLength.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        res.FocalLength = Double.Parse(txtFocalLength.Text, CultureInfo.InvariantCulture);
                    }
                    catch { }
                    try
                    {
                        res.SensorWidth = Double.Parse(txtSensorWidth.Text, CultureInfo.InvariantCulture);
                    }
                    catch { }
                    try
                    {
                        res.PixelSize = Double.Parse(txtPixelSize.Text, CultureInfo.InvariantCulture);
                    }
                    catch { }
                });


                // Without focalLength35 the method comes from the combo box. The focal length,
                // sensor width and pixel size are parsed from the text boxes; each stays null if it
                // is not a number.
                var item = (ComboBoxItem)comboFocalLengthNormalization.SelectedItem;
                if (item == comboItemFocalLength35)
                {
                    res.FocalLengthMethod = EnumFocalLengthMethod.Focal35;
                }
                if (item == comboItemFocalLengthAndPixelSize)
                {
                    res.FocalLengthMethod = EnumFocalLengthMethod.FocalAndPixelSize;
                }
                if (item == comboItemFocalLengthAndSensorWidth)
                {
                    res.FocalLengthMethod = EnumFocalLengthMethod.FocalAndSensorWidth;
                }
            }

            // The fixedZoom argument wins; otherwise zoom is fixed when the zoom combo has
            // ComboItemFixed selected.
            res.FixedZoom = fixedZoom.HasValue ? fixedZoom.Value : comboZoom.SelectedItem == ComboItemFixed;

            long startPositionMS = 0; //msec
            long endPositionMS = 0; // msec
            long stepMS = 0; // msec
            if (!endTime.HasValue)
            {
                // try obtain media length and size
                if (this.mediaLength == 0)
                {
                    var info = videoInfo = FFMpeg.GetVideoInfo(videoPath.FullName, ct);
                    videoWidth = info.Width ?? 0; // image width or 0
                    videoHeight = info.Height ?? 0; // image height or 0
                    this.mediaLength = (long)(info.Duration.HasValue ? info.Duration.Value.TotalMilliseconds : 0);

                    endPositionMS = this.mediaLength;
                    stepMS = (long)(step.HasValue ? step.Value.TotalMilliseconds : 500);
                }
                else
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        // With mediaLength 120000, lower 0.25 and upper 0.75, the range is 30000
                        // to 90000 ms. The start is rounded and the end truncated.
                        startPositionMS = (long)Math.Round(this.mediaLength * (float)rangeSlider.LowerValue);
                        endPositionMS = (long)(this.mediaLength * (float)rangeSlider.UpperValue);
                        

                        if (!string.IsNullOrEmpty(txtTakeFPS.Text))
                        {
                            // The text is read as seconds between frames: "0.5" gives 500 ms.
                            stepMS = (long)Math.Round(Double.Parse(txtTakeFPS.Text, CultureInfo.InvariantCulture) * 1000.0); //msec
                        }
                        // An empty or zero interval takes a frame every 500 ms, as when no step is given.
                        if (stepMS <= 0) stepMS = 500;
                    });
                }
            }

            // Also stops the run when the length is still 0, because even the 500 ms default step
            // exceeds it.
            if (stepMS > this.mediaLength)
            {
                return;
            }

            // (90000 − 30000) / 500 gives 120 frames. This count is the maximum of the progress
            // bar.
            var countFrames = (int)Math.Floor((endPositionMS - startPositionMS) / (double)stepMS);

            res.videoWidth = videoWidth;
            res.videoHeight = videoHeight;

            Action GetFramesDelegate =
            () =>
            {

                // Output names are "<prefix>_{0}.smpt", where the prefix is the native unique name
                // or, if that is blank, the video file name, and {0} is filled with the frame time
                // in milliseconds.
                var uid = GenerateUID(videoPath.FullName, UseLegacyAuxFileFormat);
                var framePrefix = string.IsNullOrWhiteSpace(uid) ? Path.GetFileNameWithoutExtension(videoPath.Name) : uid;
                var destPathTemplate = Path.Combine(OutputFolder, $"{framePrefix}_{{0}}.smpt");
                // "aa" only fills the placeholder so the template's directory can be extracted.
                if (!Directory.Exists(Path.GetDirectoryName(string.Format(destPathTemplate, "aa"))))
                    Directory.CreateDirectory(Path.GetDirectoryName(string.Format(destPathTemplate, "aa")));
                // Allows at most three CreateSMPT runs at once across all snapshot callback
                // threads.
                Semaphore semaphore = new Semaphore(3 /*max taks executed in same time*/ , 3);
                Action<FFMpeg.OnCreatedEventArgs> OnCreated = (FFMpeg.OnCreatedEventArgs OnCreatedRes) =>
                {
                    try
                    {
                        foreach (var f in OnCreatedRes.Files)
                        {
                            string file = f.FileName;

                            var requestTime = DateTime.Now;
                            while (!File.Exists(file) && (DateTime.Now - requestTime).TotalSeconds < 60) Thread.Sleep(100);

                            if(File.Exists(file))
                            {
                                var smptFileName = Path.ChangeExtension(f.FileName, ".smpt");
                                var takenTS = f.FrameTS;
                                try
                                {
                                    semaphore.WaitOne();

                                    //will rotated
                                    uint resultWidth = this.videoWidth;
                                    uint resultHeight = this.videoHeight;

                                    // A rotation of 90 or 270 degrees swaps the size passed to the
                                    // tool, so a 1920x1080 video rotated 90 is passed as
                                    // 1080x1920. A null rotation leaves the size unchanged.
                                    int? rotate = this.videoInfo.Rotate % 180;
                                    if(rotate == 90)
                                    {
                                        resultWidth = this.videoHeight;
                                        resultHeight = this.videoWidth;
                                    }

                                    CreateSMPT(f.FileName, resultWidth, resultHeight, smptFileName,
                                    (bool IsSuccess, string inputFilePath, uint width, uint height, string outputPath) =>
                                    {
                                        // A frame taken at 30.5 s becomes "<prefix>_30500.smpt".
                                        // An existing file of that name is deleted first so the
                                        // move can succeed.
                                        string destPath = string.Format(destPathTemplate, Math.Round(takenTS.TotalMilliseconds, 0));
                                        try
                                        {
                                            if (IsSuccess)
                                            {
                                                if (File.Exists(destPath)) File.Delete(destPath);
                                                File.Move(smptFileName, destPath);
                                                try
                                                {
                                                    File.Delete(file);
                                                }
                                                catch { }
                                                // Keys are destination paths, and their count drives
                                                // the progress bar. Failed frames are not added, but
                                                // the bar is still refreshed.
                                                res.PhotoGenerated[destPath] = true;
                                            }
                                            Dispatcher.Invoke(() => Progress.Value = res.PhotoGenerated.Count);
                                        }
                                        catch
                                        {
                                        }
                                    });
                                }
                                finally
                                {
                                    semaphore.Release();
                                }
                            }
                        }
                        
                    }
                    catch
                    {
                    }
                };

                FFMpeg conv = new FFMpeg();
                // A failure to create the folder is ignored here.
                if (!Directory.Exists(OutputFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(OutputFolder);
                    }
                    catch
                    {

                    }
                }


                this.Dispatcher.Invoke(() =>
                {
                    Progress.Minimum = 0;
                    Progress.Maximum = countFrames;
                });

                // Passes -1 for both dimensions, where the thumbnail call passed the slot size.
                List<IAsyncResult> asyncTasks = conv.TakeSnapshots(videoPath.FullName,
                    TimeSpan.FromMilliseconds(startPositionMS),
                    TimeSpan.FromMilliseconds(endPositionMS),
                    TimeSpan.FromMilliseconds(stepMS),
                    -1,
                    -1,
                    OnCreated, ct);

                // WaitHandle.WaitAll accepts at most 64 handles, so pending tasks are waited on 32
                // at a time until none remain.
                while (asyncTasks.Any(t => !t.IsCompleted))
                {
                    WaitHandle.WaitAll(asyncTasks.Where(t => !t.IsCompleted).Select(t => t.AsyncWaitHandle).Take(32).ToArray());
                }

                OnGeneratedAll?.Invoke(res);
            };


            new Thread(() =>
            {
                GetFramesDelegate();
            }).Start();


        }

        public void ShowWindow() => this.Show();


        /// <summary>
        /// Set while a time box moves the slider, so the slider handlers do not write text back
        /// into the boxes.
        /// </summary>
        private bool _IsDurationManuallyChanging;
        /// <summary>
        /// Set while a slider handler writes a time box, so that box's TextChanged handler does not
        /// move the slider again.
        /// </summary>
        private bool _IsRangeBarManuallyChanging;
        /// <summary>
        /// Slider fraction under the pointer when a drag of the central thumb began.
        /// </summary>
        private double CentralThumbDragStartedValue;

        /// <summary>
        /// Result passed to OnGeneratedAll. The focal values stay null when their text did not
        /// parse. videoWidth and videoHeight hold the size before any rotation swap.
        /// </summary>
        public class VideoImportResult
        {
            public bool FixedZoom { get; set; } // is zoom need fixiation
            public double? FocalLength { get; set; }
            public double? PixelSize { get; set; }
            public double? SensorWidth { get; set; }
            public uint videoWidth { get; set; }
            public uint videoHeight { get; set; }
            public EnumFocalLengthMethod FocalLengthMethod;

            /// <summary>
            /// A concurrent dictionary, because frames are recorded from several snapshot callback
            /// threads.
            /// </summary>
            public ConcurrentDictionary<string, bool> PhotoGenerated = new ConcurrentDictionary<string, bool>();
        }

        /// <summary>
        /// Cancels a running extraction, if any, then closes; OnClosing disposes the player.
        /// </summary>
        private void Button_Click_Cancel(object sender, RoutedEventArgs e)
        {
            if (cts != null)
            {
                cts.Cancel();
            }

            Close();
        }


        /// <summary>
        /// Says which camera value, if any, goes with the focal length in the result.
        /// </summary>
        public enum EnumFocalLengthMethod
        {
            FocalAndSensorWidth,
            FocalAndPixelSize,
            Focal35
        }

        /// <summary>
        /// Enables only the text box that the chosen method needs; the 35 mm method disables both.
        /// It returns while txtSensorWidth is still null, which happens if the event fires before
        /// all named controls are created.
        /// </summary>
        private void comboFocalLengthNormalization_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (txtSensorWidth == null)
            {
                return;
            }
            var item = (ComboBoxItem)comboFocalLengthNormalization.SelectedItem;
            if (item == comboItemFocalLength35)
            {
                txtSensorWidth.IsEnabled = false;
                txtPixelSize.IsEnabled = false;
            }
            if (item == comboItemFocalLengthAndPixelSize)
            {
                txtSensorWidth.IsEnabled = false;
                txtPixelSize.IsEnabled = true;
            }
            if (item == comboItemFocalLengthAndSensorWidth)
            {
                txtSensorWidth.IsEnabled = true;
                txtPixelSize.IsEnabled = false;
            }
        }

        /// <summary>
        /// Accepts only text that parses and prints back unchanged: "1.50" parses to 1.5, prints as
        /// "1.5", and so fails. On failure the error label is shown and focus returns to the box.
        /// </summary>
        private void LostFocusNumberValidationTextBox(object sender, RoutedEventArgs e)
        {
            string text = (sender as TextBox).Text;
            bool isMatch = float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var res) && (res.ToString(CultureInfo.InvariantCulture) == text);
            e.Handled = !isMatch;
            if (e.Handled)
            {
                RequiredFieldError.Visibility = Visibility.Visible;
                ((TextBox)sender).Focus();
            }
            else
            {
                RequiredFieldError.Visibility = Visibility.Hidden;
            }
        }

        private void rangeSlider_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The click position becomes a fraction of the slider width: x = 200 on an 800 px
            // slider seeks to 0.25.
            var p = e.GetPosition(rangeSlider).X / rangeSlider.ActualWidth;
            VlcControl.Position = (float)p;
            recCurrentValue.Margin = new Thickness(p * rangeSlider.ActualWidth, 0, 0, 0);

        }

        private void rangeSlider_CentralThumbDragStarted(object sender, DragStartedEventArgs e)
        {
            // With lower 0.2, an offset of 156 px and a width of 800 px: 0.2 + 156 / (800 − 20) =
            // 0.4.
            CentralThumbDragStartedValue = rangeSlider.LowerValue + (e.HorizontalOffset / (rangeSlider.ActualWidth - ThumbsWidth));
        }

        private void rangeSlider_CentralThumbDragCompleted(object sender, DragCompletedEventArgs e)
        {
            // Zero horizontal change means the central thumb was clicked, not dragged, so the
            // player seeks to the clicked point.
            if (e.HorizontalChange == 0)
            {
                //повторяет вычисления коллбэка OnLowerValueChanged
                VlcControl.Position = (float)CentralThumbDragStartedValue;
                recCurrentValue.Margin = new Thickness(CentralThumbDragStartedValue * stackPanelMinMaxValue.ActualWidth, 0, 0, 0);
            }
        }

        private void rangeSlider_CentralThumbDragDelta(object sender, DragDeltaEventArgs e)
        {

        }

        /// <summary>
        /// Ignores text written by the slider handlers. Otherwise it parses the text as an
        /// invariant TimeSpan and moves the lower handle and the player to its fraction of the
        /// duration: "00:00:30" with a 120 s duration gives 0.25. Unparseable text leaves the
        /// slider unchanged.
        /// </summary>
        private void txtStartFrom_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_IsRangeBarManuallyChanging) return;
            try
            {
                _IsDurationManuallyChanging = true;
                TimeSpan ts;
                if (TimeSpan.TryParse(this.txtStartFrom.Text, CultureInfo.InvariantCulture, out ts))
                {
                    double pos = ts.TotalMilliseconds / this.mediaDuration.TotalMilliseconds;
                    // The flag set above stops OnLowerValueChanged from rewriting this box while
                    // the user types.
                    rangeSlider.LowerValue = pos;
                    VlcControl.Position = (float)pos;
                }
            }
            finally
            {
                _IsDurationManuallyChanging = false;
            }
        }

        /// <summary>
        /// Same as txtStartFrom_TextChanged, but moves the upper handle from txtEnd.
        /// </summary>
        private void txtEnd_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_IsRangeBarManuallyChanging) return;
            try
            {
                _IsDurationManuallyChanging = true;
                TimeSpan ts;
                if (TimeSpan.TryParse(this.txtEnd.Text, CultureInfo.InvariantCulture, out ts))
                {
                    double pos = ts.TotalMilliseconds / this.mediaDuration.TotalMilliseconds;
                    rangeSlider.UpperValue = pos;
                    VlcControl.Position = (float)pos;
                }
            }
            finally
            {
                _IsDurationManuallyChanging = false;
            }
        }
    }
}
