using System;

namespace wellevia.Interfaces
{
    public interface IEventAggregator
    {
        Guid Subscribe<T>(Action<T> handler);
        void Unsubscribe(Guid token);
        void Publish<T>(T message);
    }
}
