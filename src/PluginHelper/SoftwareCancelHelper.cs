/*
 * Records a cancelled software diagnostics operation in the central data store.
 * SaveCancelledOperation reads the current MessageId from the shared diags helper and hands off to
 * one of four builders. Each builder stamps ScanEndTime on that helper, builds a result record
 * with Status Cancel and an empty details list, and saves it synchronously. Whether the record is
 * saved as a fix result or a scan result depends only on the request helper's RecordId being
 * positive. Both helpers are read at call time, so MessageId, ScanStartTime, SoftwareScanRequest
 * and, for security, CurrentJobID must be filled in before the call.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    /// <summary>
    /// Holds no state of its own beyond the two helpers, so the saved record reflects whatever
    /// values they carry at the moment cancellation is processed.
    /// </summary>
    public class SoftwareCancelHelper : ISoftwareCancelHelper
    {
        private readonly ISoftwareDiagsHelper _softwareDiagsHelper;
        private readonly IRequestResponseHelper _requestResponseHelper;
        private readonly ILogger logger = LogManager.GetLogger(typeof(SoftwareCancelHelper));

        /// <summary>
        /// Stores the helpers without null checks, so a null argument only surfaces later as a
        /// NullReferenceException inside SaveCancelledOperation, where it is caught and logged.
        /// </summary>
        public SoftwareCancelHelper(ISoftwareDiagsHelper softwareDiagsHelper,
                                    IRequestResponseHelper requestResponseHelper)
        {
            _softwareDiagsHelper = softwareDiagsHelper;
            _requestResponseHelper = requestResponseHelper;
        }

        public void SaveCancelledOperation()
        {
            // Any exception from the builders or the store is logged below and not rethrown,
            // including a null request, an ElapsedTime overflow or a failed save, so the caller
            // cannot tell whether the save succeeded.
            try
            {
                logger.Info($"Cancellation done, now save for {_softwareDiagsHelper.MessageId} type.");
                // Each builder serves up to two ids: CleanFiles and DIY13 save as clean files,
                // TunePerformance and DIY15 as tune performance, and Security and DIY6 as
                // antivirus, while OptimizeNetwork has its own. Any other id matches no case, so
                // nothing is saved, yet the completion line below is still logged.
                switch (_softwareDiagsHelper.MessageId)
                {
                    case ESoftwareDiagsMessageId.CleanFiles:
                    case ESoftwareDiagsMessageId.DIY13:
                        CancelCleanFiles();
                        break;
                    case ESoftwareDiagsMessageId.OptimizeNetwork:
                        CancelOptimizeNetwork();
                        break;
                    case ESoftwareDiagsMessageId.TunePerformance:
                    case ESoftwareDiagsMessageId.DIY15:
                        CancelTunePerformance();
                        break;
                    case ESoftwareDiagsMessageId.Security:
                    case ESoftwareDiagsMessageId.DIY6:
                        CancelSecurity();
                        break;
                }
                logger.Info("Done saving in the db.");
            }
            catch (Exception ex)
            {
                logger.Error($"Error occured while saving the cancelled operation {_softwareDiagsHelper.MessageId} type. Error is {ex.Message}");
            }

        }

        private void CancelSecurity()
        {
            // The end time is stamped on the shared helper before the record is built, so EndTime
            // and ElapsedTime both use this value. The helper keeps this value even if the save
            // later fails.
            _softwareDiagsHelper.ScanEndTime = DateTime.Now.ToUnixTimeStamp();

            logger.Info("Saving cancelled security operation.");

            // RecordId sets two fields at once. With RecordId 42, ScanType is FixedIssue and Id is
            // 42; with 0 or less, ScanType is DetectedIssue and Id carries that value. A null or
            // empty request Type becomes an empty string, so DIY is never null. Convert.ToInt32
            // throws OverflowException if end minus start falls outside the int range. Of the four
            // builders, only this one saves CurrentJobId.
            AntiVirus antiVirus = new AntiVirus
            {
                StartTime = _softwareDiagsHelper.ScanStartTime,
                EndTime = _softwareDiagsHelper.ScanEndTime,
                ElapsedTime = Convert.ToInt32(_softwareDiagsHelper.ScanEndTime - _softwareDiagsHelper.ScanStartTime),
                CurrentJobId = _softwareDiagsHelper.CurrentJobID,
                ScanType = _requestResponseHelper.RecordId > 0 ?  EScanType.FixedIssue.ToString() : EScanType.DetectedIssue.ToString(),
                Status = EScanFinalResult.Cancel.ToString(),
                Id = _requestResponseHelper.RecordId,
                DIY = !String.IsNullOrEmpty(_softwareDiagsHelper.SoftwareScanRequest.Type) ? _softwareDiagsHelper.SoftwareScanRequest.Type : string.Empty,
                ScanSource = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.ScanSource.ToString(),
                LaunchContext = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.LaunchContext.ToString()
            };

            // This uses the same test as ScanType above, so a FixedIssue record always goes to the
            // fix save and a DetectedIssue record to the scan save.
            if (_requestResponseHelper.RecordId > 0)
            {
                // An empty details list is saved with the summary, so no per-item rows accompany a
                // cancelled record. GetAwaiter().GetResult() blocks this thread until the save
                // finishes and rethrows any failure unwrapped, so the catch in
                // SaveCancelledOperation logs the original message.
                _softwareDiagsHelper.CentralDataStore.SaveAntiVirusFixResultAsync(antiVirus, new List<AntiVirusDetails>()).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            else
            {
                _softwareDiagsHelper.CentralDataStore.SaveAntiVirusScanResultAsync(antiVirus, new List<AntiVirusDetails>()).ConfigureAwait(false).GetAwaiter().GetResult();
            }

        }

        /// <summary>
        /// This follows the CancelSecurity steps, but it logs before stamping the end time and
        /// records no job id.
        /// </summary>
        private void CancelTunePerformance()
        {
            logger.Info("Saving cancelled tune performance operation.");
            _softwareDiagsHelper.ScanEndTime = DateTime.Now.ToUnixTimeStamp();

            TunePerformance tunePerformance = new TunePerformance
            {
                ScanType = _requestResponseHelper.RecordId > 0 ? EScanType.FixedIssue.ToString() : EScanType.DetectedIssue.ToString(),
                Status = EScanFinalResult.Cancel.ToString(),
                Id = _requestResponseHelper.RecordId,
                DIY = !String.IsNullOrEmpty(_softwareDiagsHelper.SoftwareScanRequest.Type) ? _softwareDiagsHelper.SoftwareScanRequest.Type : string.Empty,
                ScanSource = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.ScanSource.ToString(),
                LaunchContext = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.LaunchContext.ToString(),
                StartTime = _softwareDiagsHelper.ScanStartTime,
                EndTime = _softwareDiagsHelper.ScanEndTime,
                ElapsedTime = Convert.ToInt32(_softwareDiagsHelper.ScanEndTime - _softwareDiagsHelper.ScanStartTime)
            };

            if (_requestResponseHelper.RecordId > 0)
            {
                _softwareDiagsHelper.CentralDataStore.SaveTunePerformanceFixResultAsync(tunePerformance, new List<TunePerformanceDetails>()).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            else
            {
                _softwareDiagsHelper.CentralDataStore.SaveTunePerformanceScanResultAsync(tunePerformance, new List<TunePerformanceDetails>()).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// This applies the same pattern to network optimisation: stamp the end time, build a
        /// Cancel record keyed by RecordId, then save it through the fix or scan method.
        /// </summary>
        private void CancelOptimizeNetwork()
        {
            logger.Info("Saving cancelled optimize network operation.");
            _softwareDiagsHelper.ScanEndTime = DateTime.Now.ToUnixTimeStamp();

            OptimizeNetwork optimizeNetwork = new OptimizeNetwork
            {
                ScanSource = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.ScanSource.ToString(),
                LaunchContext = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.LaunchContext.ToString(),
                ScanType = _requestResponseHelper.RecordId > 0 ? EScanType.FixedIssue.ToString() : EScanType.DetectedIssue.ToString(),
                Status = EScanFinalResult.Cancel.ToString(),
                Id = _requestResponseHelper.RecordId,
                DIY = !String.IsNullOrEmpty(_softwareDiagsHelper.SoftwareScanRequest.Type) ? _softwareDiagsHelper.SoftwareScanRequest.Type : string.Empty,
                StartTime = _softwareDiagsHelper.ScanStartTime,
                EndTime = _softwareDiagsHelper.ScanEndTime,
                ElapsedTime = Convert.ToInt32(_softwareDiagsHelper.ScanEndTime - _softwareDiagsHelper.ScanStartTime),
            };

            if (_requestResponseHelper.RecordId > 0)
            {
                _softwareDiagsHelper.CentralDataStore.SaveOptimizeNetworkFixResultAsync(optimizeNetwork, new List<OptimizeNetworkDetails>()).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            else
            {
                _softwareDiagsHelper.CentralDataStore.SaveOptimizeNetworkScanResultAsync(optimizeNetwork, new List<OptimizeNetworkDetails>()).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// This applies the same pattern to clean files. Field order in the initializer differs
        /// from the other builders, but the values are the same.
        /// </summary>
        private void CancelCleanFiles()
        {
            logger.Info("Saving cancelled clean files operation.");
            _softwareDiagsHelper.ScanEndTime = DateTime.Now.ToUnixTimeStamp();

            CleanFile cleanFile = new CleanFile
            {
                StartTime = _softwareDiagsHelper.ScanStartTime,
                EndTime = _softwareDiagsHelper.ScanEndTime,
                ElapsedTime = Convert.ToInt32(_softwareDiagsHelper.ScanEndTime - _softwareDiagsHelper.ScanStartTime),
                ScanSource = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.ScanSource.ToString(),
                LaunchContext = _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.LaunchContext.ToString(),
                ScanType = _requestResponseHelper.RecordId > 0 ? EScanType.FixedIssue.ToString() : EScanType.DetectedIssue.ToString(),
                Status = EScanFinalResult.Cancel.ToString(),
                Id = _requestResponseHelper.RecordId,
                DIY = !String.IsNullOrEmpty(_softwareDiagsHelper.SoftwareScanRequest.Type) ? _softwareDiagsHelper.SoftwareScanRequest.Type : string.Empty
            };

            if (_requestResponseHelper.RecordId > 0)
            {
                _softwareDiagsHelper.CentralDataStore.SaveCleanFilesFixResultAsync(cleanFile, new List<CleanFileDetails>()).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            else
            {
                _softwareDiagsHelper.CentralDataStore.SaveCleanFilesScanResultAsync(cleanFile, new List<CleanFileDetails>()).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }
    }
}
