/*
 * Serializable data for a clean-files scan entry, with found and cleaned counts and sizes in
 * megabytes.
 */
namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.ReportEntity
{
    using System;

    [Serializable]
    internal sealed class CleanFilesScanDetails
    {
        public string ID { get; set; }
        /// <summary>
        /// Starts as an empty string, not null.
        /// </summary>
        public string Description { get; set; } = string.Empty;
        public int AvailableCount { get; set; }
        public int SuccessCount { get; set; }
        public long ReclaimedInMB { get; set; }
        public long PotentialRecoveryInMB { get; set; }
    }
}
