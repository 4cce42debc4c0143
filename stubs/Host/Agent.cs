// Stand-in for the DordeTor Client host agent itself: the agent object handed to the plug-in, serving
// the central data store (in memory), the policy manager and the notification manager, all fed by a
// host settings JSON file with plain defaults. The example and the tests load the plug-in through it.
using System.Text.Json;
using System.Text.Json.Serialization;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Utilities.FlowStepsHelper;

namespace Torritix.Client.Framework
{
    /// <summary>The host settings file: what the agent's services answer.</summary>
    public class HostSettings
    {
        public EProjectType SubClientType { get; set; } = EProjectType.Consumer;
        public Dictionary<string, string> AppSettings { get; set; } = new();
        public Dictionary<string, string> Preferences { get; set; } = new();
        public List<EFeatureName> DisabledFeatures { get; set; } = new();
        public InstallDetails InstallDetails { get; set; } = new();
        public DeviceDetails Device { get; set; }
        public WarrantyDetails Warranty { get; set; }
        public RegisterResponse Registration { get; set; } = new();
        public List<ContactDetails> Contacts { get; set; } = new();
        public Proxy Proxy { get; set; }
        public List<ScheduleScan> ScheduleScans { get; set; } = new();
        public List<string> SafeListedAvGroups { get; set; } = new();
        public HashDBDetails HashDBDetails { get; set; } = new();

        /// <summary>Caps every flow step's timeout (seconds); 0 leaves them as the plug-in sets them.</summary>
        public int MaxStepTimeoutSeconds { get; set; }

        public static HostSettings Load(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new HostSettings();
            }
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
            return JsonSerializer.Deserialize<HostSettings>(File.ReadAllText(path), options);
        }
    }

    public sealed class StandInAgent : IAgent, IPluginManagerExposer, IServiceProvider
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(StandInAgent));

        public StandInAgent(HostSettings settings)
        {
            Settings = settings;
            InstallDetails install = settings.InstallDetails;
            install.InstallDir ??= AppContext.BaseDirectory;
            install.ProgramDataDir ??= Directory.CreateTempSubdirectory("dordetor-").FullName;
            install.ProgramDataSREDir ??= Path.Combine(install.ProgramDataDir, "SRE");
            FlowStepSettings.MaxStepTimeoutSeconds = settings.MaxStepTimeoutSeconds;
            CentralDataStore = new StandInCentralDataStore(settings);
            PolicyManager = new StandInPolicyManager(settings);
        }

        public HostSettings Settings { get; }
        public StandInCentralDataStore CentralDataStore { get; }
        public StandInPolicyManager PolicyManager { get; }
        public StandInNotificationManager NotificationManager { get; } = new();
        public PluginManager PluginManager { get; } = new();

        /// <summary>Events the plug-ins raised on the agent, in order.</summary>
        public List<EventManagerArgs> RaisedEvents { get; } = new();

        public void RaiseEvent(string eventName, object sender, EventManagerArgs args)
        {
            logger.Info($"Agent event {eventName} ({args?.Tag}) raised by {sender?.GetType().Name}");
            lock (RaisedEvents)
            {
                RaisedEvents.Add(args);
            }
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(ICentralDataStore)) return CentralDataStore;
            if (serviceType == typeof(IPolicyManager)) return PolicyManager;
            if (serviceType == typeof(INotificationManager)) return NotificationManager;
            return null;
        }
    }
}

namespace Torritix.DordeTor.Client.AgentContracts
{
    using Torritix.Client.Framework;

    /// <summary>A feature is enabled unless the settings list it as disabled.</summary>
    public sealed class StandInPolicyManager(HostSettings settings) : IPolicyManager
    {
        public Task<bool> GetFeatureStateAsync(EFeatureName featureName, ELaunchContext launchContext, List<object> parameters = null)
        {
            lock (settings)
            {
                return Task.FromResult(!settings.DisabledFeatures.Contains(featureName));
            }
        }

        public Task<object> GetFeatureSettingsAsync(EFeatureSettingKeys featureSettingKey, ELaunchContext launchContext)
        {
            return Task.FromResult<object>(featureSettingKey == EFeatureSettingKeys.UpdatesFeature ? settings.HashDBDetails : null);
        }

        public Task<bool> ClearFeatureStateDataSetAsync() => Task.FromResult(true);
    }

    /// <summary>Keeps the notifications it is asked to show, in order, and logs those it is asked to delete.</summary>
    public sealed class StandInNotificationManager : INotificationManager
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(StandInNotificationManager));

        public List<(ENotificationName Name, string ExtendedProperties)> Shown { get; } = new();

        public Task ProcessNotificationAsync(ENotificationName notificationName, string extendedProperties)
        {
            logger.Info($"Notification shown: {notificationName} {extendedProperties}");
            lock (Shown)
            {
                Shown.Add((notificationName, extendedProperties));
            }
            return Task.CompletedTask;
        }

        public Task DeleteNotificationAsync(ENotificationName notificationName)
        {
            logger.Info($"Notification deleted: {notificationName}");
            return Task.CompletedTask;
        }
    }
}
