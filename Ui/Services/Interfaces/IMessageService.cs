using CommunityToolkit.Maui.Core;

namespace Toolbox.Mobile.Ui.Services.Interfaces
{
    /// <summary>
    /// Dialogs and toasts shown to the user.
    /// </summary>
    public interface IMessageService
    {
        Task<bool> AskQuestion(string title, string message, string accept, string cancel);
        Task ShowToast(string text, ToastDuration duration);
    }
}
