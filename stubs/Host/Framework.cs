// Stand-in for the DordeTor Client host agent's plug-in framework: plug-in contracts, attributes and
// the plug-in manager's PluginsStarted event, with only the members the SreDiagnostics plug-in uses.
using Torritix.Client.Framework.Common;

namespace Torritix.Client.Framework.Common
{
    public enum EPluginExecutionState { None, Started }

    public class AgentPluginInfo
    {
        public string PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string PluginVersion { get; set; }
        public string PluginDescription { get; set; }
        public string PluginApiVersion { get; set; }
        public bool PluginEnabled { get; set; }
        public string PluginState { get; set; }
    }

    public class EventManagerArgs : EventArgs
    {
        public EventManagerArgs(object data)
        {
        }

        public string EventName { get; set; }
        public string Tag { get; set; }
    }

    public class PluginsStartedEventArgs : EventArgs
    {
        public IEnumerable<Interfaces.IFrameworkPlugin> ChangedPlugins { get; set; }
    }
}

namespace Torritix.Client.Framework.Common.Annotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute(string id, string name) : Attribute
    {
        public string Id { get; } = id;
        public string Name { get; } = name;
        public string Version { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DescriptorAttribute : Attribute
    {
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PublisherAttribute : Attribute
    {
        public string Name { get; set; }
        public string Website { get; set; }
        public string Support { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PublishedInterfaceAttribute(Type type) : Attribute
    {
        public Type Type { get; } = type;
    }
}

namespace Torritix.Client.Framework.Interfaces
{
    public interface IFrameworkPlugin
    {
    }

    public interface IAgentPlugin : IFrameworkPlugin
    {
        AgentPluginInfo GetAgentPluginInfo();
        void OnStartPlugin();
        void OnStopPlugin();
    }

    public interface IAgent
    {
        void RaiseEvent(string eventName, object sender, EventManagerArgs args);
    }

    public interface IPluginManagerExposer
    {
        PluginManager PluginManager { get; }
    }

    public class PluginManager
    {
        public event EventHandler<PluginsStartedEventArgs> PluginsStarted;

        public void RaisePluginsStarted(params IFrameworkPlugin[] plugins)
        {
            PluginsStarted?.Invoke(this, new PluginsStartedEventArgs { ChangedPlugins = plugins });
        }
    }
}
