using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;
using System.Threading;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface
{
    /// <summary>
    /// Builds the messages the handlers send. It also holds state, such as RecordId and
    /// CancelScanEvent, that carries across calls on the same instance.
    /// </summary>
    public interface IRequestResponseHelper
    {
        /// <summary>
        /// Set by FixPupFlowApi to the Id of the latest antivirus scan result. It is left unchanged
        /// when there is no result.
        /// </summary>
        public long RecordId { get; set; }

        /// <summary>
        /// An AutoResetEvent releases one waiter per Set and then resets itself.
        /// </summary>
        public AutoResetEvent CancelScanEvent { get; }

        public BaseModel SecurityScanCompleteMessage { get; set; }

        public BaseModel ConstructAckResponseMessage(BaseModel request);

        /// <summary>
        /// FixPupFlowApi calls this with a flow-type message id and the incoming command, then sets
        /// the session signature and payload on the result itself.
        /// </summary>
        public BaseModel ConstructNewExternalCommand(IMessageRouterManager messageRouter, string messageId, string command);

        /// <summary>
        /// Creates the scan complete response message.
        /// </summary>
        /// <returns></returns>
        public MessageResponse ConstructFinalMessageToUI();

        /// <summary>
        /// consturct Error Response
        /// </summary>
        /// <param name="errorInfo"></param>
        /// <param name="scanSource">scanSource.</param>
        /// <param name="requestId">requestId.</param>
        /// <param name="command"></param>
        /// <returns></returns>
        public MessageResponse ConstructErrorResponseMessage(string command, MessageInfo errorInfo, EScanSource scanSource = EScanSource.InternalClient, string requestId = "");

        /// <summary>
        /// Construct Progress Message
        /// </summary>
        /// <returns></returns>
        public MessageResponse ConstructProgressMessage(BaseModel request);

        /// <summary>
        /// Construct the message after the Software diagnostics complete, including the detected problems information.
        /// </summary>
        /// <param name="message">the incoming message from the SRE</param>
        /// <returns></returns>
        public MessageResponse ConstructCompleteMessage(BaseModel message);

        /// <summary>
        /// Construct the message after the DIY-Network troubleshoot complete, including the API detected problem information.
        /// </summary>
        /// <param name="message">the incoming message from the SRE</param>
        /// <returns></returns>
        public MessageResponse ConstructDIYNetworkTroubleshootCompleteMessage(BaseModel message);

        /// <summary>
        /// Construct the message after the DIY-Troubleshoot complete, including the API detected problem information.
        /// </summary>
        /// <param name="message">the incoming message from the SRE</param>
        /// <returns></returns>
        public MessageResponse ConstructDIYTroubleshootCompleteMessage(BaseModel message);

        /// <summary>
        /// Saving scanned data into the database and checking for fix availability
        /// </summary>
        /// <param name="message">message received from SRE</param>
        public bool SaveScannedDataAndCheckForFixAvailability(BaseModel message);

        /// <summary>
        /// Method to stop schedule scan if already running.
        /// </summary>
        /// <param name="messageRouterManager"></param>
        /// <param name="request"></param>
        public void StopScheduleScanIfRunning(IMessageRouterManager messageRouterManager, SoftwareScanRequest request);

        /// <summary>
        /// Method to terminate CurrentExecutionFlow or cancel scan.
        /// </summary>
        /// <param name="messageRouterManager"></param>
        /// <param name="messageId"></param>
        /// <param name="command"></param>
        public void SendTerminateOrCancelScanMessageToSre(IMessageRouterManager messageRouterManager, ESoftwareDiagsMessageId messageId, ESoftwareDiagsCommand command);

        /// <summary>
        /// To set the last scanned data which ran after 'restart all' operation is expired
        /// </summary>
        public void SetLatestAntivirusScanSessionExpired();
    }
}
