/*
 * Handles the acknowledgement that a running scan was cancelled. It relays a CancelScan progress
 * message, flagged as cancelled, to the internal client, then moves the flow on: Completed when
 * the acknowledgement has no error and the helper marks the scan cancelled, Failed when it carries
 * error details. Any exception sends an error response and signals Failed. Whatever the outcome,
 * the helper's state is reset and CancelScanEvent is set to release anything waiting for the
 * cancel.
 */
using System;
using System.Linq;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;
using Torritix.DordeTor.Client.Diagnostics;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Handlers
{
    using System.Runtime.Versioning;

    [SupportedOSPlatform("windows")]
    internal class SoftwareScanStopSREHandler : BaseHandler
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(SoftwareScanStopSREHandler));
        private readonly IFlowManager _flowManager;
        private readonly IRequestResponseHelper _requestResponseHelper;
        private readonly ISoftwareDiagsHelper _softwareDiagsHelper;
        private readonly ISoftwareCancelHelper _softwareCancelHelper;
        public SoftwareScanStopSREHandler(IFlowManager flowManager, IRequestResponseHelper requestResponseHelper, IMessageRouterManager messageRouterManager,
            ISoftwareDiagsHelper softwareDiagsHelper, ISoftwareCancelHelper softwareCancelHelper) : base(messageRouterManager)
        {
            _flowManager = flowManager;
            _requestResponseHelper = requestResponseHelper;
            _softwareDiagsHelper = softwareDiagsHelper;
            _softwareCancelHelper = softwareCancelHelper;
        }
        public override void Invoke(BaseModel message)
        {
            try
            {
                logger.Info($"Cancel ack message received for {message.MessageHeader.MessageID} -> {message.MessageHeader.Command}  " +
                    $"from the client : {message.MetaData.Source}");
                // The command is rewritten before the progress message is built, so the progress
                // message, and the error response if a later step throws, carry CancelScan rather
                // than the incoming command.
                message.MessageHeader.Command = PluginHelper.ESoftwareDiagsCommand.CancelScan.ToString();
                // The response data is cast with as; if it is not SreResponseData the cast yields
                // null, the next line throws, and the catch block runs.
                var progressMessage = _requestResponseHelper.ConstructProgressMessage(message);
                (progressMessage.ResponseData as SreResponseData).IsScanCancelled = true;
                MessageRouter.SendMessageToInternalClient(progressMessage);

                // With no error details but IsScanCancelled false, neither branch runs and no step
                // status is signalled.
                if (message.MessageHeader.ErrorDetails == null && _softwareDiagsHelper.IsScanCancelled)
                {
                    // The cancelled operation is saved before Completed is signalled.
                    _softwareCancelHelper.SaveCancelledOperation();
                    _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Completed.ToString());
                }
                else if (message.MessageHeader.ErrorDetails != null)
                {
                    _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Failed.ToString());
                }
            }
            catch (Exception ex)
            {
                logger.Error($"An error occurred while processing the {message.MessageHeader.MessageID} " +
                    $"-> {message.MessageHeader.Command} from the source: {message.MetaData.Source} : {ex.Message}");
                // The error response uses the SreCancelAckError info, no scan source and an empty
                // final argument.
                MessageRouter.SendMessageToInternalClient
                    (
                        _requestResponseHelper.ConstructErrorResponseMessage(message.MessageHeader.Command,
                        SoftwareDiagsMessageInfo.SreCancelAckError,
                        EScanSource.None, "")
                    );
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Failed.ToString());
            }
            finally
            {
                // Runs on every path, success or exception, and resets the state before the event
                // is set.
                _softwareDiagsHelper.ResetState();
                //If there are any scan operations waiting to cancel, signal it.
                _requestResponseHelper.CancelScanEvent.Set();
            }
        }
    }
}
