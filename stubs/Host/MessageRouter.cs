// Stand-in for the DordeTor Client host agent's message router: routes internal requests to the
// "{MessageId}Api" handlers, the SRE's messages to the "{MessageID}{Command}Handler" handlers (one at a
// time, in arrival order, off the socket's thread), sends to the SRE and to the internal listeners.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.WebSocketServer;

namespace Torritix.DordeTor.Client.MessageRouter
{
    public interface IInternalEventListener
    {
        Task NotifyAsync(MessageResponse eventMessage);
    }

    public interface IMessageRouterManager
    {
        void ProcessInternalRequest(BaseCommand request);
        void SendMessageToExternalClient(BaseModel message);
        void SendMessageToInternalClient(MessageResponse message);
        void RegisterForInternalEvent(IInternalEventListener listener);
        string GetClientSession(EClientSource source);
    }

    public static class MessageRouterContainer
    {
        public static void InitializeMessageRouter(ServiceCollection services, List<EClientSource> clientSources)
        {
            services.AddSingleton<IMessageRouterManager>(provider => new MessageRouterManager(provider));
        }
    }

    public sealed class MessageRouterManager : IMessageRouterManager
    {
        private static readonly JsonSerializerOptions JsonOptions = new() { Converters = { new JsonStringEnumConverter() } };

        private static readonly ILogger logger = LogManager.GetLogger(typeof(MessageRouterManager));

        /// <summary>The API each remediation scan id runs, as SreDiagnostics.RunSoftwareOptimizationScan pairs them.</summary>
        private static readonly Dictionary<string, string> RemediationApis = new()
        {
            [nameof(EApiMessageId.ManualCleanFilesScan)] = "CleanFilesApi",
            [nameof(EApiMessageId.ManualTunePerformanceScan)] = "TunePerformanceApi",
            [nameof(EApiMessageId.ManualNetworkOptimizationScan)] = "OptimizeNetworkApi",
            [nameof(EApiMessageId.ManualSecurityScan)] = "SecurityApi",
            [nameof(EApiMessageId.ManualRunBoostPerformanceScan)] = "BoostPerformanceApi",
        };

        private readonly IServiceProvider _provider;
        private readonly List<IInternalEventListener> _listeners = new();
        private readonly ConcurrentDictionary<EClientSource, string> _sessions = new();
        private static readonly BaseModel ClientClosed = new();
        private readonly BlockingCollection<BaseModel> _externalMessages = new();
        private Dictionary<string, IBaseHandler> _handlers;
        private int _pending;

        public MessageRouterManager(IServiceProvider provider)
        {
            _provider = provider;
            new Thread(DispatchExternalMessages) { IsBackground = true, Name = "MessageRouter" }.Start();
        }

        public void ProcessInternalRequest(BaseCommand request)
        {
            string name = RemediationApis.TryGetValue(request.MessageId ?? string.Empty, out string api) ? api : request.MessageId + "Api";
            IBaseHandler handler = FindHandler(name);
            if (handler == null)
            {
                logger.Error($"No handler for the internal request {request.MessageId} -> {request.Command}");
                return;
            }
            handler.Invoke(request);
        }

        public void SendMessageToExternalClient(BaseModel message)
        {
            string json = JsonSerializer.Serialize(message, JsonOptions);
            if ((_provider.GetRequiredService<IWebSocketServerManager>() as WebSocketServerManager)?.SendMessage(json) != true)
            {
                logger.Error($"No SRE connected: {message.MessageHeader.MessageID} -> {message.MessageHeader.Command} dropped");
            }
        }

        public void SendMessageToInternalClient(MessageResponse message)
        {
            IInternalEventListener[] listeners;
            lock (_listeners)
            {
                listeners = _listeners.ToArray();
            }
            foreach (IInternalEventListener listener in listeners)
            {
                listener.NotifyAsync(message).GetAwaiter().GetResult();
            }
        }

        public void RegisterForInternalEvent(IInternalEventListener listener)
        {
            lock (_listeners)
            {
                _listeners.Add(listener);
            }
        }

