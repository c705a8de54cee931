/*
 * Maps IPubSubService onto the shared WeakReferenceMessenger.Default, with PubSubEventArgs as the
 * message type and the event name as the channel token. Only subscribers registered under the same
 * name receive a raised event. Subscribers are held weakly, so one that is no longer referenced
 * stops receiving without unsubscribing.
 */
using System;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.Messaging;

using Toolbox.Mobile.Services.Interfaces;
using Toolbox.Mobile.Services.Models.PubSub;

namespace Toolbox.Mobile.Ui.Services.Implementations
{
    public class WeakReferencePubSubService : IPubSubService
    {
        private readonly WeakReferenceMessenger _weakReferenceMessenger = WeakReferenceMessenger.Default;

        public void Raise(string eventName, PubSubEventArgs data)
        {
            // A null payload is replaced by a new PubSubEventArgs built from the event name.
            _weakReferenceMessenger.Send(data ?? new PubSubEventArgs(eventName), eventName);
        }

        public void Subscribe<S>(S subscriber, string eventName, EventHandler<PubSubEventArgs> delegated) where S : class
        {
            // One handler per subscriber and event name: a second Subscribe or SubscribeAsync for
            // the same pair is ignored, and the first handler stays.
            if (!_weakReferenceMessenger.IsRegistered<PubSubEventArgs, string>(subscriber, eventName))
            {
                _weakReferenceMessenger.Register<S, PubSubEventArgs, string>(subscriber, eventName, (r, e) =>
                {
                    // The subscriber, not the raiser, is passed as the sender argument.
                    delegated?.Invoke(r, e);
                });
            }
        }

        public void SubscribeAsync<S>(S subscriber, string eventName, Func<object, PubSubEventArgs, Task> asyncDelegated) where S : class
        {
            if (!_weakReferenceMessenger.IsRegistered<PubSubEventArgs, string>(subscriber, eventName))
            {
                _weakReferenceMessenger.Register<S, PubSubEventArgs, string>(subscriber, eventName, (r, e) =>
                {
                    // Runs on the thread pool without being awaited, so Raise returns before the
                    // handler finishes and the raiser never sees its exceptions.
                    _ = Task.Run(async () =>
                    {
                        await asyncDelegated.Invoke(r, e);
                    });
                });
            }
        }
        public void UnSubscribe<S>(S subscriber, string eventName) where S : class
        {
            _weakReferenceMessenger.Unregister<PubSubEventArgs, string>(subscriber, eventName);
        }
    }
}
