namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    /// <summary>
    /// These are compile-time constants, so each value is copied into every call site. WebSocketUrl
    /// holds only a loopback IPv4 address, with no scheme or port.
    /// </summary>
    internal static class PluginConstant
    {
        /// <summary>
        /// Gets the name of the certificate subject.
        /// </summary>
        public const string SRECertificateSubject= "Northwind Remediation Labs";

        /// <summary>
        /// Gets the name of the SRE process.
        /// </summary>
        public const string SreProcessName = "SRE";

        /// <summary>
        /// Represents the web socket server url
        /// </summary>
        public const string WebSocketUrl = "127.0.0.1";
    }
}
