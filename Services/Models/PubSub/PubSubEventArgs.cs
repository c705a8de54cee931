/*
 * A pub-sub event's name and optional payload, both fixed at construction. Data defaults to null.
 */
namespace Toolbox.Mobile.Services.Models.PubSub
{
    public class PubSubEventArgs : EventArgs
    {
        public PubSubEventArgs(string eventName, object data = null)
        {
            EventName = eventName;
            Data = data;
        }

        public string EventName { get; }

        public object Data { get; }
    }
}
