using System.Collections.Generic;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface
{
    /// <summary>
    /// This interface contains method for security processor 
    /// </summary>
    public interface ISoftwareRemediationProcessor
    {
        /// <summary>
        /// Initiates security api flow
        /// </summary>
        /// <returns>List of EndUserMsgIdFlowStep</returns>
        public List<IFlowStep> SecurityApiFlowSteps();

        /// <summary> 
        /// This method is as a flag to differentiate spp/non-spp user for entitlement.
        /// </summary>
        bool IsNotificationEntitledBasedOnRole();

        /// <summary>
        /// This method checks whether the notification is entitled or not
        /// </summary>
        /// <param name="featureName">Antivirus feature name</param>
        /// <returns>returns whether AV notification is entitled or not</returns>
        public bool IsAntivirusNotificationEntitled(EFeatureName featureName);
    }
    /// <summary>
    /// This interface contains methods to invoke the SRE
    /// </summary>
    internal interface ISoftwareScanInvokeHandler
    {
        /// <summary>
        /// Process the scan message
        /// </summary>
        /// <param name="message">message from UI</param>
        void ProcessScanMessage(BaseModel message);

        /// <summary>
        /// Process the scan status
        /// </summary>
        /// <param name="message">message from UI</param>
        void ProcessScanStatusMessage(BaseModel message);

        /// <summary>
        /// Process the scan complete
        /// </summary>
        /// <param name="message">message from UI</param>
        void ProcessScanCompleteMessage(BaseModel message);

        /// <summary>
        /// Process the scan message
        /// </summary>
        /// <param name="message">message from UI</param>
        void ProcessFixMessage(BaseModel message);

        /// <summary>
        /// Process the scan status
        /// </summary>
        /// <param name="message">message from UI</param>
        void ProcessFixStatusMessage(BaseModel message);

        /// <summary>
        /// Processes the fix complete
        /// </summary>
        /// <param name="message">message from UI</param>
        void ProcessFixCompleteMessage(BaseModel message);

        /// <summary>
        /// Process the DIY scan status
        /// </summary>
        /// <param name="message">message from UI</param>
        void ProcessDIYStatusMessage(BaseModel message);

        /// <summary>
        /// Processes the DIY scan complete
        /// </summary>
        /// <param name="message">message from UI</param>
        void ProcessDIYScanCompleteMessage(BaseModel message);

        /// <summary>
        /// Processes the DIY fix complete
        /// </summary>
        /// <param name="message">message from UI</param>
        void ProcessDIYFixCompleteMessage(BaseModel message);

        /// <summary>
        /// Processes the DIY troubleshoot complete
        /// </summary>
        /// <param name="message">Message from UI</param>
        void ProcessDIYTroubleshootCompleteMessage(BaseModel message);

        /// <summary>
        /// Method to process optimize network diagnose message
        /// <param name="message">message from UI</param>
        /// </summary>
        void ProcessDIYOptimizeNetworkTroubleshootCompleteMessage(BaseModel message);
    }
}
