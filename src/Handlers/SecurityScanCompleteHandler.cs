/*
 * Handles the message that reports a finished security scan: it acknowledges the sender, stamps
 * the scan end time, and then either fails the flow when the header carries error details or saves
 * the scan results and reports progress to the internal client. On the success path it prunes
 * antivirus safelist entries that are no longer detected and pushes PUP and virus notifications.
 * It then signals the flow manager with ScanCompletedWithFix or Success. Scan state shared across
 * steps lives on the diags helper and is reset on failure or Success, but not when a fix is
 * pending. Every async store and notification call is blocked on synchronously.
 */
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.DomainModel;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;
using System.Text.Json;


namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Handlers
{
    /// <summary>
    /// Handler class for security scan complete message.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class SecurityScanCompleteHandler : BaseHandler
    {
        #region Private Members

        /// <summary>
        /// Receives the step status strings that end or advance the current flow step.
        /// </summary>
        private readonly IFlowManager _flowManager;
        /// <summary>
        /// Builds the ack, progress, complete, final and error messages, and saves scanned data.
        /// </summary>
        private readonly IRequestResponseHelper _requestResponseHelper;
        /// <summary>
        /// Holds the scan state shared across handlers, plus the data store and notification
        /// manager used below.
        /// </summary>
        private readonly ISoftwareDiagsHelper _softwareDiagsHelper;
        /// <summary>
        /// Answers the role and feature entitlement checks that gate notifications.
        /// </summary>
        private readonly ISoftwareRemediationProcessor _softwareRemediationProcessor;
        private readonly ILogger logger = LogManager.GetLogger(typeof(SecurityScanCompleteHandler));
        #endregion
        #region Constructor
        /// <summary>
        /// Constructor. Initializes a new instance of <see cref="SecurityScanCompleteHandler"/> class.
        /// </summary>
        /// <param name="messageRouterManager">The message router manager instance.</param>
        /// <param name="requestResponseHelper">The request response helper instance.</param>
        /// <param name="softwareDiagsHelper">The software diags helper instance.</param>
        /// <param name="softwareRemediationProcessor">The software remediation processor instance.</param>
        public SecurityScanCompleteHandler(IFlowManager flowManager, IRequestResponseHelper requestResponseHelper, ISoftwareDiagsHelper softwareDiagsHelper, IMessageRouterManager messageRouterManager, ISoftwareRemediationProcessor softwareRemediationProcessor) : base(messageRouterManager)
        {
            _flowManager = flowManager;
            _requestResponseHelper = requestResponseHelper;
            _softwareDiagsHelper = softwareDiagsHelper;
            _softwareRemediationProcessor = softwareRemediationProcessor;
        }
        #endregion

        /// <summary>
        /// Method to invoke a command request.
        /// </summary>
        /// <param name="message">The message request.</param>
        public override void Invoke(BaseModel message)
        {
            try
            {
                logger.Info($"Message : {message.MessageHeader.MessageID} and " +
                    $"Command : {message.MessageHeader.Command} received from client : {message.MetaData.Source}");
                // The ack goes out before any other processing, so the sender is acknowledged even
                // if a later step throws into the catch below.
                MessageRouter.SendMessageToExternalClient(_requestResponseHelper.ConstructAckResponseMessage(message));
                // The end time is stamped before the error check, so it is recorded for failed
                // scans too.
                _softwareDiagsHelper.ScanEndTime = DateTime.Now.ToUniversalTime().ToUnixTimeStamp();
                // A non-null ErrorDetails means the scan failed; progress is forwarded, the step
                // is marked Failed and shared state is cleared.
                if (message.MessageHeader.ErrorDetails is not null)
                {
                    MessageRouter.SendMessageToInternalClient(_requestResponseHelper.ConstructProgressMessage(message));
                    _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Failed.ToString());
                    _softwareDiagsHelper.ResetState();
                }
                else
                {
                    // The job ID is read from the message payload by the JobId key name and kept
                    // on the shared helper.
                    _softwareDiagsHelper.CurrentJobID = message.MessageHeader.Message.GetDictionaryKeyValue(ESreResponseKeys.JobId.ToString());
                    bool isFixAvailable = _requestResponseHelper.SaveScannedDataAndCheckForFixAvailability(message);
                    // Progress depends on whether a fix is available, so the save and fix check
                    // must run first.
                    int progress = ProgressEvaluationUtility.GetScanProgressPercentage(message, isFixAvailable);
                    logger.Info($"Received {message.MessageHeader.MessageID} -> {message.MessageHeader.Command} with progress percentage {progress}");
                    MessageResponse response = _requestResponseHelper.ConstructCompleteMessage(message);
                    // The computed percentage replaces whatever progress the constructed complete
                    // message carried.
                    response.Progress = progress;
                    MessageRouter.SendMessageToInternalClient(response);
                    // Runs before the notifications; it catches its own exceptions, so a store
                    // failure there does not stop the flow.
                    CheckAndRemoveAntiVirusPreferences();
                    int totalVirusCount = message.MessageHeader.Message.GetDictionaryKeyIntegerValue(ESreResponseKeys.TotalMaliciousFilesDetected.ToString());
                    int spywareCount = message.MessageHeader.Message.GetDictionaryKeyIntegerValue(ESreResponseKeys.SpywareCount.ToString());
                    PushSecurityScanNotification(totalVirusCount, spywareCount);
                    // Example: fix available, 0 viruses, 3 spyware goes to the else branch
                    // (Success); fix available with 2 viruses, or with 0 of both, goes to
                    // ScanCompletedWithFix.
                    if (isFixAvailable && (totalVirusCount > 0 || (totalVirusCount == 0 && spywareCount == 0)))
                    {
                        _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.ScanCompletedWithFix.ToString());
                    }
                    else
                    {
                        _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Success.ToString());
                        // Blocks the handler thread for two seconds between the Success signal and
                        // the final 100% message.
                        Thread.Sleep(TimeSpan.FromSeconds(2));
                        MessageResponse finalResponse = _requestResponseHelper.ConstructFinalMessageToUI();
                        finalResponse.Progress = 100;
                        MessageRouter.SendMessageToInternalClient(finalResponse);
                        // State is reset only on this branch; the ScanCompletedWithFix branch
                        // leaves job ID and scan state in place for the following step.
                        _softwareDiagsHelper.ResetState();
                    }
                    if (spywareCount > 0)
                    {
                        // The full message is kept on the helper only when spyware was found, so
                        // it remains available after this handler returns.
                        _requestResponseHelper.SecurityScanCompleteMessage = message;
                    }
                    // The completion flag is written only on the non-error path, after the flow
                    // has been signalled.
                    _softwareDiagsHelper.CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsScanCompleted, "true", false).ConfigureAwait(false).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the notification step, lands here even if the
                // complete message was already sent.
                logger.Error($"An error occurred while processing {message.MessageHeader.MessageID} -> {message.MessageHeader.Command} message from the source: {message.MetaData.Source} : {ex.Message}");
                // The error response is sent to the internal client with the scan-complete-ack
                // error and on-demand scan source.
                MessageRouter.SendMessageToInternalClient(_requestResponseHelper.ConstructErrorResponseMessage(message.MessageHeader.Command, SoftwareDiagsMessageInfo.ScanCompleteAckError, EScanSource.SecurityOnDemandScan));
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Failed.ToString());
                _softwareDiagsHelper.ResetState();
            }
        }

        /// <summary>
        /// Method to Check and Remove AntiVirus Preferences
        /// </summary>
        private void CheckAndRemoveAntiVirusPreferences()
        {
            // Drops safelisted PUP groups that the latest scan no longer reports.
            try
            {
                logger.Debug("Checking and removing pup from safelist if it is no longer present in the system");
                List<string> safeListed = _softwareDiagsHelper.CentralDataStore.GetAntiVirusSafeListedAvGroupsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // An empty or null safelist means there is nothing to prune.
                if (safeListed != null && safeListed.Count != 0)
                {
                    // Only the names of the detected PUP groups are compared against the safelist.
                    List<string> pupDetected = _softwareDiagsHelper.CentralDataStore.GetAntiVirusPupDetailsAsync(false).ConfigureAwait(false).GetAwaiter().GetResult()?.Select(x => x.Name).ToList();
                    // When nothing is detected, every safelisted entry is removed in the else
                    // branch.
                    if (pupDetected != null && pupDetected.Count != 0)
                    {
                        List<string> removeList = new List<string>();
                        // Example: safelist {A, B} and detected {B, C} give a remove list of {A};
                        // if all safelisted entries are still detected, an empty list is passed
                        // on.
                        safeListed.ForEach(x =>
                        {
                            // List.Contains uses the default string equality, so matching is
                            // ordinal and case-sensitive.
                            if (!pupDetected.Contains(x))
                            {
                                removeList.Add(x);
                            }
                        });
                        _softwareDiagsHelper.CentralDataStore.RemoveAntiVirusPreferencesAsync(removeList).ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                    else
                    {
                        _softwareDiagsHelper.CentralDataStore.RemoveAntiVirusPreferencesAsync(safeListed).ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed so the caller continues to notifications
                // and flow signalling.
                logger.Error("An exception occured While Checking and Removing AntiVirus Preferences " + ex.Message);
            }
        }

        /// <summary>
        /// Add notification for pup and virus detected.
        /// </summary>
        /// <param name="totalVirusDetected">Virus total count.</param>
        /// <param name="totalSpywareDetected">Spyware total count.</param>
        private void PushSecurityScanNotification(int totalVirusDetected, int totalSpywareDetected)
        {
            // The launch context is written into each notification's extended properties and
            // decides whether an old PUP notification is deleted first.
            ELaunchContext launchContext = _softwareDiagsHelper.IsSystemContext() ? ELaunchContext.System : ELaunchContext.User;
            // Without role entitlement neither PUP nor virus notifications are sent.
            if (!_softwareRemediationProcessor.IsNotificationEntitledBasedOnRole())
            {
                logger.Info("Antivirus notification is not entitled to the current user");
                return;
            }
            bool isNotificationChannelEnabled = _softwareDiagsHelper.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.IsNotificationChannelEnabled).GetAsyncResult().GetBoolValueFromString();
            var scanSchedulerDetails = _softwareDiagsHelper.CentralDataStore.GetScheduleScanDetailsAsync().GetAsyncResult().FirstOrDefault(x => x.ScanName.Equals(EScheduleScanName.Security.ToString()));
            // No Security schedule entry counts as auto-scan disabled.
            bool isAutoScanEnabled = scanSchedulerDetails is not null && scanSchedulerDetails.IsAutoScanEnabled;
            // The skip flag applies only to the virus notification; the PUP notification ignores
            // it. Example: notification channel and auto-scan both enabled skips the virus
            // notification but still pushes PUP.
            bool skipNotification = isNotificationChannelEnabled && isAutoScanEnabled;
            // Requires spyware in the scan counts and the PUP feature entitlement, then also needs
            // stored PUP groups.
            if (totalSpywareDetected > 0 && _softwareRemediationProcessor.IsAntivirusNotificationEntitled(EFeatureName.AntivirusPup))
            {
                List<PupGroup> pupResult = _softwareDiagsHelper.CentralDataStore.GetAntiVirusPupDetailsAsync(true).ConfigureAwait(false).GetAwaiter().GetResult();
                if ((pupResult is not null) && (pupResult.Count > 0))
                {
                    logger.Info("Trying to push security schedule scan PUP notification..");
                    Dictionary<string, string> extendedProps = new() { { "Context", launchContext.ToString() } };
                    if (launchContext.Equals(ELaunchContext.User))
                    {
                        // In user context the existing PupDetected notification is deleted before
                        // a new one is processed.
                        _softwareDiagsHelper.NotificationManager.DeleteNotificationAsync(ENotificationName.PupDetected).ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                    // The extended properties are sent as a JSON object holding a single Context
                    // entry.
                    _softwareDiagsHelper.NotificationManager.ProcessNotificationAsync(ENotificationName.PupDetected, JsonSerializer.Serialize(extendedProps)).ConfigureAwait(false).GetAwaiter().GetResult();
                    logger.Info("Pushed security schedule scan PUP notification");
                }
            }
            // The virus notification needs a positive count, quarantine entitlement and no skip
            // flag.
            if (totalVirusDetected > 0 && _softwareRemediationProcessor.IsAntivirusNotificationEntitled(EFeatureName.AntivirusQuarantine) && !skipNotification)
            {
                logger.Info("Trying to push security schedule scan virus notification..");
                Dictionary<string, string> extendedProps = new() { { "Context", launchContext.ToString() } };
                _softwareDiagsHelper.NotificationManager.ProcessNotificationAsync(ENotificationName.VirusDetected, JsonSerializer.Serialize(extendedProps)).ConfigureAwait(false).GetAwaiter().GetResult();
                logger.Info("Pushed security schedule scan virus notification");
            }
        }
    }
}
