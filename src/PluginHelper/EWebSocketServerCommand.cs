namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    /// <summary>
    /// Contains web socket server command
    /// </summary>
    public enum EWebSocketServerCommand
    {
        /// <summary>
        /// Represents the Start command
        /// </summary>
        Start,

        /// <summary>
        /// Represents the Stop command
        /// </summary>
        Stop
    }
}
