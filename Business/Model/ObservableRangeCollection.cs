namespace Toolbox.Mobile.Business.Model
{
    /// <summary>
    /// An observable collection that adds and replaces many items with one notification.
    /// </summary>
    public partial class ObservableRangeCollection<T> : MvvmHelpers.ObservableRangeCollection<T>
    {
    }
}
