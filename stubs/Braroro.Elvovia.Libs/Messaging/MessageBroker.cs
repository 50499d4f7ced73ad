// Stands in for the maker's library Braroro.Elvovia.TC.Libs.Messaging: an in-process broker.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.PubSub;

namespace Braroro.Elvovia.TC.Libs.Messaging
{
    public interface IMessageBroker : IDisposable
    {
        event EventHandler<MessageEventArgs> MessageReceived;

        bool Send(string queue, object message);

        bool Send(IEnumerable<string> queues, object message);

        void Subscribe(IEnumerable<string> topics);
    }

    /// <summary>
    /// Logs every message it is given; a message sent to a topic this process subscribed to is
    /// raised on MessageReceived as the same object.
    /// </summary>
    public class MessageBroker : IMessageBroker
    {
        private readonly ConcurrentDictionary<string, bool> subscribed = new ConcurrentDictionary<string, bool>();
        private readonly IJsonSerializer serializer;

        public MessageBroker(IJsonSerializer serializer)
        {
            this.serializer = serializer;
        }

        public event EventHandler<MessageEventArgs> MessageReceived;

        public bool Send(string queue, object message)
        {
            Logger.Info($"{queue} <- {serializer.Serialize(message)}");
            if (subscribed.ContainsKey(queue))
            {
                MessageReceived?.Invoke(this, new MessageEventArgs { Topic = queue, Message = message });
            }

            return true;
        }

        public bool Send(IEnumerable<string> queues, object message) => queues.Select(queue => Send(queue, message)).ToList().All(sent => sent);

        public void Subscribe(IEnumerable<string> topics)
        {
            foreach (var topic in topics)
            {
                subscribed[topic] = true;
            }
        }

        public void Dispose() => MessageReceived = null;
    }
}

namespace Braroro.Elvovia.TC.Libs.Messaging.Extensions
{
    public static class MessageBrokerExtensions
    {
        /// <summary>
        /// False only when sending failed, with the exception that says why.
        /// </summary>
        public static bool TrySend(this IMessageBroker messageBroker, IEnumerable<string> queues, object message, out Exception exception)
        {
            exception = null;
            try
            {
                if (!messageBroker.Send(queues, message))
                {
                    throw new InvalidOperationException("The message was not sent");
                }

                return true;
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }
        }
    }
}
