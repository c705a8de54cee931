namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// An observable collection that adds and replaces many items with one notification.
    /// </summary>
    public class ObservableRangeCollection<T> : MvvmHelpers.ObservableRangeCollection<T>
    {
    }
}
