using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PhotomeshTools
{
    // Reads video information with ffprobe and takes frames with ffmpeg. Both programs are
    // looked for on PATH.
    public class FFMpeg
    {
        public class VideoInfo
        {
            public uint? Width { get; set; }
            public uint? Height { get; set; }
            public TimeSpan? Duration { get; set; }
            public int? Rotate { get; set; } // degrees, 0..359
        }

        public class CreatedFile
        {
            public string FileName { get; set; }
            public TimeSpan FrameTS { get; set; } // time of the frame in the video
        }

        public class OnCreatedEventArgs
        {
            public List<CreatedFile> Files { get; set; } = new List<CreatedFile>();
        }

        public static VideoInfo GetVideoInfo(string path, CancellationToken ct)
        {
            VideoInfo info = new VideoInfo();
            // An unreadable file prints nothing on standard output, so every value stays null.
            string output = Run("ffprobe", $"-v error -select_streams v:0 -show_entries stream=width,height:stream_tags=rotate:stream_side_data=rotation:format=duration -of default=noprint_wrappers=1 \"{path}\"", ct);
            foreach (var line in output.Split('\n'))
            {
                var pair = line.Trim().Split('=');
                if (pair.Length != 2 || !double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                    continue;
                switch (pair[0])
                {
                    case "width": info.Width = (uint)value; break;
                    case "height": info.Height = (uint)value; break;
                    case "duration": info.Duration = TimeSpan.FromSeconds(value); break;
                    // The display matrix turns counterclockwise, the older rotate tag clockwise.
                    // Both end as the display matrix's angle from 0 to 359, so -90 becomes 270.
                    case "rotation": info.Rotate = ((int)value % 360 + 360) % 360; break;
                    case "TAG:rotate": info.Rotate = (-(int)value % 360 + 360) % 360; break;
                }
            }
            return info;
        }

        // Starts one snapshot for each time start, start + step, ... below end, at most as many
        // ffmpeg processes at once as the machine has cores, and returns the started work at once.
        // Frame N (1-based, in time order) is written as <video name>_N.png in a new temporary
        // folder; onCreated is called for each frame on disk before its work completes. A width
        // and height of -1 keep the video's own size.
        public List<IAsyncResult> TakeSnapshots(string path, TimeSpan start, TimeSpan end, TimeSpan step, int width, int height, Action<OnCreatedEventArgs> onCreated, CancellationToken ct)
        {
            var tasks = new List<IAsyncResult>();
            if (step <= TimeSpan.Zero || end <= start)
                return tasks;
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string name = Path.GetFileNameWithoutExtension(path);
            string scale = width == -1 && height == -1 ? "" : $"-vf scale={width}:{height} ";
            var slots = new SemaphoreSlim(Environment.ProcessorCount);
            int number = 0;
            for (TimeSpan ts = start; ts < end; ts += step)
            {
                TimeSpan frameTS = ts;
                string file = Path.Combine(folder, $"{name}_{++number}.png");
                tasks.Add(Task.Run(async () =>
                {
                    await slots.WaitAsync(ct);
                    try
                    {
                        Run("ffmpeg", $"-v error -nostdin -ss {frameTS.TotalSeconds.ToString(CultureInfo.InvariantCulture)} -i \"{path}\" -frames:v 1 {scale}-y \"{file}\"", ct);
                    }
                    finally
                    {
                        slots.Release();
                    }
                    // A frame past the end of the video is not written, and not reported.
                    if (File.Exists(file) && !ct.IsCancellationRequested)
                        onCreated?.Invoke(new OnCreatedEventArgs { Files = { new CreatedFile { FileName = file, FrameTS = frameTS } } });
                }, ct));
            }
            return tasks;
        }

        // Runs a program to its end and returns its standard output. A cancelled token kills it.
        private static string Run(string program, string arguments, CancellationToken ct)
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = program;
                process.StartInfo.Arguments = arguments;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.Start();
                using (ct.Register(() => { try { process.Kill(); } catch { } }))
                {
                    var error = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    error.Wait();
                    process.WaitForExit();
                    return output;
                }
            }
        }
    }
}
