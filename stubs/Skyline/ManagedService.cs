// Stand-in for the platform's managed service base, its builders and its trace logger
// (NationalInstruments.Skyline.MessageBus and .Interfaces). A service reads its configuration
// sections on Initialize and, once configured, subscribes its callbacks to the in-process bus.
using System;
using System.Collections.Generic;
using System.Threading;
using NationalInstruments.Skyline.MessageBus.Auth;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;

namespace NationalInstruments.Skyline.MessageBus.Interfaces
{
    public interface ITraceLogger
    {
        TracePoint MakeTracePoint(string name);

        void Log(TracePoint tracePoint, string message);

        void Error(string format, params object[] args);

        void Error(Error error);
    }

    public interface ITraceLoggerProvider
    {
        ITraceLogger TraceLogger { get; }
    }

    /// <summary>
    /// Writes trace points and errors to standard error, one line each.
    /// </summary>
    public class ConsoleTraceLogger : ITraceLogger
    {
        private readonly string _serviceName;

        public ConsoleTraceLogger(string serviceName)
        {
            _serviceName = serviceName;
        }

        public TracePoint MakeTracePoint(string name)
        {
            return new TracePoint(name);
        }

        public void Log(TracePoint tracePoint, string message)
        {
            Console.Error.WriteLine($"[{_serviceName}] [{tracePoint.Name}] {message}");
        }

        public void Error(string format, params object[] args)
        {
            Console.Error.WriteLine($"[{_serviceName}] ERROR " + (args.Length == 0 ? format : string.Format(format, args)));
        }

        public void Error(Error error)
        {
            Error("{0}", error);
        }
    }
}

namespace NationalInstruments.Skyline.MessageBus
{
    public class MessageSubscriberBuilder
    {
        public MessageSubscriberBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public Func<ITraceLoggerProvider, ApiKeyAuthHandler> CreateAuthHandler { get; set; }
    }

    public class ManagedServiceBuilder
    {
        public ManagedServiceBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public bool NoConfigurationRequest { get; set; }

        /// <summary>
        /// The sections the service reads; null reads all of them.
        /// </summary>
        public List<string> ConfigurationSections { get; set; }

        public MessageSubscriberBuilder WorkSubscriberBuilder { get; set; }
    }

    public abstract class ManagedServiceBase : ITraceLoggerProvider
    {
        private readonly ManagedServiceBuilder _builder;
        private readonly Dictionary<string, Action<GenericMessage>> _callbacks = new Dictionary<string, Action<GenericMessage>>();
        private ApiKeyAuthHandler _authHandler;

        protected ManagedServiceBase(ManagedServiceBuilder builder, ManualResetEvent shutdownEvent)
        {
            _builder = builder;
            TraceLogger = new ConsoleTraceLogger(builder.Name);
        }

        public ITraceLogger TraceLogger { get; }

        protected void RegisterWorkSubscriberCallback(Type messageType, Action<GenericMessage> callback)
        {
            _callbacks[messageType.Name] = callback;
        }

        protected void Initialize()
        {
            try
            {
                var sections = _builder.NoConfigurationRequest
                    ? new List<SectionKeyValues>()
                    : ConfigurationManagerService.ReadSections(_builder.ConfigurationSections);
                var error = TrySetConfiguration(sections);
                if (error != null)
                {
                    TraceLogger.Error(error);
                    return;
                }
            }
            catch (Exception e)
            {
                TraceLogger.Error("Configuration failed: {0}", e);
                return;
            }

            _authHandler = _builder.WorkSubscriberBuilder?.CreateAuthHandler?.Invoke(this);
            foreach (var callback in _callbacks)
            {
                InProcessBus.Subscribe(callback.Key, message => Deliver(message, callback.Value));
            }
        }

        protected virtual Error TrySetConfiguration(List<SectionKeyValues> sections)
        {
            return null;
        }

        private void Deliver(GenericMessage message, Action<GenericMessage> callback)
        {
            try
            {
                // Each subscriber gets its own copy, authenticated by its own handler.
                var copy = new GenericMessage(message.Header, message.Body);
                _authHandler?.Authenticate(copy);
                callback(copy);
            }
            catch (Exception e)
            {
                TraceLogger.Error("Handling {0} failed: {1}", message.Header.MessageName, e);
            }
        }

        protected void PublishResponse(ResponseMessage response)
        {
            InProcessBus.PublishResponse(GenericMessage.From(response));
        }

        protected void PublishGenericResponse(Message request, Error error)
        {
            PublishResponse(new GenericResponse(request, error));
        }

        protected GenericMessage PublishSynchronousMessage(RequestMessage request)
        {
            return InProcessBus.PublishSynchronous(GenericMessage.From(request));
        }

        protected void PublishRoutedMessage(RoutedMessage message, bool waitForDelivery)
        {
            InProcessBus.Publish(GenericMessage.From(message));
        }

        protected void PublishBroadcast(BroadcastMessage message)
        {
            InProcessBus.Publish(GenericMessage.From(message));
        }
    }
}
