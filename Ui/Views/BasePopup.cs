using CommunityToolkit.Maui.Views;

namespace Toolbox.Mobile.Ui.Views
{
    /// <summary>
    /// The base of the popups that the navigation service shows; disposed once closed.
    /// </summary>
    public class BasePopup : Popup, IDisposable
    {
        /// <summary>
        /// Lets go of the view model, so a closed popup keeps nothing alive.
        /// </summary>
        public virtual void Dispose()
        {
            BindingContext = null;
        }
    }
}
