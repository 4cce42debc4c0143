namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.ReportEntity
{
    /// <summary>
    /// Stores the progress message type
    /// </summary>
    public enum ProgressMessageType
    {
        /// <summary>
        /// Represents the progress messages corresponding to Scan operation
        /// </summary>
        Scan = 1,

        /// <summary>
        /// Represents the Fix type
        /// </summary>
        Fix,
    }
}
