// Stand-in for the platform's message bus (NationalInstruments.Skyline.MessageBus): errors,
// messages and an in-process bus that the services started in one process share.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using NationalInstruments.Skyline.MessageBus.Auth;
using Newtonsoft.Json;

namespace NationalInstruments.Skyline.MessageBus
{
    [Serializable]
    public class SkylineException : Exception
    {
        public SkylineException() : base()
        {
        }

        public SkylineException(string message) : base(message)
        {
        }

        public SkylineException(string message, Exception inner) : base(message, inner)
        {
        }

        protected SkylineException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    public class ErrorCode
    {
        private ErrorCode(string category, string name, string message)
        {
            Name = category + "." + name;
            Message = message;
        }

        public string Name { get; }

        public string Message { get; }

        public static ErrorCode Register(string category, string name, string message)
        {
            return new ErrorCode(category, name, message);
        }

        public override string ToString()
        {
            return Name + ": " + Message;
        }
    }

    public static class WebServicesErrorCodes
    {
        public static readonly ErrorCode Unauthorized = ErrorCode.Register("WebServices", "Unauthorized", "The request is not authorized.");
    }

    public class Error
    {
        public Error()
        {
        }

        public Error(ErrorCode code, params object[] args)
        {
            Name = code.Name;
            Message = args.Length == 0 ? code.Message : string.Format(code.Message, args);
        }

        public string Name { get; set; }

        public string Message { get; set; }

        public override string ToString()
        {
            return Name + ": " + Message;
        }
    }

    public class TracePoint
    {
        public TracePoint(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class MessageHeader
    {
        public string MessageName { get; set; }

        public string ApiKey { get; set; }

        public string CorrelationId { get; set; }
    }

    public abstract class Message
    {
        protected Message()
        {
            Header = new MessageHeader { MessageName = GetType().Name };
        }

        [JsonIgnore]
        public MessageHeader Header { get; set; }
    }

    public abstract class RoutedMessage : Message
    {
        [JsonIgnore]
        public AuthResult AuthResult { get; set; }
    }

    public abstract class RequestMessage : RoutedMessage
    {
    }

    public abstract class BroadcastMessage : Message
    {
    }

    public abstract class ResponseMessage : Message
    {
        protected ResponseMessage()
        {
        }

        protected ResponseMessage(Message request, Error error)
        {
            Header.CorrelationId = request.Header.CorrelationId;
            Error = error;
        }

        public Error Error { get; set; }
    }

    /// <summary>
    /// The answer to a routed message that has no response type of its own.
    /// </summary>
    public class GenericResponse : ResponseMessage
    {
        public GenericResponse(Message request, Error error) : base(request, error)
        {
        }
    }

    /// <summary>
    /// A message as it travels on the bus: the header, the JSON body and the auth handler's result.
    /// </summary>
    public class GenericMessage
    {
        public GenericMessage(MessageHeader header, string body)
        {
            Header = header;
            Body = body;
        }

        public MessageHeader Header { get; }

        public string Body { get; }

        public AuthResult AuthResult { get; set; }

        public static GenericMessage From(Message message)
        {
            return new GenericMessage(message.Header, JsonConvert.SerializeObject(message));
        }

        public T ToMessage<T>() where T : Message
        {
            var message = JsonConvert.DeserializeObject<T>(string.IsNullOrEmpty(Body) ? "{}" : Body);
            message.Header = Header;
            if (message is RoutedMessage routedMessage)
            {
                routedMessage.AuthResult = AuthResult;
            }
            return message;
        }
    }

    /// <summary>
    /// The in-process bus: a message goes to the callbacks subscribed to its name; a response goes
    /// to the synchronous publisher waiting for it, or else to UnclaimedResponse.
    /// </summary>
    public static class InProcessBus
    {
        private static readonly ConcurrentDictionary<string, List<Action<GenericMessage>>> Subscribers = new ConcurrentDictionary<string, List<Action<GenericMessage>>>();
        private static readonly ConcurrentDictionary<string, GenericMessage> Waiting = new ConcurrentDictionary<string, GenericMessage>();

        public static event Action<GenericMessage> UnclaimedResponse;

        public static void Subscribe(string messageName, Action<GenericMessage> callback)
        {
            var callbacks = Subscribers.GetOrAdd(messageName, _ => new List<Action<GenericMessage>>());
            lock (callbacks)
            {
                callbacks.Add(callback);
            }
        }

        public static void Publish(GenericMessage message)
        {
            if (!Subscribers.TryGetValue(message.Header.MessageName ?? string.Empty, out var callbacks))
            {
                return;
            }
            Action<GenericMessage>[] snapshot;
            lock (callbacks)
            {
                snapshot = callbacks.ToArray();
            }
            foreach (var callback in snapshot)
            {
                callback(message);
            }
        }

        public static void PublishResponse(GenericMessage response)
        {
            var correlationId = response.Header.CorrelationId;
            if (correlationId != null && Waiting.ContainsKey(correlationId))
            {
                Waiting[correlationId] = response;
            }
            else
            {
                UnclaimedResponse?.Invoke(response);
            }
        }

        public static GenericMessage PublishSynchronous(GenericMessage request)
        {
            var correlationId = request.Header.CorrelationId ??= Guid.NewGuid().ToString();
            GenericMessage response;
            Waiting[correlationId] = null;
            try
            {
                Publish(request);
            }
            finally
            {
                Waiting.TryRemove(correlationId, out response);
            }
            return response;
        }
    }
}
