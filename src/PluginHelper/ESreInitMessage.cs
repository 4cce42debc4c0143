namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    /// <summary>
    /// Sre init message
    /// </summary>
    internal enum ESreInitMessage
    {
        /// <summary>
        /// Represents the locale
        /// </summary>
        Locale,

        /// <summary>
        /// Represents the proxy IP
        /// </summary>
        ProxyIP, 

        /// <summary>
        /// Represents the Proxy URL
        /// </summary>
        ProxyURL, 

        /// <summary>
        /// Represents the Proxy Port
        /// </summary>
        ProxyPort, 

        /// <summary>
        /// Represents the Proxy User
        /// </summary>
        ProxyUser, 

        /// <summary>
        /// Represents the Proxy Passqword
        /// </summary>
        ProxyPassword, 

        /// <summary>
        /// Represents the Proxy Type
        /// </summary>
        ProxyType, 

        /// <summary>
        /// Represents the Upload
        /// </summary>
        Upload, 

        /// <summary>
        /// Represents the Entitlement
        /// </summary>
        Entitlement,

        /// <summary>
        /// Represents the REST Context
        /// </summary>
        Context,

        /// <summary>
        /// Represents the FirstName
        /// </summary>
        FirstName,

        /// <summary>
        /// Represents the LastName
        /// </summary>
        LastName,

        /// <summary>
        /// Represents the Platform
        /// </summary>
        Platform,

        /// <summary>
        /// Represents the ServiceTag
        /// </summary>
        ServiceTag,

        /// <summary>
        /// Represents the hash lookup URL
        /// </summary>
        HashLookupURL,

        /// <summary>
        /// Represents whether the EULA is accepted
        /// </summary>
        IsEulaAccepted,
    }
}
