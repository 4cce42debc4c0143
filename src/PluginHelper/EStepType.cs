namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    /// <summary>
    /// Contains list of commands 
    /// </summary>
    public enum EStepType
    {
        /// <summary>
        /// Represents a scan step
        /// </summary>
        Scan,

        /// <summary>
        /// Represents a fix step
        /// </summary>
        Fix
    }
}
