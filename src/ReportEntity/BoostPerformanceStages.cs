namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.ReportEntity
{
    /// <summary>
    /// Boost performance stages
    /// </summary>
    public enum BoostPerformanceStages
    {
        /// <summary>
        /// Represents none
        /// </summary>
        None,

        /// <summary>
        /// Represents the Clean files stage
        /// </summary>
        CleanFiles,

        /// <summary>
        /// Represents the Tune performance stage
        /// </summary>
        TunePerformance,

        /// <summary>
        /// Represents the Boost Performance complete stage
        /// </summary>
        Completed
    }
}
