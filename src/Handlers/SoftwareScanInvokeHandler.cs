/*
 * Handles scan, fix and DIY messages from an external client during a software diagnostics run.
 * Each public method may acknowledge the message back, works out a progress value, and sends a
 * progress, complete or error message to the internal client. It then tells the flow manager to go
 * Active, Wait or Terminate, or to switch to a named fix flow. Run state is kept in the
 * diagnostics helper (command, job ID, end time, boost info) and in the request/response helper's
 * RecordId. Error details in a message, or any caught exception, end with a Terminate signal.
 */
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.Utilities;
using System;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.ReportEntity;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Handlers
{
    /// <summary>
    /// Windows-only handler. Its own fields are only the injected collaborators, so all run state
    /// it changes is kept in the diagnostics helper and in the request/response helper.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal sealed class SoftwareScanInvokeHandler : ISoftwareScanInvokeHandler
    {
        /// <summary>
        /// One static logger is shared by every instance. It records each incoming message with its
        /// ID, command, source and computed progress, and each caught exception's message.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger(typeof(SoftwareScanInvokeHandler));
        /// <summary>
        /// Receives every step signal as a string: either a FlowStateSignalStatus name (Active,
        /// Wait, Terminate) or an ESreFlowSteps flow name. IsFlowNameExists is checked before a
        /// named fix flow is signalled.
        /// </summary>
        private readonly IFlowManager _flowManager;
        /// <summary>
        /// SendMessageToExternalClient carries only acknowledgements. SendMessageToInternalClient
        /// carries every progress, complete, final and error message.
        /// </summary>
        private readonly IMessageRouterManager _messageRouterManager;
        /// <summary>
        /// Holds the run state read and written here: CurrentCommand, CurrentJobID, ScanEndTime and
        /// BoostPerformanceInfo. A non-null BoostPerformanceInfo switches every progress
        /// calculation to boost mode. Its ResetState is called on most terminate paths and when a
        /// run finishes.
        /// </summary>
        private readonly ISoftwareDiagsHelper _softwareDiagsHelper;
        /// <summary>
        /// Builds every outgoing ack, progress, complete, final and error message, saves scanned
        /// data, and carries RecordId. This handler sets RecordId to zero once a run's record is
        /// finished with.
        /// </summary>
        private readonly IRequestResponseHelper _requestResponseHelper;

        public SoftwareScanInvokeHandler(IFlowManager flowManager,
            IMessageRouterManager messageRouterManager,
            ISoftwareDiagsHelper softwareDiagsHelper,
            IRequestResponseHelper requestResponseHelper)
        {
            _flowManager = flowManager;
            _messageRouterManager = messageRouterManager;
            _softwareDiagsHelper = softwareDiagsHelper;
            _requestResponseHelper = requestResponseHelper;
        }

        /// <summary>
        /// This method is to process scan messages and pass to dispatch manager
        /// </summary>
        public void ProcessScanMessage(BaseModel? message)
        {
            // Plain scan messages are never acknowledged here, unlike status and complete
            // messages. They go straight to the shared scan progress path.
            try
            {
                ProcessInternal(message);
            }
            catch(Exception ex)
            {
                // false selects ScanAckError for the error message to the internal client. The
                // shared error path also terminates the flow, resets the helper and clears
                // BoostPerformanceInfo.
                ProcessInternalException(message, ex, false);
            }
        }

        /// <summary>
        /// This method is to process scan status message and pass to dispatch manager
        /// </summary>
        public void ProcessScanStatusMessage(BaseModel? message)
        {
            try
            {
                // The ack goes out before any processing, so the external client receives it even
                // if ProcessInternal throws later or the message carries error details.
                if (message!.MetaData.AckRequired)
                {
                    _messageRouterManager.SendMessageToExternalClient(_requestResponseHelper.ConstructAckResponseMessage(message));
                }
                ProcessInternal(message);

            }
            catch (Exception ex)
            {
                // true selects ScanStatusAckError. Everything else matches the plain scan failure
                // path, including clearing boost mode.
                ProcessInternalException(message, ex, true);
            }
        }

        /// <summary>
        /// This method is to process scan complete message and pass to dispatch manager
        /// </summary>
        public void ProcessScanCompleteMessage(BaseModel? message)
        {
            try
            {
                // The ack is sent first, before the Active signal and before any data is saved.
                if (message!.MetaData.AckRequired)
                {
                    _messageRouterManager.SendMessageToExternalClient(_requestResponseHelper.ConstructAckResponseMessage(message));
                }

                // Completed message received for flow manager to signal
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Active.ToString());
                // The command is stored before the end time and before the data save, so it is
                // already set if the save or a later step throws.
                _softwareDiagsHelper.CurrentCommand = message.MessageHeader.Command;

                // Setting the scan end time when the scan complete message arrives.
                _softwareDiagsHelper.ScanEndTime = DateTime.Now.ToUniversalTime().ToUnixTimeStamp();
                // Saves the scan results and reports whether a fix is available. That flag later
                // decides between waiting for fix messages and ending the run at once.
                bool isFixAvailable = _requestResponseHelper.SaveScannedDataAndCheckForFixAvailability(message);
                var completeProgress = 0;

                // Outside boost mode the normal scan percentage is used, with the same true flag
                // as ProcessInternal. In boost mode the boost calculation for the Scan phase is
                // used.
                if (_softwareDiagsHelper.BoostPerformanceInfo == null)
                {
                    completeProgress = ProgressEvaluationUtility.GetScanProgressPercentage(message, true);
                }
                else
                {
                    completeProgress = ProgressEvaluationUtility.GetBoostPerformanceProgress(message, ProgressMessageType.Scan);
                }

                // Logs the progress that will be placed on the complete message below.
                logger.Info($"Scan Complete Message : {message.MessageHeader.MessageID} -> {message.MessageHeader.Command} " +
                        $"received from : {message.MetaData.Source} with progress percentage: {completeProgress}");

                // The complete message first gets the computed progress. In boost mode its
                // response data is then rewritten, for example a boost progress of 40 gives
                // CurrValue 40, MaxValue 100 and ScanName set to the MessageID.
                var scanCompleteMessage = _requestResponseHelper.ConstructCompleteMessage(message);
                scanCompleteMessage.Progress = completeProgress;
                UpdateBoostPerformance(message, completeProgress, ref scanCompleteMessage);
                // The complete message is sent even when the scan reported errors. The terminate
                // decision comes only after it has gone out.
                _messageRouterManager.SendMessageToInternalClient(scanCompleteMessage);

                //if we have error in ScanComplete message terminate the flow
                if (message.MessageHeader.ErrorDetails != null)
                {
                    // On errors the run ends here: Terminate is signalled and the helper is reset
                    // directly, whatever the boost stage. No job ID is stored.
                    _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Terminate.ToString());
                    _softwareDiagsHelper.ResetState();
                }
                else
                {
                    // The job ID is read from the message dictionary under the JobID key and
                    // stored only when the scan finished without errors.
                    _softwareDiagsHelper.CurrentJobID = DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.JobID.ToString());

                    // Signal the flow manager to wait for the fix
                    if (isFixAvailable)
                    {
                        // With a fix available the flow waits for fix messages. No reset happens
                        // on this branch, so the job ID, command and boost info stay in place for
                        // the fix handlers.
                        _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Wait.ToString());
                    }
                    else
                    {
                        // Without a fix the run finishes now. RecordId is set to zero before the
                        // final UI message is built from the request/response helper.
                        _requestResponseHelper.RecordId = 0;
                        var finalMessage = _requestResponseHelper.ConstructFinalMessageToUI();

                        // The final progress is 100 outside boost mode. In boost mode it is the
                        // boost value for the Fix phase.
                        finalMessage.Progress = GetProgressWhenFixNotAvailable(message);

                        // A CLEANFILES message ID (any case) turns off the redirect flag on the
                        // final message's response data, which is cast to SreResponseData. Other
                        // message IDs keep whatever the builder set.
                        if (string.Equals(message.MessageHeader.MessageID,
                            "CLEANFILES", StringComparison.InvariantCultureIgnoreCase))
                        {
                            ((SreResponseData)finalMessage.ResponseData).IsRedirectRequired = false;
                        }

                        // The final message follows the complete message, so on this path the
                        // internal client receives two messages for one ScanComplete.
                        _messageRouterManager.SendMessageToInternalClient(finalMessage);
                        // The flow is moved before the reset because, in boost mode, this step can
                        // advance the stage and clear BoostPerformanceInfo. That in turn decides
                        // whether ResetState below clears the helper.
                        SetFlowStepAndContinueWithNextScan(message);

                        // This calls the private ResetState, not the helper's directly, so a boost
                        // run with stages still pending keeps its state for the next stage.
                        ResetState();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure here, including while building or sending the final message, sends
                // ScanCompleteAckError. The flow is then terminated and the helper reset, even in
                // the middle of a boost run.
                logger.Error($"An error occurred while processing {message!.MessageHeader.MessageID} -> {message.MessageHeader.Command} message from : {message.MetaData.Source} : {ex.Message}");
                //When an exception is thrown the scan should be restarted
                _messageRouterManager.SendMessageToInternalClient(
                        _requestResponseHelper.ConstructErrorResponseMessage(message!.MessageHeader.Command, SoftwareDiagsMessageInfo.ScanCompleteAckError, EScanSource.App, string.Empty));

                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Terminate.ToString());
                _softwareDiagsHelper.ResetState();
            }
        }

        /// <summary>
        /// Acts only in boost mode. It rewrites the response data of an already built message with
        /// CurrValue set to the progress, MaxValue fixed at 100 and ScanName taken from MessageID,
        /// then assigns the data back. Outside boost mode the message is left as built.
        /// </summary>
        private void UpdateBoostPerformance(BaseModel? message, int progressValue, ref MessageResponse scanCompleteMessage)
        {
            if (_softwareDiagsHelper.BoostPerformanceInfo != null)
            {
                logger.Info($"boost performance came for {message.MessageHeader.MessageID} & command as {message.MessageHeader.Command} with progress as {progressValue}");
                // The cast requires the builder to have produced SreResponseData. Any other type
                // throws, and that exception reaches the caller's catch block.
                var sreResponseData = (SreResponseData)scanCompleteMessage.ResponseData;
                sreResponseData.CurrValue = progressValue;
                sreResponseData.MaxValue = 100;
                sreResponseData.ScanName = message.MessageHeader.MessageID;
                scanCompleteMessage.ResponseData = sreResponseData;
            }
        }

        /// <summary>
        /// Used only when a scan completes with no fix available: 100 outside boost mode, and the
        /// boost progress for the Fix phase in boost mode.
        /// </summary>
        private int GetProgressWhenFixNotAvailable(BaseModel message)
        {
            int progressValue;
            if (_softwareDiagsHelper.BoostPerformanceInfo != null)
            {
                progressValue = ProgressEvaluationUtility.GetBoostPerformanceProgress(message, ProgressMessageType.Fix);
            }
            else
            {
                progressValue = 100;
            }
            return progressValue;
        }

        /// <summary>
        /// Picks the next flow step after a scan that needs no fix. Boost mode hands off to the
        /// per-scan fix flows. Otherwise FixFlow is signalled if that flow name is registered, and
        /// Wait if not.
        /// </summary>
        private void SetFlowStepAndContinueWithNextScan(BaseModel message)
        {
            if (_softwareDiagsHelper.BoostPerformanceInfo != null)
            {
                SetFlowRunnerStepForBoostPerformance(message);
            }
            else if (_flowManager.IsFlowNameExists(ESreFlowSteps.FixFlow.ToString()))
            {
                _flowManager.SignalStepStatusChaged(ESreFlowSteps.FixFlow.ToString());
            }
            else
            {
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Wait.ToString());
            }
        }

        /// <summary>
        /// This method is to process fix message and pass to dispatch manager
        /// </summary>
        public void ProcessFixMessage(BaseModel? message)
        {
            // No ack is sent for plain fix messages. Progress comes from the fix percentage, or
            // from the boost Fix-phase value when boost mode is on.
            try
            {
                var fixProgress = 0;

                if (_softwareDiagsHelper.BoostPerformanceInfo == null)
                {
                    fixProgress = ProgressEvaluationUtility.GetFixProgressPercentage(message);
                }
                else
                {
                    fixProgress = ProgressEvaluationUtility.GetBoostPerformanceProgress(message, ProgressMessageType.Fix);
                }

                logger.Info($"Fix Message : {message.MessageHeader.MessageID} -> {message.MessageHeader.Command} " +
                    $"received from client : {message.MetaData.Source} with progress percentage: {fixProgress}");

                // The command and job ID are stored before the progress message is built, so they
                // are already updated if building or sending throws.
                _softwareDiagsHelper.CurrentCommand = message.MessageHeader.Command;
                _softwareDiagsHelper.CurrentJobID = DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.JobID.ToString());

                var fixMessage = _requestResponseHelper.ConstructProgressMessage(message);
                fixMessage.Progress = fixProgress;

                // Fills in the boost fields when boost mode is on, using the same progress value
                // that was just placed on the message.
                UpdateBoostPerformance(message, fixProgress, ref fixMessage);

                // The progress message is sent before the error check, so the UI sees the update
                // even for a failing fix.
                _messageRouterManager.SendMessageToInternalClient(fixMessage);

                // If we have error in Fix message terminate the flow
                if (message.MessageHeader.ErrorDetails != null)
                {
                    // An error in a fix message terminates the flow and resets the helper
                    // directly, without checking the boost stage.
                    _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Terminate.ToString());
                    _softwareDiagsHelper.ResetState();
                }
                else
                {
                    // On success the flow stays Active. A single fix message never makes the flow
                    // wait; only fix complete does.
                    _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Active.ToString());
                }
            }
            catch (Exception ex)
            {
                // The failure sends FixAckError, then terminates and resets. BoostPerformanceInfo
                // is not cleared explicitly here, unlike the scan error path.
                logger.Error($"An error occurred while processing {message!.MessageHeader.MessageID} -> {message.MessageHeader.Command} message from the source: {message.MetaData.Source} : {ex.Message}");
                _messageRouterManager.SendMessageToInternalClient(
                        _requestResponseHelper.ConstructErrorResponseMessage(message!.MessageHeader.Command, SoftwareDiagsMessageInfo.FixAckError, EScanSource.App, string.Empty));
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Terminate.ToString());
                _softwareDiagsHelper.ResetState();
            }
        }

        /// <summary>
        /// This method is to process fix status message and pass to dispatch manager
        /// </summary>
        public void ProcessFixStatusMessage(BaseModel? message)
        {
            try
            {
                // Works out the progress, acks if the message asks for it, and signals Active.
                // Active is sent before the error check, so a message with errors is first marked
                // Active and then Terminate.
                int progress = HandleFixProgressMessage(message);

                var fixMessage = _requestResponseHelper.ConstructProgressMessage(message);
                fixMessage.Progress = progress;

                UpdateBoostPerformance(message, progress, ref fixMessage);

                _messageRouterManager.SendMessageToInternalClient(fixMessage);
                // The job ID and command are stored only after the progress message has been sent,
                // unlike in ProcessFixMessage. If sending throws, they keep their earlier values.
                _softwareDiagsHelper.CurrentJobID = DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.JobID.ToString());
                _softwareDiagsHelper.CurrentCommand = message.MessageHeader.Command;

                //if we have error in Fix message terminate the flow
                if (message.MessageHeader.ErrorDetails != null)
                {
                    // Only errors change the flow here. A successful fix status leaves it in the
                    // Active state set above.
                    _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Terminate.ToString());
                    _softwareDiagsHelper.ResetState();
                }
            }
            catch (Exception ex)
            {
                // The failure sends FixStatusAckError, terminates the flow and resets the helper.
                logger.Error($"An error occurred while processing {message!.MessageHeader.MessageID} -> {message.MessageHeader.Command} message from : {message.MetaData.Source} : {ex.Message}");
                _messageRouterManager.SendMessageToInternalClient(
                        _requestResponseHelper.ConstructErrorResponseMessage(message!.MessageHeader.Command, SoftwareDiagsMessageInfo.FixStatusAckError, EScanSource.App, string.Empty));
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Terminate.ToString());
                _softwareDiagsHelper.ResetState();
            }
        }

        /// <summary>
        /// This method is to process fix complete message and pass to dispatch manager
        /// </summary>
        public void ProcessFixCompleteMessage(BaseModel? message)
        {
            try
            {
                // Same start as fix status: progress, an optional ack and the Active signal.
                int progress = HandleFixProgressMessage(message!);

                // The end time is recorded when the fix completes, overwriting the one set at scan
                // completion.
                _softwareDiagsHelper.ScanEndTime = DateTime.Now.ToUniversalTime().ToUnixTimeStamp();
                // The fix results are saved through the same call used for scans. Its
                // fix-availability result is ignored here.
                _requestResponseHelper.SaveScannedDataAndCheckForFixAvailability(message!);

                var completeMessage = _requestResponseHelper.ConstructCompleteMessage(message!);
                completeMessage.Progress = progress;

                // Boost fields go onto the complete message in boost mode, just as for scan
                // completion.
                UpdateBoostPerformance(message, progress, ref completeMessage);

                _messageRouterManager.SendMessageToInternalClient(completeMessage);
                _softwareDiagsHelper.CurrentCommand = message!.MessageHeader.Command;
                // RecordId is set to zero after the complete message has gone out, whether or not
                // the message carries errors.
                _requestResponseHelper.RecordId = 0;

                //if we have error in Fix message terminate the flow
                if (message!.MessageHeader.ErrorDetails != null)
                {
                    // On errors Terminate is signalled without a direct reset. The finally block's
                    // ResetState does the clearing.
                    _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Terminate.ToString());
                }
                else
                {
                    // Boost mode moves to its next stage before the flow waits. Outside boost mode
                    // the null-conditional call does nothing.
                    _softwareDiagsHelper.BoostPerformanceInfo?.AdvanceNextStage();
                    _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Wait.ToString());
                }
            }
            catch (Exception ex)
            {
                logger.Error($"An error occurred while processing {message!.MessageHeader.MessageID} -> {message.MessageHeader.Command} message from : {message.MetaData.Source} : {ex.Message}");
                _messageRouterManager.SendMessageToInternalClient(
                    _requestResponseHelper.ConstructErrorResponseMessage(message!.MessageHeader.Command, SoftwareDiagsMessageInfo.FixCompleteAckError, EScanSource.App, string.Empty));

                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Terminate.ToString());
            }
            finally
            {
                // The finally block runs the private ResetState on every path, including
                // exceptions. The helper is cleared unless a boost run still has stages left,
                // which is why the stage advance above must come first.
                ResetState();
            }
        }


        /// <summary>
        /// Clears the helper only when boost mode is off or the boost run has reached Completed.
        /// For example, after one boost stage, with another still pending, all state is kept so the
        /// next stage can continue.
        /// </summary>
        private void ResetState()
        {
            if (_softwareDiagsHelper.BoostPerformanceInfo == null)
            {
                _softwareDiagsHelper.ResetState();
            }
            else if (_softwareDiagsHelper.BoostPerformanceInfo?.CurrentStage == BoostPerformanceStages.Completed)
            {
                _softwareDiagsHelper.ResetState();
            }
        }

        /// <summary>
        /// This method is to process DIY commands status and pass to dispatch manager
        /// </summary>
        public void ProcessDIYStatusMessage(BaseModel? message)
        {
            try
            {
                // The DIY path logs first, then acks, signals Active and stores the command. No
                // progress is computed, so the progress message is sent as the builder made it.
                logger.Info($"DYI Message : {message.MessageHeader.MessageID} -> {message.MessageHeader.Command} received from : {message.MetaData.Source}");
                if (message!.MetaData.AckRequired)
                {
                    _messageRouterManager.SendMessageToExternalClient(_requestResponseHelper.ConstructAckResponseMessage(message));
                }
                // Completed message received for flow manager to signal
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Active.ToString());
                _softwareDiagsHelper.CurrentCommand = message.MessageHeader.Command; // Adding current command to complete the flow
                // Sends the progress message, then terminates on errors or stores the job ID.
                ProcessDIYMessage(message);

            }
            catch (Exception ex)
            {
                // The failure sends ScanStatusAckError, terminates the flow and resets the helper
                // so a new scan can start.
                logger.Error($"An error occurred while processing {message.MessageHeader.MessageID} -> {message.MessageHeader.Command} message from : {message.MetaData.Source} : {ex.Message}");
                _messageRouterManager.SendMessageToInternalClient(
                    _requestResponseHelper.ConstructErrorResponseMessage(message.MessageHeader.Command, SoftwareDiagsMessageInfo.ScanStatusAckError, EScanSource.App, string.Empty));
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Terminate.ToString());
                //If an exception is thrown then reset state so that a new scan can happen
                _softwareDiagsHelper.ResetState();
            }
        }
        
        /// <summary>
        /// This method is to process DIY scan complete message and pass to dispatch manager
        /// </summary>
        public void ProcessDIYScanCompleteMessage(BaseModel? message)
        {
            try
            {
                logger.Info($"Message Id: {message.MessageHeader.MessageID} -> {message.MessageHeader.Command} received from: {message.MetaData.Source}");
                if (message!.MetaData.AckRequired)
                {
                    _messageRouterManager.SendMessageToExternalClient(_requestResponseHelper.ConstructAckResponseMessage(message));
                }
                // Completed message received for flow manager to signal
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Active.ToString());
                _softwareDiagsHelper.CurrentCommand = message.MessageHeader.Command; // Adding current command to complete the flow
                // The end time and saved results are recorded before the progress message. The
                // fix-availability result is not used on the DIY path.
                _softwareDiagsHelper.ScanEndTime = DateTime.Now.ToUniversalTime().ToUnixTimeStamp();

                _requestResponseHelper.SaveScannedDataAndCheckForFixAvailability(message);
                // Shares the DIY status handling: the progress message, then terminate or store
                // the job ID.
                ProcessDIYMessage(message);
            }
            catch (Exception ex)
            {
                // The failure sends ScanCompleteAckError, terminates the flow and resets the
                // helper.
                logger.Error($"An error occurred while processing {message.MessageHeader.MessageID} -> {message.MessageHeader.Command} message from : {message.MetaData.Source} : {ex.Message}");
                _messageRouterManager.SendMessageToInternalClient(
                        _requestResponseHelper.ConstructErrorResponseMessage(message.MessageHeader.Command, SoftwareDiagsMessageInfo.ScanCompleteAckError, EScanSource.App, string.Empty));
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Terminate.ToString());
                //If an exception is thrown then reset state so that a new scan can happen
                _softwareDiagsHelper.ResetState();
            }
        }
        
        /// <summary>
        /// This method is to process DIY fix complete message and pass to dispatch manager
        /// </summary>
        public void ProcessDIYFixCompleteMessage(BaseModel? message)
        {
            try
            {
                logger.Info($"Message Id: {message.MessageHeader.MessageID} and Command : {message.MessageHeader.Command} received from : {message.MetaData.Source}");
                // Unlike the other handlers, the command and end time are stored before the ack is
                // sent.
                _softwareDiagsHelper.CurrentCommand = message!.MessageHeader.Command;
                _softwareDiagsHelper.ScanEndTime = DateTime.Now.ToUniversalTime().ToUnixTimeStamp();

                if (message!.MetaData.AckRequired)
                {
                    _messageRouterManager.SendMessageToExternalClient(_requestResponseHelper.ConstructAckResponseMessage(message));
                }
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Active.ToString());

                // The results are saved before the progress message is sent, and before the error
                // check.
                _requestResponseHelper.SaveScannedDataAndCheckForFixAvailability(message);
                // The progress message is sent whether or not the message carries errors.
                _messageRouterManager.SendMessageToInternalClient(_requestResponseHelper.ConstructProgressMessage(message));

                //if we have error in Fix message terminate the flow
                if (message.MessageHeader.ErrorDetails != null)
                {
                    _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Terminate.ToString());
                }
                else
                {
                    // On success the flow waits, then a troubleshoot complete message follows the
                    // progress message, so the internal client receives two messages.
                    _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Wait.ToString());

                    // Send the troubleshoot complete message
                    _messageRouterManager.SendMessageToInternalClient(_requestResponseHelper.ConstructDIYTroubleshootCompleteMessage(message!));
                }
            }
            catch (Exception ex)
            {
                // The failure sends FixCompleteAckError and terminates the flow. The reset happens
                // in the finally block.
                logger.Error($"An error occurred while processing {message.MessageHeader.MessageID} -> {message.MessageHeader.Command} message from : {message.MetaData.Source} : {ex.Message}");
                _messageRouterManager.SendMessageToInternalClient(
                    _requestResponseHelper.ConstructErrorResponseMessage(message.MessageHeader.Command, SoftwareDiagsMessageInfo.FixCompleteAckError, EScanSource.App, string.Empty));
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Terminate.ToString());
            }
            finally
            {
                // The helper is always cleared here, on success, error and exception alike, with
                // no boost-stage check.
                _softwareDiagsHelper.ResetState();
            }
        }

        /// <summary>
        /// This method is to process DIY Troubleshoot complete message and pass to dispatch manager
        /// </summary>
        public void ProcessDIYTroubleshootCompleteMessage(BaseModel? message)
        {
            try
            {
                // No progress or data save happens here; only the ack, the command, the end time
                // and one outgoing message.
                logger.Info($"Message Id: {message.MessageHeader.MessageID} -> {message.MessageHeader.Command} received from: {message.MetaData.Source}");
                if (message!.MetaData.AckRequired)
                {
                    _messageRouterManager.SendMessageToExternalClient(_requestResponseHelper.ConstructAckResponseMessage(message));
                }

                _softwareDiagsHelper.CurrentCommand = message.MessageHeader.Command; // Adding current command to complete the flow
                _softwareDiagsHelper.ScanEndTime = DateTime.Now.ToUniversalTime().ToUnixTimeStamp(); // Setting EndTime

                //if we have error in diy message terminate the flow
                if (message!.MessageHeader.ErrorDetails != null)
                {
                    // On errors only the progress message is sent and the flow terminates. The
                    // troubleshoot complete message is sent only on success.
                    _messageRouterManager.SendMessageToInternalClient(_requestResponseHelper.ConstructProgressMessage(message));
                    _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Terminate.ToString());
                }
                else
                {
                    // Wait is signalled before the troubleshoot complete message is sent.
                    _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Wait.ToString());
                    _messageRouterManager.SendMessageToInternalClient(_requestResponseHelper.ConstructDIYTroubleshootCompleteMessage(message!));
                }
            }
            catch (Exception ex)
            {
                // The failure sends TroubleshootCompleteAckError and terminates the flow. The
                // finally block resets the helper.
                logger.Error($"An error occurred while processing {message.MessageHeader.MessageID} -> {message.MessageHeader.Command} message from : {message.MetaData.Source} : {ex.Message}");
                _messageRouterManager.SendMessageToInternalClient(
                        _requestResponseHelper.ConstructErrorResponseMessage(message.MessageHeader.Command, SoftwareDiagsMessageInfo.TroubleshootCompleteAckError, EScanSource.App, string.Empty));
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Terminate.ToString());
            }
            finally
            {
                // The helper is always cleared after a troubleshoot complete, whatever the
                // outcome.
                _softwareDiagsHelper.ResetState();
            }
        }

        /// <summary>
        /// This method is to DIY Optimize Network Troubleshoot Complete Message and pass to dispatch manager
        /// </summary>
        public void ProcessDIYOptimizeNetworkTroubleshootCompleteMessage(BaseModel? message)
        {
            try
            {
                logger.Info($"DYI Optimization Message : {message.MessageHeader.MessageID} -> {message.MessageHeader.Command} received from: {message.MetaData.Source}");
                if (message!.MetaData.AckRequired)
                {
                    _messageRouterManager.SendMessageToExternalClient(_requestResponseHelper.ConstructAckResponseMessage(message));
                }

                _softwareDiagsHelper.CurrentCommand = message.MessageHeader.Command; // Adding current command to complete the flow
                _softwareDiagsHelper.ScanEndTime = DateTime.Now.ToUniversalTime().ToUnixTimeStamp(); // Setting EndTime

                // The network troubleshoot complete message is sent before the error check, so it
                // goes out even when the message reports errors.
                _messageRouterManager.SendMessageToInternalClient(_requestResponseHelper.ConstructDIYNetworkTroubleshootCompleteMessage(message!));

                //if we have error in diy message terminate the flow
                if (message!.MessageHeader.ErrorDetails != null)
                {
                    // Errors terminate the flow and reset the helper. Neither a report nor an
                    // app-state removal happens on this branch.
                    _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Terminate.ToString());
                    _softwareDiagsHelper.ResetState();
                }
                else
                {
                    // The job ID is stored and Wait signalled before the DIY scan status is
                    // evaluated.
                    _softwareDiagsHelper.CurrentJobID = DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.JobID.ToString());
                    _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Wait.ToString());

                    // The DIY scan status decides between dropping the saved app state and
                    // generating a report.
                    var scanStatus = _softwareDiagsHelper.GetDIYScanStatus(message);

                    // For Error the app state for a DIY scan from the request's scan source is
                    // removed, blocking on the async call via GetAwaiter().GetResult(). The helper
                    // is not reset and RecordId is not set to zero on this branch.
                    if (scanStatus == EScanFinalResult.Error)
                    {
                        // No report is generated in this scenario; the current app state is removed from the data store.
                        _softwareDiagsHelper.CentralDataStore.RemoveCurrentAppStateAsync(EOperationType.DIYScan, _softwareDiagsHelper.SoftwareScanRequest.RequestDetails.ScanSource).GetAwaiter().GetResult();
                    }
                    else
                    {
                        // Generate the scan report
                        SoftwareDiagsReportUtility.GenerateSoftwareScanReport(_softwareDiagsHelper, message, _requestResponseHelper.RecordId);
                        // The report is generated using the current RecordId, so setting it to
                        // zero must wait until the report call returns. The helper is then reset.
                        _requestResponseHelper.RecordId = 0;
                        _softwareDiagsHelper.ResetState();
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure sends TroubleshootCompleteAckError, terminates the flow and resets
                // the helper.
                logger.Error($"An error occurred while processing {message.MessageHeader.MessageID} -> {message.MessageHeader.Command} message from : {message.MetaData.Source} : {ex.Message}");
                _messageRouterManager.SendMessageToInternalClient(
                        _requestResponseHelper.ConstructErrorResponseMessage(message.MessageHeader.Command, SoftwareDiagsMessageInfo.TroubleshootCompleteAckError, EScanSource.App, string.Empty));
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Terminate.ToString());
                _softwareDiagsHelper.ResetState();
            }
        }

        /// <summary>
        /// Shared by the scan and scan status handlers. It computes progress, signals Active,
        /// stores the command and sends the progress message with boost fields filled in. It then
        /// terminates and resets on errors, or stores the job ID.
        /// </summary>
        private void ProcessInternal(BaseModel? message)
        {
            var scanProgress = 0;

            if (_softwareDiagsHelper.BoostPerformanceInfo == null)
            {
                // Calculating Progress Percentage when scan status
                scanProgress = ProgressEvaluationUtility.GetScanProgressPercentage(message, true);
            }
            else
            {
                scanProgress = ProgressEvaluationUtility.GetBoostPerformanceProgress(message, ProgressMessageType.Scan);
            }

            logger.Info($"Scan Status Message : {message.MessageHeader.MessageID} -> {message.MessageHeader.Command} " +
                    $"received from client : {message.MetaData.Source} with progress percentage: {scanProgress}");

            // Active is signalled before the error check, so a scan status carrying errors is
            // marked Active and then Terminate.
            _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Active.ToString());
            _softwareDiagsHelper.CurrentCommand = message.MessageHeader.Command;

            // The progress message is built after the command is stored, and gets the progress
            // computed above.
            var scanStatusMessage = _requestResponseHelper.ConstructProgressMessage(message);
            scanStatusMessage.Progress = scanProgress;

            UpdateBoostPerformance(message, scanProgress, ref scanStatusMessage);

            _messageRouterManager.SendMessageToInternalClient(scanStatusMessage);

            //if we have error in ScanStatus message terminate the flow
            if (message.MessageHeader.ErrorDetails != null)
            {
                // Errors reset the helper directly. The caller's catch block runs only if an
                // exception is thrown, not for reported errors.
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Terminate.ToString());
                _softwareDiagsHelper.ResetState();
            }
            else
            {
                _softwareDiagsHelper.CurrentJobID = DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.JobID.ToString());
            }
        }

        /// <summary>
        /// Error path for both scan handlers. It logs, sends ScanStatusAckError or ScanAckError to
        /// the internal client, terminates and resets. BoostPerformanceInfo is then set to null
        /// explicitly, so the next message is handled outside boost mode.
        /// </summary>
        private void ProcessInternalException(BaseModel? message, Exception ex, bool isScanStatus)
        {
            logger.Error($"An error occurred while processing {message!.MessageHeader.MessageID} -> {message.MessageHeader.Command} message from the source: {message.MetaData.Source} : {ex.Message}");
            //When an exception is thrown push ackerror message to UI so that UI resets the scan
            _messageRouterManager.SendMessageToInternalClient(
                    _requestResponseHelper.ConstructErrorResponseMessage(message!.MessageHeader.Command, isScanStatus ? SoftwareDiagsMessageInfo.ScanStatusAckError : SoftwareDiagsMessageInfo.ScanAckError, EScanSource.App, string.Empty));
            _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Terminate.ToString());
            //When an exception is thrown the scan should be restarted
            _softwareDiagsHelper.ResetState();
            _softwareDiagsHelper.BoostPerformanceInfo = null;
        }

        /// <summary>
        /// Acts only when the command is ScanComplete (case-insensitive). It maps message ID
        /// CLEANFILES or TUNEPERFORMANCE to its fix flow when that flow is registered, and signals
        /// Wait otherwise. Any other message ID sends no signal, yet the stage still advances
        /// below.
        /// </summary>
        private void SetFlowRunnerStepForBoostPerformance(BaseModel message)
        {
            if (message.MessageHeader.Command.Equals("ScanComplete", StringComparison.InvariantCultureIgnoreCase))
            {
                switch (message.MessageHeader.MessageID.ToUpper())
                {
                    case "CLEANFILES":
                        if (_flowManager.IsFlowNameExists(ESreFlowSteps.CleanFilesFixFlow.ToString()))
                        {
                            _flowManager.SignalStepStatusChaged(ESreFlowSteps.CleanFilesFixFlow.ToString());
                        }
                        else
                        {
                            _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Wait.ToString());
                        }
                        break;
                    case "TUNEPERFORMANCE":
                        if (_flowManager.IsFlowNameExists(ESreFlowSteps.TunePerformanceFixFlow.ToString()))
                        {
                            _flowManager.SignalStepStatusChaged(ESreFlowSteps.TunePerformanceFixFlow.ToString());
                        }
                        else
                        {
                            _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Wait.ToString());
                        }
                        break;
                }

                // The stage advances after the signal. For example, if this moves the last pending
                // stage to Completed, BoostPerformanceInfo becomes null, and the caller's
                // ResetState then clears the helper.
                _softwareDiagsHelper.BoostPerformanceInfo?.AdvanceNextStage();

                if (_softwareDiagsHelper.BoostPerformanceInfo?.CurrentStage == BoostPerformanceStages.Completed)
                {
                    _softwareDiagsHelper.BoostPerformanceInfo = null;
                }
            }
        }

        /// <summary>
        /// Common start of fix status and fix complete. It picks the fix percentage or boost
        /// Fix-phase progress, logs it, acks when required and signals Active, then returns the
        /// progress for the caller's message.
        /// </summary>
        private int HandleFixProgressMessage(BaseModel message)
        {
            int progress;

            if (_softwareDiagsHelper.BoostPerformanceInfo == null)
            {
                progress = ProgressEvaluationUtility.GetFixProgressPercentage(message);
            }
            else
            {
                progress = ProgressEvaluationUtility.GetBoostPerformanceProgress(message, ProgressMessageType.Fix);
            }

            logger.Info($"Message : {message.MessageHeader.MessageID} -> {message.MessageHeader.Command} " +
                $"received from client : {message.MetaData.Source} with progress percentage: {progress}");

            if (message.MetaData.AckRequired)
            {
                _messageRouterManager.SendMessageToExternalClient(_requestResponseHelper.ConstructAckResponseMessage(message));
            }

            // Fix message received for flow manager to signal
            _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Active.ToString());

            return progress;
        }

        /// <summary>
        /// Shared DIY tail: sends the progress message as built, then terminates and resets on
        /// errors, or stores the job ID from the message dictionary.
        /// </summary>
        private void ProcessDIYMessage(BaseModel message)
        {
            _messageRouterManager.SendMessageToInternalClient(_requestResponseHelper.ConstructProgressMessage(message));

            //if we have error in diy message terminate the flow
            if (message.MessageHeader.ErrorDetails != null)
            {
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Terminate.ToString());
                _softwareDiagsHelper.ResetState();
            }
            else
            {
                _softwareDiagsHelper.CurrentJobID = DictionaryUtility.GetDictionaryKeyValue(message.MessageHeader.Message, ESreResponseKeys.JobID.ToString());
            }
        }
    }
}
