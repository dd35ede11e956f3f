using System;
using System.Collections.Generic;
using System.Linq;
using wellevia.Interfaces;

namespace wellevia.Common
{
    /// <summary>
    /// Calls the handlers of a published message's type at once, on the publisher's thread.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly object _lock = new object();
        private readonly Dictionary<Guid, (Type Type, Delegate Handler)> _handlers = new Dictionary<Guid, (Type, Delegate)>();

        public Guid Subscribe<T>(Action<T> handler)
        {
            var token = Guid.NewGuid();
            lock (_lock)
            {
                _handlers[token] = (typeof(T), handler);
            }
            return token;
        }

        public void Unsubscribe(Guid token)
        {
            lock (_lock)
            {
                _handlers.Remove(token);
            }
        }

        public void Publish<T>(T message)
        {
            List<Action<T>> handlers;
            lock (_lock)
            {
                handlers = _handlers.Values.Where(x => x.Type == typeof(T)).Select(x => (Action<T>)x.Handler).ToList();
            }
            handlers.ForEach(x => x(message));
        }
    }
}
