// Stands in for MAUI's gestures: TapGestureRecognizer and PanGestureRecognizer, fired by the device through SendTapped/SendPan.
using System.Windows.Input;

namespace Microsoft.Maui
{
    public enum GestureStatus { Started = 0, Running = 1, Completed = 2, Canceled = 3 }
}

namespace Microsoft.Maui.Controls
{
    public interface IGestureRecognizer { }

    public class GestureRecognizer : Element, IGestureRecognizer { }

    public class TappedEventArgs : EventArgs
    {
        public TappedEventArgs(object? parameter) => Parameter = parameter;
        public object? Parameter { get; }
    }

    public sealed class TapGestureRecognizer : GestureRecognizer
    {
        public int NumberOfTapsRequired { get; set; } = 1;
        public ICommand? Command { get => Get<ICommand?>(); set => Set(value); }
        public object? CommandParameter { get => Get<object?>(); set => Set(value); }
        public event EventHandler<TappedEventArgs>? Tapped;

        /// <summary>Stand-in helper (the user taps the view holding this recognizer): runs Command, then raises Tapped.</summary>
        public void SendTapped(View sender)
        {
            if (Command?.CanExecute(CommandParameter) == true) Command.Execute(CommandParameter);
            Tapped?.Invoke(sender, new TappedEventArgs(CommandParameter));
        }
    }

    public class PanUpdatedEventArgs : EventArgs
    {
        public PanUpdatedEventArgs(GestureStatus type, int gestureId, double totalx, double totaly)
        {
            StatusType = type; GestureId = gestureId; TotalX = totalx; TotalY = totaly;
        }
        public GestureStatus StatusType { get; }
        public int GestureId { get; }
        public double TotalX { get; }
        public double TotalY { get; }
    }

    public class PanGestureRecognizer : GestureRecognizer
    {
        public event EventHandler<PanUpdatedEventArgs>? PanUpdated;

        /// <summary>Stand-in helper (the user drags on the view holding this recognizer): raises PanUpdated.</summary>
        public void SendPan(View sender, GestureStatus status, double totalX, double totalY)
            => PanUpdated?.Invoke(sender, new PanUpdatedEventArgs(status, 1, totalX, totalY));
    }
}
