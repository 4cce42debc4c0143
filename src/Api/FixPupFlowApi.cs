/*
 * Handles the Pup fix step of the flow. It builds an external command for the security flow and
 * fills in the fix parameters, the ignore list and a fix-type list holding only Pup. When a latest
 * antivirus scan result exists, it adds that result's job id, then sends the request to the
 * external client. Any exception along the way becomes an error response to the internal client
 * and an Errored signal to the flow manager.
 */
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;
using System.Collections.Generic;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Api
{
    /// <summary>
    /// This class handles the API call from Flow Manager for Fix Pup
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class FixPupFlowApi : BaseHandler
    {
        private readonly ILogger logger = LogManager.GetLogger(typeof(FixPupFlowApi));
        private readonly IFlowManager _flowManager;
        private readonly IRequestResponseHelper _requestResponseHelper;
        private readonly ISoftwareDiagsHelper _softwareDiagsHelper;

        /// <summary>
        /// Parametrized constructor
        /// </summary>
        /// <param name="flowManager"></param>
        /// <param name="requestResponseHelper"></param>
        /// <param name="softwareDiagsHelper">softwareDiagsHelper.</param>
        /// <param name="messageRouterManager"></param>
        public FixPupFlowApi(IFlowManager flowManager, IRequestResponseHelper requestResponseHelper,
            ISoftwareDiagsHelper softwareDiagsHelper, IMessageRouterManager messageRouterManager) : base(messageRouterManager)
        {
            _flowManager = flowManager;
            _requestResponseHelper = requestResponseHelper;
            _softwareDiagsHelper = softwareDiagsHelper;
        }

        public override void Invoke(BaseCommand message)
        {
            try
            {
                // The message id comes from the helper's mapping for the flow type "SecurityFlow",
                // while the command text is copied from the incoming message.
                BaseModel responseMessage = _requestResponseHelper.ConstructNewExternalCommand(MessageRouter, _softwareDiagsHelper.GetMessageIdBasedOnFlowType("SecurityFlow"), message.Command);
                // Stamps the request with the current external client session, read from the
                // router.
                responseMessage.MetaData.SessionSignature = MessageRouter.GetClientSession(EClientSource.External);
                responseMessage.MessageHeader.Message.Add(ESreResponseKeys.FixParam.ToString(), _softwareDiagsHelper.SoftwareScanRequest.FixParam);
                responseMessage.MessageHeader.Message.Add(ESreResponseKeys.Ignore.ToString(), _softwareDiagsHelper.SoftwareScanRequest.Ignore);
                // A new single-item list is built on every call, so this step requests only Pup
                // fixes.
                responseMessage.MessageHeader.Message.Add(ESreResponseKeys.ListOfFixTypes.ToString(), new List<string>() { EFixType.Pup.ToString() });

                // Blocks on the async lookup. GetAwaiter().GetResult() rethrows the original
                // exception rather than an AggregateException, so the catch below logs that
                // exception's own message.
                AntiVirus antivirus = _softwareDiagsHelper.CentralDataStore.GetAntiVirusLatestScanResultAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // With no scan result, the request goes out without a JobId and RecordId keeps
                // whatever value it held before.
                if (antivirus != null)
                {
                    responseMessage.MessageHeader.Message.Add(ESreResponseKeys.JobId.ToString(), antivirus.CurrentJobId);
                    _requestResponseHelper.RecordId = antivirus.Id;
                }

                logger.Info($"Request sent to the client: {responseMessage.MetaData.Target} for : {responseMessage.MessageHeader.MessageID} -> {responseMessage.MessageHeader.Command}");
                MessageRouter.SendMessageToExternalClient(responseMessage);
            }
            catch (Exception e)
            {
                logger.Error($"Error occurred in while processing the message: {message.MessageId} -> {message.Command}. {e.Message}");
                MessageResponse errorResponse = _requestResponseHelper.ConstructErrorResponseMessage(message.Command, SoftwareDiagsMessageInfo.FixCompleteAckError, EScanSource.InternalClient);
                MessageRouter.SendMessageToInternalClient(errorResponse);
                // Signals the flow manager with the text of FlowStateSignalStatus.Errored. No
                // external request is sent if the exception happened before
                // SendMessageToExternalClient.
                _flowManager.SignalStepStatusChaged(Diagnostics.FlowStateSignalStatus.Errored.ToString());
            }
        }
    }
}
