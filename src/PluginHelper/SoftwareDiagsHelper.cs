using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.AutoUpdateUtilities;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.ReportEntity;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.SystemInformation.RDP;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using Torritix.DordeTor.Client.WebSocketServer;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    /// <summary>
    /// Class that manages software diags plugin
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal sealed class SoftwareDiagsHelper : ISoftwareDiagsHelper
    {
        private readonly ILogger logger = LogManager.GetLogger(typeof(SoftwareDiagsHelper));
        private readonly IServiceWindowLauncher _serviceWindowLauncher;
        private readonly IWebSocketServerManager _webSocketServerManager;
        private readonly ICertificateUtilityExtn _certificateUtilityExtn;
        private readonly ICertificateUtility _certificateUtility;
        private readonly IPluginResolver _pluginResolver;
        private readonly IAutoUpdate _autoUpdate;

        // Property to hold or check executed job ID
        public string CurrentJobID { get; set; }

        // Property to hold or check current execution task ID
        public string CurrentTask { get; set; }

        // Property to hold or check the current GIE command
        public string CurrentCommand { get; set; }

        // Property to store pfx certificate path
        private string CertificatePath { get; set; }

        // Property to flag whether it is a chatbot or web UI session
        public bool IsChatbot { get; set; }

        // Property to save the start time of the scan
        public long ScanStartTime { get; set; }

        // Property to save the end time of the scan
        public long ScanEndTime { get; set; }

        // Property to keep track to cancel the scan
        public bool IsScanCancelled { get; set; }

        // Property to know if report triggered on scan complete
        public bool GenerateReportOnScanComplete { get; set; }

        public IAgent PluginAgent { get; set; }

        // Property to hold software scan feature request details
        public SoftwareScanRequest SoftwareScanRequest { get; set; }

        // Property to get an instance of the central data store
        public ICentralDataStore CentralDataStore
        {
            get
            {
                // Resolved again on every read with nothing cached. The `as` cast yields null when
                // the resolved object does not implement the interface.
                return _pluginResolver.GetExternalPlugin(PluginAgent, typeof(ICentralDataStore), EServiceType.Local) as ICentralDataStore;
            }
        }

        public INotificationManager NotificationManager
        {
            get
            {
                return _pluginResolver.GetExternalPlugin(PluginAgent, typeof(INotificationManager), EServiceType.Local) as INotificationManager;
            }
        }

        public IPolicyManager PolicyManager
        {
            get
            {
                return _pluginResolver.GetExternalPlugin(PluginAgent, typeof(IPolicyManager), EServiceType.Local) as IPolicyManager;
            }
        }

        public IMessageTracker MessageTracker
        {
            // Resolved from the service provider on every read. GetService returns null when the
            // type is not registered.
            get { return SoftwareDiagsDependencyResolver.InitializeDependencies.GetService<IMessageTracker>(); }
        }

        // Property to hold install path details
        public InstallDetails InstallPathDetails
        {
            get
            {
                if (installPathDetails == null)
                {
                    // Blocks synchronously on the store. A non-null result is cached for this
                    // instance's lifetime, while a null result is fetched again on the next read.
                    installPathDetails = CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                }
                return installPathDetails;
            }
        }

        private BoostPerformanceData _boostPerformanceData;
        private static object _lock = new object();

        public BoostPerformanceData BoostPerformanceInfo
        {
            get
            {
                // The lock is static, so it is shared by every instance. It guards only the
                // reference swap, not the object's contents.
                lock (_lock)
                {
                    return _boostPerformanceData;
                }
            }
            set
            {
                lock (_lock)
                {
                    _boostPerformanceData = value;
                }
            }
        }

        // Property to hold MessageId(Flow Type)
        public ESoftwareDiagsMessageId MessageId { get; set; }

        private InstallDetails installPathDetails;

        public SoftwareDiagsHelper(IServiceWindowLauncher serviceWindowLauncher,
                                   IWebSocketServerManager webSocketServerManager,
                                   IPluginResolver pluginResolver,
                                   ICertificateUtilityExtn certificateUtilityExtn,
                                   ICertificateUtility certificateUtility,
                                   IAutoUpdate autoUpdate)
        {
            _serviceWindowLauncher = serviceWindowLauncher;
            _webSocketServerManager = webSocketServerManager;
            _pluginResolver = pluginResolver;
            _certificateUtilityExtn = certificateUtilityExtn;
            _certificateUtility = certificateUtility;
            _autoUpdate = autoUpdate;
        }

        /// <summary>
        /// Method to start/stop web socket server for authentication and launch SRE process
        /// </summary>
        /// <param name="command">Command <see cref="EWebSocketServerCommand"/> to decide start/stop for socket server</param>
        /// <returns>Returns true if the web socket server started/stopped successfully. Else, false</returns>
        public bool StartOrStopWebSocketServer(EWebSocketServerCommand command)
        {
            bool isSuccessful = false;
            // Any other command value leaves the result false.
            switch (command)
            {
                case EWebSocketServerCommand.Start:
                    string installDataDir = FolderPath.GetFolderPath(EFeaurePath.Certificate, InstallPathDetails.ProgramDataDir);
                    X509Certificate2 certificate = _certificateUtilityExtn.CreateSelfSignCertificate(installDataDir);
                    if (certificate != null)
                    {
                        // The server is started only when a certificate was created; otherwise the
                        // result stays false.
                        isSuccessful = _webSocketServerManager.StartServer(certificate, EClientSource.SoftwareDiags);
                    }
                    // The pfx path is found by listing the folder, not taken from the created
                    // certificate. This step runs even when the server did not start.
                    // Directory.GetFiles guarantees no order, so with several .pfx files the first
                    // listed one is used. With none, CertificatePath keeps its earlier value.
                    string[] pfxCertificateFile = Directory.GetFiles(installDataDir, "*.pfx");
                    if (pfxCertificateFile.Length > 0)
                    {
                        CertificatePath = pfxCertificateFile[0];
                    }
                    logger.Info($"Web socket server initialization status: {isSuccessful}");
                    break;
                case EWebSocketServerCommand.Stop:
                    isSuccessful = _webSocketServerManager.StopServer();
                    // Removes the pfx recorded at Start. File.Exists returns false for a null or
                    // missing path, so a Stop without a prior Start does not throw here.
                    if (File.Exists(CertificatePath))
                    {
                        File.Delete(CertificatePath);
                    }
                    logger.Info($"Is web socket server stopped: {isSuccessful}");
                    break;
            }
            return isSuccessful;
        }

        /// <summary>
        /// Method to launch SRE process
        /// </summary>
        /// <returns>Returns true if the SRE process launched successfully. Else false</returns>
        public bool StartSreProcess(IMessageRouterManager messageRouter, ref bool isSreRunning)
        {
            bool isSreProcessLaunchedSuccessfully = false;
            try
            {
                string srePath = FolderPath.GetExecutableFilePath(EFeaurePath.SoftwareRemediationEngine, InstallPathDetails.InstallDir);
                // Reported back through the ref parameter even when no launch happens. The caller
                // can then tell "already running" apart from a failed launch, since both return
                // false.
                isSreRunning = IsSreAlreadyRunning();
                // The launch needs both no running process of that name and an executable that
                // passes the signer check.
                if (!isSreRunning && SreLaunchPreCheck(srePath))
                {
                    string sreSession = messageRouter.GetClientSession(EClientSource.SoftwareDiags);
                    // The endpoint is the constant URL, a colon, then the server's port. For
                    // example, port 8443 gives "<WebSocketUrl>:8443".
                    string sreEndpoint = PluginConstant.WebSocketUrl + ":" + _webSocketServerManager.WSSPort.ToString();
                    StringBuilder sreParameters = new StringBuilder();
                    logger.Debug($"Launching SRE process from Path: " + srePath);

                    // The arguments are positional: language, pfx path, endpoint, session, then a
                    // literal "false". Each is wrapped in quotes so that paths with spaces stay
                    // one argument. CertificatePath is only set by a prior Start; until then this
                    // argument is an empty quoted string.
                    sreParameters.Append("\"en\"").Append(' ').Append("\"" + CertificatePath + "\"").Append(' ').Append("\"" + sreEndpoint + "\"").Append(' ');

                    sreParameters.Append("\"" + sreSession + "\"").Append(' ').Append("\"false\"");
                    logger.Debug($"SRE Launch Parameters: {sreParameters}");

                    // Only a return of 0 from the launcher counts as a successful launch.
                    if (_serviceWindowLauncher.StartProcess(srePath, sreParameters.ToString()) == 0)
                    {
                        isSreProcessLaunchedSuccessfully = true;
                        logger.Info($"SRE process launched successfully");
                    }
                    else
                    {
                        logger.Error($"SRE process launch unsuccessful");
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so the method returns false. isSreRunning
                // may already have been assigned by then.
                logger.Error($"Exception while launching SRE process " + ex.Message);
            }
            return isSreProcessLaunchedSuccessfully;
        }

        /// <summary>
        /// Method to add logged on user info inside the request
        /// </summary>
        /// <param name="request">Request <see cref="BaseModel"/> in which user info should be added</param>
        public void AddLoggedonUserInfoInRequest(BaseModel request)
        {
            // This default object is kept when the RDP utility is not registered, so its default
            // IsRdp decides where the user name comes from.
            IRdpSessionInfo rdpSessionInfo = new RdpSessionInfo();
            IRdpSessionUtility rdpSessionUtility = SoftwareDiagsDependencyResolver.InitializeDependencies.GetService<IRdpSessionUtility>();
            if (rdpSessionUtility != null)
            {
                rdpSessionInfo = rdpSessionUtility.GetSessionInfo(true);
            }
            logger.Info($"Is system in RDP mode: {rdpSessionInfo.IsRdp}");

            List<string> localUsers = new List<string>();
            // In an RDP session the session's user name is used instead of the current process
            // user.
            string loggedInUser = rdpSessionInfo.IsRdp ? rdpSessionInfo.UserName : SystemInfoUtility.GetCurrentUser();

            // Get the users local users and check if user is admin
            bool isAdmin = _serviceWindowLauncher.CheckAdminPrivilegesForCurrentUser();
            logger.Debug($"Is logged on user is admin: {isAdmin}");
            // Admins get the full local-user list from SystemInfoUtility as fix-eligible users;
            // others get only themselves.
            if (isAdmin)
            {
                localUsers = SystemInfoUtility.GetAllLocalUsersAlongWithCurrentUserInfo(loggedInUser);
            }
            else
            {
                localUsers.Add(loggedInUser);
            }

            logger.Debug("All the local users : " + string.Join(",", localUsers));
            logger.Debug("Current logged-in user : " + loggedInUser);

            // bool.ToString gives "True" or "False" here, not lower case.
            request.MessageHeader.Message.Add(ESreResponseKeys.IsAdmin.ToString(), isAdmin.ToString());
            request.MessageHeader.Message.Add(ESreResponseKeys.FixEligibleUserList.ToString(), localUsers);
            request.MessageHeader.Message.Add(ESreResponseKeys.CurrentSession.ToString(), loggedInUser);

            // Adds fields only for Security and DIY6 scan or troubleshoot messages; every other
            // request is left unchanged.
            AddHashDBDetails(request);
        }

        /// <summary>
        /// Method to get message id based on the flow type
        /// </summary>
        /// <param name="flowType">Input flow type to get the message id</param>
        /// <returns>Returns the message id of the corresponding flow type</returns>
        public string GetMessageIdBasedOnFlowType(string flowType)
        {
            // Flow names must match exactly and case-sensitively. Unknown names return an empty
            // string. The plain, wireless and wired DIY1 flows all map to DIY1.
            string messageId = string.Empty;
            switch (flowType)
            {
                case "CleanFilesFlow":
                    messageId = ESoftwareDiagsMessageId.CleanFiles.ToString();
                    break;
                case "OptimizeNetworkFlow":
                    messageId = ESoftwareDiagsMessageId.OptimizeNetwork.ToString();
                    break;
                case "TunePerformanceFlow":
                    messageId = ESoftwareDiagsMessageId.TunePerformance.ToString();
                    break;
                case "SecurityFlow":
                    messageId = ESoftwareDiagsMessageId.Security.ToString();
                    break;
                case "DIY1Flow":
                case "DIY1WirelessFlow":
                case "DIY1WiredFlow":
                    messageId = ESoftwareDiagsMessageId.DIY1.ToString();
                    break;
                case "DIY3Flow":
                    messageId = ESoftwareDiagsMessageId.DIY3.ToString();
                    break;
                case "DIY4Flow":
                    messageId = ESoftwareDiagsMessageId.DIY4.ToString();
                    break;
                case "DIY5Flow":
                    messageId = ESoftwareDiagsMessageId.DIY5.ToString();
                    break;
                case "DIY13Flow":
                    messageId = ESoftwareDiagsMessageId.DIY13.ToString();
                    break;
                case "DIY6Flow":
                    messageId = ESoftwareDiagsMessageId.DIY6.ToString();
                    break;
                case "DIY15Flow":
                    messageId = ESoftwareDiagsMessageId.DIY15.ToString();
                    break;
                case "DIY20Flow":
                    messageId = ESoftwareDiagsMessageId.DIY20.ToString();
                    break;
            }
            return messageId;
        }


        /// <summary>
        /// Method to get the feature settings by the name
        /// </summary>
        /// <param name="featureName"><see cref="EFeatureName"/> to get the feature state</param>
        /// <param name="policyManager"><see cref="IPolicyManager"/> to get app/feature settings, can be null</param>
        /// <returns>Returns feature state true/false</returns>
        public bool GetFeatureState(EFeatureName featureName, IPolicyManager policyManager = null)
        {
            if (policyManager == null)
            {
                policyManager = PolicyManager;
            }
            // Blocks on the async call. SoftwareScanRequest and its RequestDetails must be set,
            // because the request's launch context is passed through.
            return policyManager.GetFeatureStateAsync(featureName, SoftwareScanRequest.RequestDetails.LaunchContext).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Method to get entitlement for fix availability
        /// </summary>
        /// <param name="featureName"><see cref="EFeatureName"/> to get feature settings entitlement</param>
        /// <returns>Returns true if the fix availability and auto scan is enabled, else returns false</returns>
        public bool CheckForFixEntitlement(EFeatureName featureName)
        {
            // The skip flag short-circuits, so the policy manager is not consulted at all. In
            // system context the value is then replaced by isFixAvailable && isAutoScanEnabled.
            // For example, a skip-check request in system context with isFixAvailable false ends
            // up not entitled.
            bool isFixEntitled = SoftwareScanRequest.IsSkipFeatureCheck || GetFeatureState(featureName);
            if (isFixEntitled == true && IsSystemContext())
            {
                ICentralDataStore centralDataStore = CentralDataStore;
                // False is passed as the fallback value for the app setting.
                bool isFixAvailable = centralDataStore.GetAppSettingsValueAsync(EAppSetting.isFixAvailable).GetAsyncResult().GetBoolValueFromString(false);
                // True if request is triggered by scheduled scan
                bool isAutoScanEnabled = true;
                // Only scheduled scans look up the RunAll schedule. If no schedule is named
                // RunAll, auto scan counts as disabled and the fix is not entitled. Every other
                // scan source keeps true.
                if (SoftwareScanRequest.RequestDetails.ScanSource == EScanSource.ScheduleScan)
                {
                    ScheduleScan runAllScan = centralDataStore.GetScheduleScanDetailsAsync().GetAsyncResult().FirstOrDefault(x => x.ScanName.Equals(EScheduleScanName.RunAll.ToString()));
                    isAutoScanEnabled = runAllScan?.IsAutoScanEnabled ?? false;
                }
                isFixEntitled = (isFixAvailable && isAutoScanEnabled);
            }

            logger.Info($"Is feature: {featureName} entitled with the current service tag: {isFixEntitled}");
            return isFixEntitled;
        }

        /// <summary>
        /// Method to get SRE command for the given diag message info
        /// </summary>
        /// <param name="message">
        /// Input message info to get GIE command
        /// </param>
        /// <returns>
        /// Returns corresponding GIE command for the given DIY message info
        /// </returns>
        public string GetDIYCommandBasedOnMessageInfo(BaseModel message)
        {
            // DIY20 skips the package-name lookup and takes the command from the header as is. The
            // match is case-sensitive.
            if (message.MessageHeader.MessageID.Equals("DIY20"))
            {
                return message.MessageHeader.Command;
            }
            var receivedInfo = GetInfoReceived(message);
            return GetDIYCommandBasedOnStringInfo(receivedInfo);
        }

        /// <summary>
        /// Method to get SRE comamnd based on given DIY message info
        /// </summary>
        /// <param name="info">Message info to get GIE message</param>
        /// <returns>Returns corresponding DIY1 GIE command</returns>
        public string GetDIYCommandBasedOnStringInfo(string info)
        {
            var command = string.Empty;
            // Any code not listed falls to the error handler. That includes "DIY002", which
            // GetInfoReceived substitutes for empty, "DIY001" and "DIY1.7" input. Callers passing
            // raw codes directly still reach the "DIY1.7" case.
            switch (info)
            {
                case "DIY1.1":
                    command = SoftwareDiagsCommandTable.DIY1UIAskOptionHandler.Command;
                    break;
                case "DIY1.2":
                    command = SoftwareDiagsCommandTable.DIY1UICableUnPluggedHandler.Command;
                    break;
                case "DIY1.3":
                    command = SoftwareDiagsCommandTable.DIY1UIWirelessNetworksAvilableHandler.Command;
                    break;
                case "DIY1.4":
                    command = SoftwareDiagsCommandTable.DIY1UITurnOnWirelessHandler.Command;
                    break;
                case "DIY1.5":
                    command = SoftwareDiagsCommandTable.DIY1UIPowerCycleHandler.Command;
                    break;
                case "DIY1.6":
                    command = SoftwareDiagsCommandTable.DIY1UISystemOnlineHandler.Command;
                    break;
                case "DIY1.7":
                    command = SoftwareDiagsCommandTable.DIY1UIFaultyAdapterHandler.Command;
                    break;
                case "DIY000":
                    command = SoftwareDiagsCommandTable.DIY1SuccessHandler.Command;
                    break;
                default:
                    command = SoftwareDiagsCommandTable.DIY1UIErrorHandler.Command;
                    break;
            }
            return command;
        }

        /// <summary>
        /// Method to get DIY scan status
        /// </summary>
        /// <param name="message"><see cref="BaseModel"/> containg the message from SRE</param>
        /// <returns>Returns scan result status</returns>
        public EScanFinalResult GetDIYScanStatus(BaseModel message)
        {
            var receivedInfo = GetInfoReceived(message);
            EScanFinalResult scanResult;
            // Codes rewritten by GetInfoReceived arrive here as "DIY002" and count as
            // FindRequired. Anything unlisted, such as the DIY1.1 to DIY1.5 prompts, means the DIY
            // did not finish.
            switch (receivedInfo)
            {
                case "DIY1.6":
                case "DIY000":
                    // success
                    scanResult = EScanFinalResult.FindNotRequired;
                    break;
                case "DIY001":
                case "DIY002":
                case "DIY1.7":
                    // failed
                    scanResult = EScanFinalResult.FindRequired;
                    break;
                default:
                    // diy incomplete
                    scanResult = EScanFinalResult.NoResult;
                    break;
            }
            return scanResult;
        }

        public bool IsSystemContext()
        {
            bool isSystemContext = false;
            // Only an exact System context counts. None and every other value return false.
            if (SoftwareScanRequest.RequestDetails.LaunchContext == ELaunchContext.System)
            {
                isSystemContext = true;
            }
            return isSystemContext;
        }

        /// <summary>
        /// Clears and resets the existing request data
        /// </summary>
        public void ResetState()
        {
            CurrentCommand = string.Empty;
            CurrentJobID = string.Empty;
            CurrentTask = string.Empty;
            IsChatbot = false;
            // Both times are set to the same instant, so the recorded duration is zero until the
            // scan updates them.
            ScanStartTime = DateTime.UtcNow.ToUnixTimeStamp();
            ScanEndTime = DateTime.UtcNow.ToUnixTimeStamp();
            // Needs SoftwareScanRequest to be non-null. Only its launch context is reset; other
            // request fields are kept.
            SoftwareScanRequest.RequestDetails.LaunchContext = ELaunchContext.None;
            ProgressEvaluationUtility.Reset();
            IsScanCancelled = false;
            BoostPerformanceInfo = null;
        }

        #region private methods

        /// <summary>
        /// Method to validate the SRE executable before launching it
        /// </summary>
        /// <param name="srePath">Input SRE path to validate</param>
        /// <returns>Returns true if the SRE file exists and its certificate is valid, else false</returns>
        private bool SreLaunchPreCheck(string srePath)
        {
            // Validate path and certificates as prelaunch checks
            bool isReadyForLaunch = false;
            if (File.Exists(srePath))
            {
                // The signature is checked only for an existing file, and the signer must appear
                // in this list.
                isReadyForLaunch = _certificateUtility.ValidateFileCertificate(srePath, new List<string>() { "Prinevo Global Services Private Limited" });
            }
            logger.Info($"Pre-check state for the launching SRE process returns: {isReadyForLaunch}");
            return isReadyForLaunch;
        }

        /// <summary>
        /// Method to check whether SRE process is already running by checking the process name
        /// </summary>
        /// <returns>Returns true if the SRE process is running, else false</returns>
        private bool IsSreAlreadyRunning()
        {
            bool isSreAlreadyRunning = false;
            // Matches on process name alone, in any session or user.
            var sreProcess = Process.GetProcessesByName(PluginConstant.SreProcessName);
            if (sreProcess.Length > 0)
            {
                logger.Info($"SRE process is already running.");
                isSreAlreadyRunning = true;
            }
            return isSreAlreadyRunning;
        }

        /// <summary>
        /// Method to get info parameter value from SRE
        /// </summary>
        /// <param name="message">
        /// Input message from SRE
        /// </param>
        /// <returns>
        /// Returns DIY message info from SRE
        /// </returns>
        private static string GetInfoReceived(BaseModel message)
        {
            var receivedInfo = message.MessageHeader.Message.GetDictionaryKeyValue(ESreResponseKeys.PackageName.ToString());
            // Trailing whitespace is trimmed first, so a whitespace-only value counts as empty.
            // Three inputs are rewritten to "DIY002": an empty value, "DIY001" on any message
            // whose ID is not DIY1, and "DIY1.7" in every case. For example, MessageID "diy1" with
            // "DIY001" keeps "DIY001", because the ID is upper-cased and then compared ignoring
            // case.
            receivedInfo = receivedInfo.TrimEnd();
            if (string.IsNullOrEmpty(receivedInfo) ||
               (receivedInfo.Equals("DIY001", StringComparison.CurrentCultureIgnoreCase) && !string.Equals(message.MessageHeader.MessageID.ToUpper(), ESoftwareDiagsMessageId.DIY1.ToString(), StringComparison.OrdinalIgnoreCase)) ||
                receivedInfo.Equals("DIY1.7", StringComparison.CurrentCultureIgnoreCase))
            {
                // Some unknown or default error has occurred
                receivedInfo = "DIY002";
            }
            return receivedInfo;
        }

        /// <summary>
        /// Method to add hash db details for security and application fix flow
        /// </summary>
        /// <param name="message">Message to which details to be added</param>
        private void AddHashDBDetails(BaseModel message)
        {
            // Hash DB fields are added only for Security or DIY6 messages carrying the exact
            // command "Scan" or "Troubleshoot".
            if (message.MessageHeader.MessageID == ESoftwareDiagsMessageId.Security.ToString() ||
                message.MessageHeader.MessageID == ESoftwareDiagsMessageId.DIY6.ToString())
            {
                if (message.MessageHeader.Command == "Scan" ||
                    message.MessageHeader.Command == "Troubleshoot")
                {
                    // The update settings are read for the Interactive context whatever the
                    // request's own context is. The direct cast throws if the returned settings
                    // are not HashDBDetails.
                    HashDBDetails hashDBDetails = (HashDBDetails)PolicyManager.GetFeatureSettingsAsync(EFeatureSettingKeys.UpdatesFeature, ELaunchContext.Interactive).ConfigureAwait(false).GetAwaiter().GetResult();
                    if (hashDBDetails.IsUpdateAvailable)
                    {
                        // Download only when the HashDb is available
                        var proxy = CentralDataStore.GetProxyAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                        // The download URL is plain concatenation with no separator inserted
                        // between the server path and DownloadPathURL.
                        _autoUpdate.DownloadHashDb(AutoUpdateConstants.FtpServerPath + hashDBDetails.DownloadPathURL, proxy.ConvertProxyToWebProxy());
                    }

                    // The install path is sent even when no download took place.
                    var installedFile = Path.Combine(InstallPathDetails.ProgramDataSREDir, "HashDb");
                    bool isHashDbFeatureEnabled = GetFeatureState(EFeatureName.HashDb);
                    bool isAppVulEnabled = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.isSoftwareVulnerabilityAppVulAvailable).ConfigureAwait(false).GetAwaiter().GetResult().GetBoolValueFromString(false);

                    message.MessageHeader.Message.Add(ESreResponseKeys.ScanType.ToString(), "Quick");
                    // Rebaselining is requested only when both the HashDb feature and the AppVul
                    // setting are on. The rebaseline-on-complete and AppVul flags are always sent
                    // as true.
                    message.MessageHeader.Message.Add(ESreResponseKeys.UseRebaselining.ToString(), isHashDbFeatureEnabled && isAppVulEnabled);
                    message.MessageHeader.Message.Add(ESreResponseKeys.RebaselineHashDbOnComplete.ToString(), true);
                    message.MessageHeader.Message.Add(ESreResponseKeys.HashDb_InstallPath.ToString(), installedFile);
                    message.MessageHeader.Message.Add(ESreResponseKeys.EnableAppVul.ToString(), true);
                    // When not entitled, the list carries only None. When entitled, it is sent
                    // empty.
                    var fixArray = new List<string>();
                    if (!CheckForFixEntitlement(EFeatureName.MlvUI))
                    {
                        fixArray.Add(EFixType.None.ToString());
                    }
                    message.MessageHeader.Message.Add(ESreResponseKeys.FixTypes.ToString(), fixArray);
                }
            }
        }

        #endregion
    }
}
