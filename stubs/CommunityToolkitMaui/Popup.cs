// Stand-in for CommunityToolkit.Maui's popups (CommunityToolkit.Maui.Views.Popup and
// CommunityToolkit.Maui.Extensions.PopupExtensions.ShowPopupAsync): as the toolkit does, a popup
// is shown on a modal page of its own, and closing it pops that page.
namespace CommunityToolkit.Maui.Views
{
    public class Popup : ContentView
    {
        internal TaskCompletionSource Closed { get; set; }

        /// <summary>
        /// Pops the page the popup is shown on; a popup that is not shown has none to pop.
        /// </summary>
        public virtual async Task CloseAsync(CancellationToken token = default)
        {
            var page = (ContentPage)Parent;
            await page.Navigation.PopModalAsync();
            page.Content = null;
            Closed.TrySetResult();
        }
    }
}

namespace CommunityToolkit.Maui.Extensions
{
    using CommunityToolkit.Maui.Views;

    public static class PopupExtensions
    {
        /// <summary>
        /// Completes when the popup is closed.
        /// </summary>
        public static async Task ShowPopupAsync(this Page page, Popup popup, CancellationToken token = default)
        {
            popup.Closed = new TaskCompletionSource();
            await page.Navigation.PushModalAsync(new ContentPage { Content = popup });
            await popup.Closed.Task;
        }
    }
}
