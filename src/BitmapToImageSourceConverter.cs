/*
 * Converts a System.Drawing bitmap into a WPF BitmapFrame for one-way bindings, by way of a PNG
 * held in memory.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace PhotomeshWpfControls
{
    public class BitmapToImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The bitmap goes through a PNG in memory; OnLoad reads it all before the stream closes.
            using (MemoryStream stream = new MemoryStream())
            {
                ((Bitmap)value).Save(stream, ImageFormat.Png);
                // Save leaves the stream at its end, and BitmapFrame reads from the current
                // position.
                stream.Position = 0;
                return BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
        }

        /// <summary>
        /// Any binding that tries to write a value back throws here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
