namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    /// <summary>
    /// Software diags message info
    /// </summary>
    public static class SoftwareDiagsMessageInfo
    {
        // Provides information related to invalid scan request
        public static readonly MessageInfo InvalidRequest = new MessageInfo() { MessageCode = 2000, MessageDescription = "Invalid request received. Unable to initiate the scan process" };

        // Indicates if an error occurs while executing a step
        public static readonly MessageInfo StepExecutionError = new MessageInfo() { MessageCode = 2001, MessageDescription = "An internal error occurred while executing the current step" };

        // Indicates if the SRE process does not launch
        public static readonly MessageInfo SreLaunchError = new MessageInfo() { MessageCode = 2002, MessageDescription = "Unable to launch the SRE process" };

        // Indicates if the message does not rec within the configured time for a particular step
        public static readonly MessageInfo StepTimeoutError = new MessageInfo() { MessageCode = 2003, MessageDescription = "Message timeout occured for the current step" };

        // Indicates if the error occurs while checking SRE INIT response
        public static readonly MessageInfo SreInitError = new MessageInfo() { MessageCode = 2004, MessageDescription = "Error while processing SRE init message" };

        // Indicates if the error occurs while checking scan/Troubleshoot Ack response
        public static readonly MessageInfo ScanAckError = new MessageInfo() { MessageCode = 2005, MessageDescription = "Error while processing scan/Troubleshoot ack response" };

        // Indicates if the error occurs while checking Scan Status ack response
        public static readonly MessageInfo ScanStatusAckError = new MessageInfo() { MessageCode = 2006, MessageDescription = "Error while sending scan status response" };

        // Indicates if the error occurs while checking Scan Complete ack response
        public static readonly MessageInfo ScanCompleteAckError = new MessageInfo() { MessageCode = 2007, MessageDescription = "Error while sending scan complete response" };

        // Indicates if the error occurs while handling Fix Ack response
        public static readonly MessageInfo FixAckError = new MessageInfo() { MessageCode = 2008, MessageDescription = "Error while processing Fix ack response" };

        // Indicates if the error occurs while handling Fix Complete response
        public static readonly MessageInfo FixCompleteAckError = new MessageInfo() { MessageCode = 2009, MessageDescription = "Error while processing fix complete response" };

        // Indicates if the error occurs while sending cancel scan command to the SRE
        public static readonly MessageInfo SreCancelScanError = new MessageInfo() { MessageCode = 2010, MessageDescription = "Error while sending cancel scan command to the SRE" };

        // Indicates if the error occurs while handling cancel scan ack response
        public static readonly MessageInfo SreCancelAckError = new MessageInfo() { MessageCode = 2011, MessageDescription = "Error while processing SRE cancel scan ack response" };

        // Indicates if the error occurs in the SRE
        public static readonly MessageInfo ErrorfromSRE = new MessageInfo() { MessageCode = 2012, MessageDescription = "Error received from SRE" };

        // Indicates that no entitled features are available for the run all scan
        public static readonly MessageInfo RunAllScanNoFeaturesError = new MessageInfo() { MessageCode = 2013, MessageDescription = "No entitled features are available for the runall scan" };

        // Indicates if the error occurs while handling troubleshoot complete command
        public static readonly MessageInfo TroubleshootCompleteAckError = new MessageInfo() { MessageCode = 2014, MessageDescription = "Error while processing troubleshoot complete command from SRE" };

        // Indicates if the error occurs while handling fix status ack response
        public static readonly MessageInfo FixStatusAckError = new MessageInfo() { MessageCode = 2015, MessageDescription = "Error while processing fix status ack response" };

        // Indicates that the feature is not entitled
        public static readonly MessageInfo FeatureNotEntitledError = new MessageInfo() { MessageCode = 2016, MessageDescription = "Requested feature not entitled to run" };

        // Indicates that the Scan could not be initiated due to any internal error
        public static readonly MessageInfo ScanInitiateError = new MessageInfo() { MessageCode = 2017, MessageDescription = "Unable to initiate the scan due to an internal error" };
    }
}
