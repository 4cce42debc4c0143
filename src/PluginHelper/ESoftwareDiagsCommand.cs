namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    /// <summary>
    /// Contains software diags commands
    /// </summary>
    public enum ESoftwareDiagsCommand
    { 
        /// <summary>
        /// Represents the Start command
        /// </summary>
        Start,

        /// <summary>
        /// Represents the LaunchSRE command
        /// </summary>
        LaunchSRE,

        /// <summary>
        /// Represents the Scan command
        /// </summary>
        Scan,

        /// <summary>
        /// Represents the ScanStatus command
        /// </summary>
        ScanStatus,

        /// <summary>
        /// Represents the command associated with getting the 
        /// scan status that is shared with the UI
        /// </summary>
        ScanUIStatus,

        /// <summary>
        /// Represents the ScanComplete command
        /// </summary>
        ScanComplete,

        /// <summary>
        /// Represents the Fix command
        /// </summary>
        Fix,

        /// <summary>
        /// Represents the FixStatus command
        /// </summary>
        FixStatus,

        /// <summary>
        /// Represents the command associated with getting the
        /// fix status that is shared with the UI
        /// </summary>
        FixUIStatus,

        /// <summary>
        /// Represents the FixComplete command
        /// </summary>
        FixComplete,

        /// <summary>
        /// Represents the StopSRE command
        /// </summary>
        StopSRE,

        /// <summary>
        /// Represents the Cancel command
        /// </summary>
        CancelScan,

        /// <summary>
        /// Represents the Troubleshoot command
        /// </summary>
        Troubleshoot,

        /// <summary>
        /// Represents the network Troubleshoot command
        /// </summary>
        TroubleshootNetwork,

        /// <summary>
        /// Represents the Wireless Troubleshoot command
        /// </summary>
        TroubleshootWireless,

        /// <summary>
        /// Represents the Wired Troubleshoot command
        /// </summary>
        TroubleshootWired,

        /// <summary>
        /// Represents the recheck command
        /// </summary>
        Recheck,

        /// <summary>
        /// Represents the UITroubleshootComplete command
        /// </summary>
        UITroubleshootComplete,

        /// <summary>
        /// Represents the ShutDownSRE command
        /// </summary>
        ShutDownSRE
    }
}
