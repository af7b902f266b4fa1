using System;
using System.Globalization;
using System.Windows.Data;

namespace PhotomeshWpfControls
{
    public class RangeBarToolTipTextConverter : IValueConverter
    {
        private VideoImporterWindow window;

        public void Init(VideoImporterWindow window)
        {
            this.window = window;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A range bar value is a 0..1 fraction of the video, shown as the time it stands for,
            // written as the Start and End boxes write it.
            return TimeSpan.FromMilliseconds(window.mediaDuration.TotalMilliseconds * System.Convert.ToDouble(value, CultureInfo.InvariantCulture)).ToString("hh\\:mm\\:ss\\.fff");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
