using System;
using System.Windows;
using PhotomeshWpfControls;

namespace Example
{
    // example <video> <output folder>: opens the import dialog on the video and, once OK has
    // made the frames, writes what the dialog reports and ends.
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var app = new Application();
            var window = new VideoImporterWindow(args[0]) { OutputFolder = args[1] };
            window.OnGeneratedAll += result =>
            {
                Console.WriteLine($"Focal length method: {result.FocalLengthMethod}");
                Console.WriteLine($"Focal length: {result.FocalLength}, sensor width: {result.SensorWidth}, pixel size: {result.PixelSize}");
                Console.WriteLine($"Fixed zoom: {result.FixedZoom}, video size: {result.videoWidth}x{result.videoHeight}");
                foreach (var file in result.PhotoGenerated.Keys)
                {
                    Console.WriteLine(file);
                }
                app.Dispatcher.Invoke(() => app.Shutdown());
            };
            window.ShowWindow();
            app.Run();
        }
    }
}
