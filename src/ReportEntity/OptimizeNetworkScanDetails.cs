/*
 * Serializable data for a network optimization scan entry, with counts of optimizations available
 * and done, held as longs.
 */
namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.ReportEntity
{
    using System;

    [Serializable]
    internal sealed class OptimizeNetworkScanDetails
    {
        public string ID { get; set; }
        public string Description { get; set; }
        public long OptimizationsAvailable { get; set; }
        public long OptimizationsDone { get; set; }
    }
}
