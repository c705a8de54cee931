namespace Toolbox.Mobile.Ui.ViewModels
{
    /// <summary>
    /// The base of the view models that the navigation service binds to pages.
    /// </summary>
    public abstract class BaseViewModel : ObservableViewModel
    {
    }
}
