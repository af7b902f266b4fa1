/*
 * Tests FFMpeg against real ffprobe and ffmpeg runs, so both must be on PATH. xUnit builds the
 * Videos fixture once for the class and disposes it after the last test, and each test gets a new
 * class instance with an empty bag of reported frames. TakeSnapshots returns before its work ends,
 * so snapshot tests wait on the returned tasks before reading the bag.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PhotomeshTools.Tests
{
    // Runs FFMpeg on small videos that ffmpeg makes here: 4 s of 320x240 at 10 frames a second,
    // and the same video turned a quarter either way.
    public class FFMpegTests : IClassFixture<FFMpegTests.Videos>
    {
        public class Videos : IDisposable
        {
            public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
            public string Made => Path.Combine(Folder, "made.mp4");
            public string Turned(int degrees) => Path.Combine(Folder, $"turned{degrees}.mp4");

            public Videos()
            {
                // testsrc is ffmpeg's generated test pattern; 4 s at 10 frames a second gives 40
                // frames.
                Ffmpeg($"-f lavfi -i testsrc=size=320x240:rate=10 -t 4 -pix_fmt yuv420p \"{Made}\"");
                // Stream copy changes no pixels: the turned files keep the stored 320x240 and
                // differ only in their rotation metadata.
                foreach (var degrees in new[] { 90, 270 })
                    Ffmpeg($"-i \"{Made}\" -c copy -metadata:s:v:0 rotate={degrees} \"{Turned(degrees)}\"");
                File.WriteAllText(Path.Combine(Folder, "unreadable.mp4"), "not a video");
            }

            private static void Ffmpeg(string arguments)
            {
                using (var process = Process.Start("ffmpeg", "-v error -nostdin -y " + arguments))
                    process.WaitForExit();
            }

            public void Dispose() => Directory.Delete(Folder, true);
        }

        private readonly Videos videos;
        /// <summary>
        /// Callbacks arrive on worker threads in finish order, so the bag must be thread-safe and
        /// tests sort it before comparing.
        /// </summary>
        private readonly ConcurrentBag<FFMpeg.CreatedFile> created = new ConcurrentBag<FFMpeg.CreatedFile>();

        public FFMpegTests(Videos videos) => this.videos = videos;

        private void OnCreated(FFMpeg.OnCreatedEventArgs args)
        {
            foreach (var file in args.Files)
                created.Add(file);
        }

        private static void WaitAll(System.Collections.Generic.List<IAsyncResult> tasks)
        {
            // Each task's handle is set once the task ends, cancelled or faulted included; after
            // 60 s the wait gives up and the test fails.
            Assert.True(WaitHandle.WaitAll(tasks.Select(t => t.AsyncWaitHandle).ToArray(), 60000));
        }

        private static (int, int) PngSize(string file)
        {
            var bytes = File.ReadAllBytes(file);
            // A PNG starts with an 8-byte signature and then the IHDR chunk, whose width and
            // height are big-endian 32-bit values at bytes 16 and 20.
            return ((bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19],
                    (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23]);
        }

        [Fact]
        public void GetVideoInfo_ReadsSizeDurationAndRotation()
        {
            var info = FFMpeg.GetVideoInfo(videos.Made, CancellationToken.None);
            Assert.Equal((320u, 240u), (info.Width, info.Height));
            Assert.Equal(TimeSpan.FromSeconds(4), info.Duration);
            // With no rotate tag and no display matrix, Rotate stays null rather than 0.
            Assert.Null(info.Rotate);

            // Size is given as stored; a quarter turn either way is 90 or 270, never -90.
            var turned = FFMpeg.GetVideoInfo(videos.Turned(90), CancellationToken.None);
            Assert.Equal((320u, 240u, 90), (turned.Width, turned.Height, turned.Rotate));
            Assert.Equal(270, FFMpeg.GetVideoInfo(videos.Turned(270), CancellationToken.None).Rotate);
        }

        [Fact]
        public void GetVideoInfo_UnreadableFileGivesNulls()
        {
            var info = FFMpeg.GetVideoInfo(Path.Combine(videos.Folder, "unreadable.mp4"), CancellationToken.None);
            Assert.Null(info.Width);
            Assert.Null(info.Height);
            Assert.Null(info.Duration);
            Assert.Null(info.Rotate);
        }

        [Fact]
        public void TakeSnapshots_TakesOneNumberedFrameEachStepBelowEnd()
        {
            // 0.5 s to 6 s every 1 s asks for 0.5 ... 5.5 s; the video ends at 4 s, so 4.5 and 5.5
            // are not written and not reported.
            var tasks = new FFMpeg().TakeSnapshots(videos.Made, TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(6), TimeSpan.FromSeconds(1), -1, -1, OnCreated, CancellationToken.None);
            // One task per start time 0.5 + k seconds for k from 0 to 5, all below 6 s, whether or
            // not the video reaches that time.
            Assert.Equal(6, tasks.Count);
            WaitAll(tasks);

            var frames = created.OrderBy(f => f.FrameTS).ToList();
            Assert.Equal(new[] { 0.5, 1.5, 2.5, 3.5 }, frames.Select(f => f.FrameTS.TotalSeconds));
            Assert.Equal(new[] { "made_1.png", "made_2.png", "made_3.png", "made_4.png" }, frames.Select(f => Path.GetFileName(f.FileName)));
            Assert.Single(frames.Select(f => Path.GetDirectoryName(f.FileName)).Distinct());
            Assert.All(frames, f => Assert.Equal((320, 240), PngSize(f.FileName)));
        }

        [Fact]
        public void TakeSnapshots_ScalesOrKeepsTheTurnedSize()
        {
            WaitAll(new FFMpeg().TakeSnapshots(videos.Made, TimeSpan.Zero, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), 80, 60, OnCreated, CancellationToken.None));
            WaitAll(new FFMpeg().TakeSnapshots(videos.Turned(90), TimeSpan.Zero, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1), -1, -1, OnCreated, CancellationToken.None));

            // The scaled frame is 80x60; the turned video's unscaled frame comes out 240x320,
            // width and height swapped. Sorting by width fixes the order.
            Assert.Equal(new[] { (80, 60), (240, 320) }, created.Select(f => PngSize(f.FileName)).OrderBy(s => s.Item1));
        }

        [Fact]
        public void TakeSnapshots_ZeroStepOrEmptyRangeGivesNothing()
        {
            var conv = new FFMpeg();
            // A zero step and an empty range both return an empty list before any folder or task
            // is made.
            Assert.Empty(conv.TakeSnapshots(videos.Made, TimeSpan.Zero, TimeSpan.FromSeconds(4), TimeSpan.Zero, -1, -1, OnCreated, CancellationToken.None));
            Assert.Empty(conv.TakeSnapshots(videos.Made, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(1), -1, -1, OnCreated, CancellationToken.None));
            Assert.Empty(created);
        }

        [Fact]
        public void TakeSnapshots_CancelledTakesNoFurtherFrameAndCompletesAll()
        {
            var running = new CancellationTokenSource();
            var tasks = new FFMpeg().TakeSnapshots(videos.Made, TimeSpan.Zero, TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(0.1), -1, -1, args =>
            {
                OnCreated(args);
                // Cancelling here stops later frames: waiting workers see it in WaitAsync,
                // unstarted tasks are cancelled, running processes are killed.
                running.Cancel();
            }, running.Token);
            Assert.True(SpinWait.SpinUntil(() => tasks.All(t => t.IsCompleted), 60000));
            // Workers that pass the cancellation check before the first callback cancels also
            // report, so more than one frame may arrive.
            Assert.InRange(created.Count, 1, Environment.ProcessorCount);

            created.Clear();
            // With a token already cancelled, Task.Run starts none of the work, so no frame is
            // taken or reported.
            tasks = new FFMpeg().TakeSnapshots(videos.Made, TimeSpan.Zero, TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(1), -1, -1, OnCreated, new CancellationToken(true));
            Assert.True(SpinWait.SpinUntil(() => tasks.All(t => t.IsCompleted), 60000));
            Assert.Empty(created);
        }
    }
}
