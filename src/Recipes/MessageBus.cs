/*
 * An in-process publish/subscribe hub keyed by message type and an optional tag. Subscriptions are
 * stored under a lock. Publish copies the matching handler lists and calls each handler directly
 * when already on the UI thread, or queues it through DispatcherHelper otherwise. A tagged publish
 * reaches that tag's handlers first and then the untagged ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recipes
{
    public class MessageBus
    {
        //Singleton
        private static readonly Lazy<MessageBus> lazyInstance = new Lazy<MessageBus>(() => new MessageBus());
        public static MessageBus Instance => lazyInstance.Value;

        /// <summary>
        /// Maps message type to tag to handlers. Untagged subscriptions are stored under
        /// Channel.Default.
        /// </summary>
        private readonly Dictionary<Type, Dictionary<object, List<object>>> handlers = new Dictionary<Type, Dictionary<object, List<object>>>();
        private readonly object syncRoot = new object();

        /// <summary>
        /// The enum is private, so outside code cannot pass this value as a tag. Untagged
        /// subscriptions therefore cannot collide with a caller's tag.
        /// </summary>
        private enum Channel
        {
            Default = 0
        }

        public void Subscribe<T>(Action<T> handler)
        {
            this.Subscribe(handler, null);
        }
        /// <summary>
        /// Adding the same delegate twice for the same type and tag has no effect.
        /// </summary>
        public void Subscribe<T>(Action<T> handler, object tag)
        {
            Type type = typeof(T);
            lock (syncRoot)
            {
                if (!handlers.ContainsKey(type))
                {
                    handlers[type] = new Dictionary<object, List<object>>();
                }
                var tagKey = tag ?? Channel.Default;
                if (!handlers[type].ContainsKey(tagKey))
                {
                    handlers[type][tagKey] = new List<object>();
                }
                var list = handlers[type][tagKey];
                if (!list.Contains(handler))
                {
                    list.Add(handler);
                }
            }
        }
        public void Unsubscribe<T>(Action<T> handler)
        {
            this.Unsubscribe(handler, null);
        }
        /// <summary>
        /// An unknown type, tag or handler is ignored. Lists left empty stay in the dictionary.
        /// </summary>
        public void Unsubscribe<T>(Action<T> handler, object tag)
        {
            Type type = typeof(T);
            lock (syncRoot)
            {
                var tagKey = tag ?? Channel.Default;
                if (handlers.ContainsKey(type) && handlers[type].ContainsKey(tagKey))
                {
                    handlers[type][tagKey].Remove(handler);
                }
            }
        }
        public void Publish<T>(T message)
        {
            this.Publish(message, null);
        }
        /// <summary>
        /// Handlers are found by the static type T, so a message published as a base type only
        /// reaches handlers subscribed for that exact type. The UI-thread check runs once. Off the
        /// UI thread, handlers are queued, so Publish returns before they run. A null tag reaches
        /// only the untagged handlers.
        /// </summary>
        public void Publish<T>(T message, object tag)
        {
            Type type = typeof(T);
            bool onUiThread = DispatcherHelper.IsOnUiThread();

            if (tag != null)
            {
                foreach (object obj in this.GetHandlers(type, tag))
                {
                    if (obj is Action<T> action)
                    {
                        if (onUiThread)
                        {
                            action(message);
                        }
                        else
                        {
                            DispatcherHelper.BeginInvokeOnUi(() => action(message));
                        }
                    }
                }
            }

            foreach (object obj in this.GetHandlers(type, Channel.Default))
            {
                if (obj is Action<T> action)
                {
                    if (onUiThread)
                    {
                        action(message);
                    }
                    else
                    {
                        DispatcherHelper.BeginInvokeOnUi(() => action(message));
                    }
                }
            }
        }
        /// <summary>
        /// Returns a copy made under the lock, so a handler may subscribe or unsubscribe while
        /// Publish is looping. The handlers themselves run outside the lock.
        /// </summary>
        private List<object> GetHandlers(Type type, object tag)
        {
            lock (syncRoot)
            {
                if (handlers.TryGetValue(type, out var dict) && dict.TryGetValue(tag, out var list))
                {
                    return list.ToList();
                }
            }
            return new List<object>();
        }
    }
}
