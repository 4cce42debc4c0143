/*
 * Holds a boost performance request and steps it through its stages in a fixed order.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.WebSocketServer;


namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.ReportEntity
{
    public class BoostPerformanceData
    {
        public SoftwareScanRequest RequestDetails { get; set; }
        public BoostPerformanceStages CurrentStage { get; set; }
        /// <summary>
        /// Moves None to CleanFiles, CleanFiles to TunePerformance and TunePerformance to
        /// Completed, returning true each time. At Completed or any other stage it returns false
        /// and leaves CurrentStage unchanged, so repeated calls after completion have no effect.
        /// </summary>
        public bool AdvanceNextStage()
        {
            bool success = false;
            switch (CurrentStage)
            {
                case BoostPerformanceStages.None:
                    CurrentStage = BoostPerformanceStages.CleanFiles;
                    success = true;
                    break;
                case BoostPerformanceStages.CleanFiles:
                    CurrentStage = BoostPerformanceStages.TunePerformance;
                    success = true;
                    break;
                case BoostPerformanceStages.TunePerformance:
                    CurrentStage = BoostPerformanceStages.Completed;
                    success = true;
                    break;
                default:
                    break;
            }
            return success;
        }
    }
}