        public string GetClientSession(EClientSource source) => _sessions.GetOrAdd(source, _ => Guid.NewGuid().ToString());

        /// <summary>True when no message from the SRE waits or is being handled (for the host's program).</summary>
        public bool IsIdle => Volatile.Read(ref _pending) == 0;

        /// <summary>Queues a text frame from the SRE (a BaseModel in JSON) for its handler.</summary>
        public void ProcessExternalMessage(string json)
        {
            try
            {
                BaseModel message = JsonSerializer.Deserialize<BaseModel>(json, JsonOptions);
                Interlocked.Increment(ref _pending);
                _externalMessages.Add(message);
            }
            catch (JsonException ex)
            {
                logger.Error($"Dropped a message that is not a BaseModel: {ex.Message}");
            }
        }

        /// <summary>Queues the end of the SRE's connection behind its messages: then a running flow ends.</summary>
        public void ProcessExternalClientClosed()
        {
            Interlocked.Increment(ref _pending);
            _externalMessages.Add(ClientClosed);
        }

        private void DispatchExternalMessages()
        {
            while (true)
            {
                BaseModel message = _externalMessages.Take();
                if (ReferenceEquals(message, ClientClosed))
                {
                    (_provider.GetRequiredService<IFlowManager>() as FlowManager)?.OnClientDisconnected();
                    Interlocked.Decrement(ref _pending);
                    continue;
                }
                string name = message.MessageHeader?.MessageID + message.MessageHeader?.Command + "Handler";
                IBaseHandler handler = FindHandler(name);
                try
                {
                    if (handler == null)
                    {
                        logger.Info($"No handler {name}: message dropped");
                        continue;
                    }
                    handler.Invoke(message);
                }
                catch (Exception ex)
                {
                    logger.Error($"{name} failed: {ex.Message}");
                }
                finally
                {
                    Interlocked.Decrement(ref _pending);
                }
            }
        }

        private IBaseHandler FindHandler(string name)
        {
            _handlers ??= _provider.GetServices<IBaseHandler>().ToDictionary(handler => handler.GetType().Name);
            return _handlers.GetValueOrDefault(name);
        }
    }

    public interface IMessageTracker
    {
        void Register(EMessageTrackerkey key, Action onTimeout, int timeoutInSeconds);
        void ResetProgress(EMessageTrackerkey key);
        void UnRegister(EMessageTrackerkey key);
    }

    /// <summary>A timer per key: the action runs when no progress is reported within the timeout.</summary>
    public sealed class MessageTracker : IMessageTracker
    {
        private readonly ConcurrentDictionary<EMessageTrackerkey, (Timer Timer, int Seconds)> _trackers = new();

        public void Register(EMessageTrackerkey key, Action onTimeout, int timeoutInSeconds)
        {
            UnRegister(key);
            var timer = new Timer(_ => { UnRegister(key); onTimeout(); }, null, TimeSpan.FromSeconds(timeoutInSeconds), Timeout.InfiniteTimeSpan);
            _trackers[key] = (timer, timeoutInSeconds);
        }

        public void ResetProgress(EMessageTrackerkey key)
        {
            if (_trackers.TryGetValue(key, out var tracker))
            {
                tracker.Timer.Change(TimeSpan.FromSeconds(tracker.Seconds), Timeout.InfiniteTimeSpan);
            }
        }

        public void UnRegister(EMessageTrackerkey key)
        {
            if (_trackers.TryRemove(key, out var tracker))
            {
                tracker.Timer.Dispose();
            }
        }
    }
}

namespace Torritix.DordeTor.Client.MessageRouter.Handler
{
    public interface IBaseHandler
    {
        void Invoke(BaseCommand message);
        void Invoke(BaseModel message);
    }

    public abstract class BaseHandler(IMessageRouterManager messageRouter) : IBaseHandler
    {
        protected IMessageRouterManager MessageRouter { get; } = messageRouter;

        public virtual void Invoke(BaseCommand message) => throw new NotSupportedException($"{GetType().Name} takes no internal request");

        public virtual void Invoke(BaseModel message) => throw new NotSupportedException($"{GetType().Name} takes no SRE message");
    }
}
