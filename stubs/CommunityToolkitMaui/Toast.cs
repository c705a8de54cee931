// Stand-in for CommunityToolkit.Maui's toasts (CommunityToolkit.Maui.Alerts.Toast and
// CommunityToolkit.Maui.Core.ToastDuration): the phone stand-in has no screen, so a toast is
// shown by writing its text to the console.
namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration
    {
        Short
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    using CommunityToolkit.Maui.Core;

    public class Toast
    {
        private string _text;
        private ToastDuration _duration;

        public static Toast Make(string message, ToastDuration duration = ToastDuration.Short)
            => new() { _text = message, _duration = duration };

        public Task Show(CancellationToken token = default)
        {
            Console.WriteLine($"Toast ({_duration}): {_text}");
            return Task.CompletedTask;
        }
    }
}
