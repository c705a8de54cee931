using CommunityToolkit.Mvvm.ComponentModel;

namespace Toolbox.Mobile.Ui.ViewModels
{
    /// <summary>
    /// The base of the program's view models: property change notification, work handed to the
    /// main thread, and disposal.
    /// </summary>
    public abstract class ObservableViewModel : ObservableObject, IDisposable
    {
        protected void InvokeOnMainThread(Action action)
        {
            Application.Current!.Dispatcher.Dispatch(action);
        }

        protected Task InvokeOnMainThreadAsync(Action action)
        {
            return Application.Current!.Dispatcher.DispatchAsync(action);
        }

        protected Task InvokeOnMainThreadAsync(Func<Task> action)
        {
            return Application.Current!.Dispatcher.DispatchAsync(action);
        }

        /// <summary>
        /// Raises the change of <paramref name="propertyName"/>, on the main thread when
        /// <paramref name="onMainThread"/>.
        /// </summary>
        protected void OnPropertyChanged(string propertyName, bool onMainThread)
        {
            if (onMainThread)
            {
                InvokeOnMainThread(() => OnPropertyChanged(propertyName));
            }
            else
            {
                OnPropertyChanged(propertyName);
            }
        }

        /// <summary>
        /// Releases what the view model holds; the base holds nothing.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
