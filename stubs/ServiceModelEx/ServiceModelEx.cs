// A small working replacement for the publish-subscribe part of the ServiceModelEx library,
// which no package registry serves: only what this project calls, written from its callers.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;

namespace ServiceModelEx
{
    /// <summary>
    /// Subscription operations of a publish-subscribe service.
    /// </summary>
    [ServiceContract]
    public interface ISubscriptionService
    {
        [OperationContract]
        void Subscribe(string eventOperation);

        [OperationContract]
        void Unsubscribe(string eventOperation);
    }

    /// <summary>
    /// Keeps the callback channel of each subscriber, by its session, per event operation.
    /// </summary>
    public abstract class SubscriptionManager<T> where T : class
    {
        private static readonly Dictionary<string, Dictionary<string, T>> m_subscribers = new Dictionary<string, Dictionary<string, T>>();

        public void Subscribe(string eventOperation)
        {
            lock (m_subscribers)
            {
                Dictionary<string, T> subscribers;
                if (!m_subscribers.TryGetValue(eventOperation, out subscribers))
                {
                    m_subscribers[eventOperation] = subscribers = new Dictionary<string, T>();
                }
                subscribers[OperationContext.Current.SessionId] = OperationContext.Current.GetCallbackChannel<T>();
            }
        }

        public void Unsubscribe(string eventOperation)
        {
            lock (m_subscribers)
            {
                Dictionary<string, T> subscribers;
                if (m_subscribers.TryGetValue(eventOperation, out subscribers))
                {
                    subscribers.Remove(OperationContext.Current.SessionId);
                }
            }
        }

        internal static T[] GetSubscribers(string eventOperation)
        {
            lock (m_subscribers)
            {
                Dictionary<string, T> subscribers;
                return m_subscribers.TryGetValue(eventOperation, out subscribers) ? subscribers.Values.ToArray() : new T[0];
            }
        }
    }

    /// <summary>
    /// Passes the operation being served on to its current subscribers.
    /// </summary>
    public abstract class PublishService<T> where T : class
    {
        protected static void FireEvent(params object[] args)
        {
            string action = OperationContext.Current.IncomingMessageHeaders.Action;
            string operation = action.Substring(action.LastIndexOf('/') + 1);
            MethodInfo method = typeof(T).GetMethod(operation);
            foreach (T subscriber in SubscriptionManager<T>.GetSubscribers(operation))
            {
                try
                {
                    method.Invoke(subscriber, args);
                }
                catch (TargetInvocationException)
                {
                    // A subscriber that has gone away does not keep the event from the others.
                }
            }
        }
    }
}
