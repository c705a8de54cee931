using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Toolbox.Mobile.Ui.Services.Interfaces;

namespace Toolbox.Mobile.Ui.Services.Implementations
{
    /// <summary>
    /// Shows dialogs on the page of the app's window, and toasts.
    /// </summary>
    public class MessageService : IMessageService
    {
        /// <summary>
        /// True when the user picks accept.
        /// </summary>
        public Task<bool> AskQuestion(string title, string message, string accept, string cancel)
        {
            return Application.Current!.Windows[0].Page!.DisplayAlertAsync(title, message, accept, cancel);
        }

        public Task ShowToast(string text, ToastDuration duration)
        {
            return Toast.Make(text, duration).Show();
        }
    }
}
