using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.ReportEntity;
using Torritix.DordeTor.Client.Utilities.Contracts;
namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface
{
    /// <summary>
    /// This interface contains contracts related to SoftwareDiagsHelper
    /// </summary>
    public interface ISoftwareDiagsHelper
    {
        /// <summary>
        /// This property holds the plugin's IAgent object
        /// </summary>
        public IAgent PluginAgent { get; set; }

        /// <summary>
        /// This property holds the job id which is currently triggered
        /// </summary>
        public string CurrentJobID { get; set; }

        /// <summary>
        /// This property holds the task which is triggered
        /// </summary>
        public string CurrentTask { get; set; }

        /// <summary>
        /// This property holds the command which is triggered
        /// </summary>
        public string CurrentCommand { get; set; }

        /// <summary>
        /// Gets the message id which is currently processing.
        /// </summary>
        public ESoftwareDiagsMessageId MessageId { get; set; }

        /// <summary>
        /// Indicates whether the job is triggered through chatbot or not
        /// </summary>
        public bool IsChatbot { get; set; }

        /// <summary>
        /// Gets or sets the scan start time
        /// </summary>
        public long ScanStartTime { get; set; }

        /// <summary>
        /// Gets or sets the scan end time
        /// </summary>
        public long ScanEndTime { get; set; }

        /// <summary>
        /// Convey whether the scan is cancelled during the scan running state.
        /// </summary>
        public bool IsScanCancelled { get; set; }

        /// <summary>
        /// Gets or sets the software scan request
        /// </summary>
        SoftwareScanRequest SoftwareScanRequest { get; set; }

        /// <summary>
        /// Whether to generate report when the scan operation completes
        /// </summary>
        bool GenerateReportOnScanComplete { get; set; }

        /// <summary>
        /// Property with CentralDataStore implementation
        /// </summary>
        ICentralDataStore CentralDataStore { get; }

        /// <summary>
        /// Property with NotificationManager implementation
        /// </summary>
        INotificationManager NotificationManager { get; }

        ///<summary>
        /// Property with PolicyManager implementation
        /// </summary>

        IPolicyManager PolicyManager { get; }

        /// <summary>
        /// Gets or sets the boost Performance info which is to be exchanged between UI and SRE
        /// </summary>
        BoostPerformanceData BoostPerformanceInfo { get; set; }

        /// <summary>
        ///  Properrty with MessageTracker implementation
        /// </summary>
        IMessageTracker MessageTracker { get; }

        /// <summary>
        /// Start the web socket server
        /// </summary>
        /// <param name="command">start or stop websocket server</param>
        /// <returns>bool value indicating whether web socket server is started or not</returns>
        bool StartOrStopWebSocketServer(EWebSocketServerCommand command);

        /// <summary>
        /// Runs the SRE process
        /// </summary>
        /// <param name="messageRouter">instance of the message router</param>
        /// <param name="isSreRunning">flag whether sre is in running state or not</param>
        /// <returns>bool value indicating whether the sre process is successful or not.</returns>
        bool StartSreProcess(IMessageRouterManager messageRouter, ref bool isSreRunning);

        /// <summary>
        /// Adds logged on user information in the request
        /// </summary>
        /// <param name="request">session request</param>
        void AddLoggedonUserInfoInRequest(BaseModel request);

        /// <summary>
        /// Gets the message id based on flow type
        /// </summary>
        /// <param name="flowType">flow of the operation</param>
        /// <returns>returns the message id based on the scan type</returns>
        string GetMessageIdBasedOnFlowType(string flowType);

        /// <summary>
        /// Gets the diy command based on the message
        /// </summary>
        /// <param name="message">base model message</param>
        /// <returns>returns diy command in string</returns>
        string GetDIYCommandBasedOnMessageInfo(BaseModel message);

        /// <summary>
        /// Gets the DIY command based on the flow
        /// </summary>
        /// <param name="info">base model message</param>
        /// <returns>returns the DIY CLI message id based on the DIY driver update</returns>
        string GetDIYCommandBasedOnStringInfo(string info);

        /// <summary>
        /// Gets the DIY scan status
        /// </summary>
        /// <param name="message">base model message</param>
        /// <returns>returns DIY scan success/failure using instance of EScanFinalResult</returns>
        EScanFinalResult GetDIYScanStatus(BaseModel message);

        /// <summary>
        /// checks for fix entitlement
        /// </summary>
        /// <param name="featureName">feature for which fix needs to be enabled</param>
        /// <returns>bool value indicating entitlement</returns>
        bool CheckForFixEntitlement(EFeatureName featureName);

        /// <summary>
        /// Checks whether SA is running in system cotext
        /// </summary>
        /// <returns>bool value indicating whether sa is running in system starter</returns>
        bool IsSystemContext();

        /// <summary>
        /// Resets state
        /// </summary>
        public void ResetState();

        /// <summary>
        /// @Get feature state
        /// </summary>
        /// <param name="featureName">feature for which state needs to be checked</param>
        /// <param name="policyManager">optional parameter for policy manager</param>
        /// <returns>returns whether AV notification is Enabled or not</returns>
        bool GetFeatureState(EFeatureName featureName, IPolicyManager policyManager = null);
    }
    /// <summary>
    /// Declared internal, unlike the public ISoftwareDiagsHelper above it, so it stays out of this
    /// plugin's public contract. Its implementers and callers must be in this assembly or in one
    /// granted access to its internals.
    /// </summary>
    internal interface ISoftwareDiagsKeyProvider
    {
        /// <summary>
        /// Returns the access provider key as a plain string. The contract promises nothing about
        /// null or empty results, so callers should check for both before using the value.
        /// </summary>
        string GetAccessProviderKey();
    }
}
