namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    /// <summary>
    /// Sre flow steps
    /// </summary>
    public enum ESreFlowSteps
    {
        /// <summary>
        /// Represents the launch SRE Flow
        /// </summary>
        LaunchSREFlow,

        /// <summary>
        /// Represents the Scan Flow
        /// </summary>
        ScanFlow,

        /// <summary>
        /// Represents the Fix Flow
        /// </summary>
        FixFlow,

        /// <summary>
        /// Represents the Troubleshoot Flow
        /// </summary>
        TroubleshootFlow,

        /// <summary>
        /// Represents the FixPUPFlow 
        /// </summary> 
        FixPupFlow,

        /// <summary>
        /// Represents the Recheck Flow
        /// </summary>
        RecheckFlow,

        /// <summary>
        /// Represents the Cleanup Files FixFlow
        /// </summary>
        CleanFilesFixFlow,

        /// <summary>
        /// Represents the Tune Performance FixFlow
        /// </summary>
        TunePerformanceFixFlow,

        /// <summary>
        /// Represents the BoostPerformance Flow
        /// </summary>
        BoostPerformanceFlow
    }
}
