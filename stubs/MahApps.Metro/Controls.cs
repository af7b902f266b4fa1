// Stand-in for the MahApps.Metro controls that the window uses: MetroWindow, RangeSlider and the
// Invoke extension. Only the members that the window calls, written from its calls.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
    }

    public class RangeParameterChangedEventArgs : RoutedEventArgs
    {
        public double NewValue { get; set; }
    }

    // A range of two values between Minimum and Maximum; LowerValueChanged and UpperValueChanged
    // are raised whenever a value really changes.
    public class RangeSlider : Control
    {
        private double lowerValue;
        private double upperValue;

        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public AutoToolTipPlacement AutoToolTipPlacement { get; set; }
        public IValueConverter AutoToolTipTextConverter { get; set; }

        public double LowerValue
        {
            get { return lowerValue; }
            set { if (lowerValue != value) LowerValueChanged?.Invoke(this, new RangeParameterChangedEventArgs { NewValue = lowerValue = value }); }
        }

        public double UpperValue
        {
            get { return upperValue; }
            set { if (upperValue != value) UpperValueChanged?.Invoke(this, new RangeParameterChangedEventArgs { NewValue = upperValue = value }); }
        }

        public event EventHandler<RangeParameterChangedEventArgs> LowerValueChanged;
        public event EventHandler<RangeParameterChangedEventArgs> UpperValueChanged;
        // The stand-in draws no thumbs, so their drag events are never raised.
#pragma warning disable CS0067
        public event DragStartedEventHandler CentralThumbDragStarted;
        public event DragDeltaEventHandler CentralThumbDragDelta;
        public event DragCompletedEventHandler CentralThumbDragCompleted;
        public event DragStartedEventHandler LowerThumbDragStarted;
        public event DragCompletedEventHandler LowerThumbDragCompleted;
        public event DragStartedEventHandler UpperThumbDragStarted;
        public event DragCompletedEventHandler UpperThumbDragCompleted;
#pragma warning restore CS0067
    }

    public static class DispatcherObjectExtensions
    {
        public static void Invoke(this DispatcherObject dispatcherObject, Action action)
        {
            dispatcherObject.Dispatcher.Invoke(action);
        }
    }
}
