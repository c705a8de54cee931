using Toolbox.Mobile.Services.Models.PubSub;

namespace Toolbox.Mobile.Services.Interfaces
{
    /// <summary>
    /// Raises named events to the subscribers of that name.
    /// </summary>
    public interface IPubSubService
    {
        void Raise(string eventName, PubSubEventArgs data);
        void Subscribe<S>(S subscriber, string eventName, EventHandler<PubSubEventArgs> delegated) where S : class;
        void UnSubscribe<S>(S subscriber, string eventName) where S : class;
    }
}
