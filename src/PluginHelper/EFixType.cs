namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    /// <summary>
    /// DIY fix type
    /// </summary>
    public enum EFixType
    {
        /// <summary>
        /// Represents none
        /// </summary>
        None,

        /// <summary>
        /// Represents the PUP
        /// </summary>
        Pup,

        /// <summary>
        /// Represents the virus
        /// </summary>
        Virus
    }
}
