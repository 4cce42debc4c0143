namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    /// <summary>
    /// Contains software diags message ID
    /// </summary>
    public enum ESoftwareDiagsMessageId
    {
        /// <summary>
        /// Represents the "Run All"
        /// </summary>
        RunAll,

        /// <summary>
        /// Represents the "Software Scan"
        /// </summary>
        SoftwareScan,

        /// <summary>
        /// Represents the "Clean files"
        /// </summary>
        CleanFiles,

        /// <summary>
        /// Represents the "Optimize network"
        /// </summary>
        OptimizeNetwork,

        /// <summary>
        /// Represents the "Tune Performance"
        /// </summary>
        TunePerformance,

        /// <summary>
        /// Represents the security
        /// </summary>
        Security,

        /// <summary>
        /// Represents the security scan
        /// </summary>
        SecurityScan,

        /// <summary>
        /// Represents the DIY13
        /// </summary>
        DIY13,

        /// <summary>
        /// Represents the DIY1
        /// </summary>
        DIY1,

        /// <summary>
        /// Represents the DIY3
        /// </summary>
        DIY3,

        /// <summary>
        /// Represents the DIY5
        /// </summary>
        DIY5,

        /// <summary>
        /// Represents the DIY4
        /// </summary>
        DIY4,

        /// <summary>
        /// Represents the DIY6
        /// </summary>
        DIY6,

        /// <summary>
        /// Represents the DIY15
        /// </summary>
        DIY15,

        /// <summary>
        /// Represents the DIY20
        /// </summary>
        DIY20,

        /// <summary>
        /// Represents the Terminate
        /// </summary>
        Terminate,

        /// <summary>
        /// Represents the Boost Performance
        /// </summary>
        BoostPerformance
    }
}
