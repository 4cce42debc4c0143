/*
 * Hosts a Windows agent plugin that starts software diagnostic scans (clean files, tune
 * performance, network optimization, security, boost performance), cancels or terminates the SRE
 * process, and relays its progress messages. On start, a background task resolves the helpers from
 * the dependency resolver, starts the WebSocket server, registers with the message router and flow
 * manager, then waits for the plugin manager to report this plugin as started. Scan requests go
 * through InitiateScan, which waits for a WebSocket port, validates the scan ID and posts a Start
 * command to the router. Replies come back through NotifyAsync and are re-raised as ProgressEvent.
 * RunSoftwareOptimizationScan blocks on waitForScanComplete until SreScan_ProgressEvent, a tracker
 * timeout or an error calls ResetState, and it returns the shared sreResponseData field.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.ReportEntity;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.KeyCodeConverters;
using Torritix.DordeTor.Client.WebSocketServer;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation
{
    /// <summary>
    /// Software diagnostics plugin class
    /// </summary>
    [SupportedOSPlatform("windows")]
    [Plugin(PluginId, PluginName, Version = PluginVersion)]
    [Descriptor(Description = PluginDesc)]
    [Publisher(Name = PublisherCompany, Website = PublisherWebsite, Support = PublisherSupport)]
    [PublishedInterface(typeof(ISreDiagnostics))]
    public class SreDiagnostics : IAgentPlugin, ISreDiagnostics
    {
        /// <summary>
        /// Logger instance
        /// </summary>
        private readonly ILogger logger = LogManager.GetLogger(typeof(SreDiagnostics));
        #region Constant

        /// <summary>
        /// These constants feed both the plugin attributes on the class and GetAgentPluginInfo, so
        /// a change here changes what the plugin manager and the info query report.
        /// </summary>
        private const string PluginName = "SreDiagnostics plugin";
        private const string PluginVersion = "1.0";
        /// <summary>
        /// GetAgentPluginInfo parses this with new Guid, so it must stay a valid GUID string or
        /// that call throws FormatException.
        /// </summary>
        private const string PluginId = "{F88D97AD-D8D2-4103-9688-3B857D027DB1}";
        private const string PluginDesc = "Software diagnostic plugin using SRE module";
        private const string PublisherCompany = "Torritix Inc.";
        private const string PublisherWebsite = "https://torritix.com";
        private const string PublisherSupport = "DordeTor Client";

        #endregion

        /// <summary>
        /// Gets the service type
        /// </summary>
        public static EServiceType ServiceType { get { return EServiceType.SoftwareSre; } }

        /// <summary>
        /// State of the plugin
        /// </summary>
        private static readonly object _syncObject = new object();
        /// <summary>
        /// Backing field for PluginState; read and written only under _syncObject through the
        /// property.
        /// </summary>
        private EPluginExecutionState _pluginState;
        /// <summary>
        /// The lock object is static, so every instance of this class serializes its state reads
        /// and writes on the same monitor.
        /// </summary>
        public EPluginExecutionState PluginState
        {
            get
            {
                lock (_syncObject)
                {
                    return _pluginState;
                }
            }
            set
            {
                lock (_syncObject)
                {
                    _pluginState = value;
                }
            }
        }

        /// <summary>
        /// Frame work agent
        /// </summary>
        private readonly IAgent _pluginAgent;

        /// <summary>
        /// Plugin state check event
        /// </summary>
        private AutoResetEvent _pluginStateCheckEvent;

        /// <summary>
        /// Wait for scan complete event
        /// </summary>
        private readonly AutoResetEvent waitForScanComplete = new AutoResetEvent(false);

        /// <summary>
        /// Dependency resolver for this plugin
        /// </summary>
        public ISoftwareDiagsHelper SoftwareDiagsHelper { get; set; }

        /// <summary>
        /// Dependency resolver for this plugin
        /// </summary>
        public IFlowManager FlowManager { get; set; }

        /// <summary>
        /// Dependency resolver for this plugin
        /// </summary>
        public IRequestResponseHelper RequestResponseHelper { get; set; }

        /// <summary>
        /// Dependency resolver for this plugin
        /// </summary>
        public IMessageRouterManager MessageRouter { get; set; }

        /// <summary>
        /// Result slot shared by RunSoftwareOptimizationScanAsync, RunSoftwareOptimizationScan and
        /// SreScan_ProgressEvent: the progress handler stores each incoming report here, and the
        /// scan methods return whatever it holds once waitForScanComplete is signalled.
        /// </summary>
        private SreResponseData sreResponseData;

        /// <summary>
        /// Constructor for the software diagnostics plugin
        /// </summary>
        /// <param name="agent">Agent instance</param>
        public SreDiagnostics(IAgent agent)
        {
            // The PluginState setter takes the same lock again; Monitor is reentrant on one
            // thread, so this nesting does not deadlock.
            lock (_syncObject)
            {
                // None stays the state until StartPluginService manages to start the WebSocket
                // server.
                PluginState = EPluginExecutionState.None;
                _pluginAgent = agent;
            }
        }

        /// <summary>
        /// Get Software diagnostics plugin information
        /// </summary>
        /// <returns>AgentPluginInfo instance</returns>
        public AgentPluginInfo GetAgentPluginInfo()
        {
            // PluginApiVersion reuses the plugin version string, PluginEnabled is always true, and
            // the state is reported as the enum member name, for example "Started".
            return new AgentPluginInfo
            {
                PluginName = PluginName,
                PluginGuid = new Guid(PluginId),
                PluginVersion = PluginVersion,
                PluginDescription = PluginDesc,
                PluginApiVersion = PluginVersion,
                PluginEnabled = true,
                PluginState = PluginState.ToString()
            };
        }

        /// <summary>
        /// On start plugin event
        /// </summary>
        public void OnStartPlugin()
        {
            // Start-up runs on a pool thread so the plugin manager is not blocked during the wait
            // of up to 20 seconds in HandleRequiredPluginLoadedSignal.
            Task.Run(() =>
            {
                HandleRequiredPluginLoadedSignal();
            });
        }

        /// <summary>
        /// On stop plugin event
        /// </summary>
        public void OnStopPlugin()
        {
            // Stopping also runs on a pool thread, and OnStopPlugin returns before the WebSocket
            // server has stopped.
            Task.Run(() =>
            {
                OnSreDiagnosticsPluginStop();
            });
        }

        /// <summary>
        /// Run boost performance scan asynchronously
        /// </summary>
        /// <returns>Task instance</returns>
        public Task RunBoostPerformanceScanAsync(SoftwareScanRequest request)
        {
            // Each Run*ScanAsync wrapper returns the pool task; the scan result does not come
            // through this task but later through ProgressEvent.
            return Task.Run(() => { ExecuteRunBoostPerformanceScan(request); });
        }

        /// <summary>
        /// Run clean file scan asynchronously
        /// </summary>
        /// <returns>Task instance</returns>
        public Task RunCleanFileScanAsync(SoftwareScanRequest request)
        {
            // Completes once the request has been handed to the router or refused; the scan itself
            // continues in the SRE process.
            return Task.Run(() => { ExecuteCleanFilesScan(request); });
        }

        /// <summary>
        /// Run network optimization scan asynchronously
        /// </summary>
        /// <returns>Task instance</returns>
        public Task RunNetworkOptimizationScanAsync(SoftwareScanRequest request)
        {
            // Same pattern as the other scan wrappers, with OptimizeNetwork as the message id used
            // for error responses.
            return Task.Run(() => { ExecuteOptimizeNetworkScan(request); });
        }

        /// <summary>
        /// Run tune performance scan asynchronously
        /// </summary>
        /// <returns>Task instance</returns>
        public Task RunTunePerformanceScanAsync(SoftwareScanRequest request)
        {
            // Same pattern, with TunePerformance as the message id used for error responses.
            return Task.Run(() => { ExecuteTunePerformanceScan(request); });
        }

        /// <summary>
        /// Run security scan asynchronously
        /// </summary>
        /// <returns>Task instance</returns>
        public Task RunSecurityScanAsync(SoftwareScanRequest request)
        {
            // Same pattern, with Security as the message id used for error responses.
            return Task.Run(() => { ExecuteSecurityScan(request); });
        }

        /// <summary>
        /// To Cancel SoftwareScan
        /// </summary>
        /// <returns>Task instance</returns>
        public Task CancelScanAsync(SoftwareScanRequest request)
        {
            // Cancel goes through ExecuteCancelScan, which validates the scan ID before sending
            // StopSRE.
            return Task.Run(() => { ExecuteCancelScan(request); });
        }

        /// <summary>
        /// Terminate software diagnostics process
        /// </summary>
        /// <returns>Task instance</returns>
        public Task TerminateSoftwareDiagsProcessAsync()
        {
            // Terminate catches and logs its own exceptions, so this task does not fault for
            // errors raised inside it.
            return Task.Run(() => { Terminate(); });
        }

        /// <summary>
        /// Get service type
        /// </summary>
        /// <returns>Enum EServiceType</returns>
        public Task<EServiceType> GetServiceTypeAsync()
        {
            // Always yields EServiceType.SoftwareSre.
            return Task.Run(() => { return ServiceType; });
        }

        /// <summary>
        /// SignalCurrentRequestStatus method to signal client with complete status
        /// </summary>
        /// <param name="eventMessage">BaseCommand response</param>
        public async Task NotifyAsync(BaseCommand eventMessage)
        {
            // Called by the message router with a BaseCommand; SignalCurrentRequestStatus turns it
            // into a MessageResponse and raises ProgressEvent.
            await Task.Run(() => { SignalCurrentRequestStatus(eventMessage); });
        }

        /// <summary>
        /// SignalCurrentRequestStatus method to signal client with complete status
        /// </summary>
        /// <param name="eventMessage">MessageResponse response</param>
        public Task NotifyAsync(MessageResponse eventMessage)
        {
            // Called by the message router with a ready MessageResponse; the subscribers of
            // ProgressEvent receive the same object.
            return Task.Run(() => {
                // For a boost-performance response this sleeps 1000 ms first, so ProgressEvent for
                // those messages is raised one second later; the boolean it returns is ignored
                // here.
                HandleBoostPerformanceMessage(eventMessage);
                ProgressEvent?.Invoke(this, eventMessage);
            });
        }

        /// <summary>
        /// Run software optimization scan asynchronously
        /// </summary>
        /// <param name="scanName">MessageId of the scan</param>
        /// <returns>Task instance</returns>
        public async Task<SreResponseData> RunSoftwareOptimizationScanAsync(EApiMessageId scanName)
        {
            // Clears any earlier result so a scan that never stores a report returns null instead
            // of stale data.
            sreResponseData = null;
            await Task.Run(() =>
            {
                logger.Info($"{scanName} is executing for {EScanSource.Remediation}");
                // The synchronous method blocks this pool thread until the scan finishes, times
                // out or fails, and writes the same field as it returns.
                sreResponseData = RunSoftwareOptimizationScan(scanName);
            });
            // Returns the field, not the local return value; both are the same object unless
            // another event writes the field in between.
            return sreResponseData;
        }

        /// <summary>
        /// FlowManager_OnScanStatusChanged method to get status of current flow
        /// </summary>
        /// <param name="sender">SREDiagnostics object</param>
        /// <param name="reason">Status of current execution</param>
        public void FlowManager_OnScanStatusChanged(object sender, FlowManagerReturnData reason)
        {
            // Exceptions from the helpers are logged and state is reset, so they never reach the
            // flow manager that raised the event.
            try
            {
                logger.Info($"Status of the current flow step is: {reason}");

                // Only step timeouts and remediation completion are handled; any other completed
                // reason is logged and ignored.
                switch (reason.completedReason)
                {
                    case ECompletedReason.STEP_TIMEOUT:
                        logger.Info("Timeout occurred for the current step. So, sending error message to the UI...");
                        // The error response is built from the command currently in progress, so
                        // the UI sees which step timed out.
                        MessageResponse messageToUI = RequestResponseHelper.ConstructErrorResponseMessage(SoftwareDiagsHelper.CurrentCommand, SoftwareDiagsMessageInfo.StepTimeoutError, EScanSource.Local);
                        MessageRouter.SendMessageToInternalClient(messageToUI);
                        // After a timeout the scan session is marked expired and the helper state
                        // is cleared, so a new scan can start.
                        RequestResponseHelper.SetLatestAntivirusScanSessionExpired();
                        SoftwareDiagsHelper.ResetState();
                        break;
                    case ECompletedReason.REMEDIATION_COMPLETED:
                        // CanSendFinalMessageOnSRETerminate may rewrite this message's command and
                        // redirect flag before it is sent.
                        MessageResponse finalMessageToUI = RequestResponseHelper.ConstructFinalMessageToUI();
                        // A final message goes out only when the current command is a scan or fix
                        // command; otherwise nothing is sent and state is not reset here.
                        if (CanSendFinalMessageOnSRETerminate(finalMessageToUI))
                        {
                            logger.Info($"SRE process got terminated. So, sending final message to the UI...");
                            MessageRouter.SendMessageToInternalClient(finalMessageToUI);
                            // When the rewritten command is ScanUIStatus, a second final message
                            // is built and sent right after the first one.
                            if ((finalMessageToUI.ResponseData as SreResponseData).Command == ESoftwareDiagsCommand.ScanUIStatus.ToString())
                            {
                                MessageRouter.SendMessageToInternalClient(RequestResponseHelper.ConstructFinalMessageToUI());
                            }
                            RequestResponseHelper.SetLatestAntivirusScanSessionExpired();
                            SoftwareDiagsHelper.ResetState();
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                // Resets helper state even on failure, so a broken step does not leave the service
                // marked busy.
                logger.Error($"An internal error occurred while flow manager status changed event: {ex.Message}");
                SoftwareDiagsHelper.ResetState();
            }
        }

        /// <summary>
        /// Handles plugins started event
        /// </summary>
        /// <param name="sender">Object sending the event</param>
        /// <param name="e">Event arguments containing the list of plugins started</param>
        private void PluginManager_PluginsStarted(object sender, PluginsStartedEventArgs e)
        {
            // Looks for any started plugin that implements ISreDiagnostics, which this class
            // itself does.
            var sreCommandExecutorStarted = false;
            foreach (IFrameworkPlugin frameworkPlugin in e.ChangedPlugins)
            {
                if (frameworkPlugin is ISreDiagnostics)
                {
                    sreCommandExecutorStarted = true;
                    break;
                }
            }
            // Once found, the handler detaches so later start batches are ignored, and the set
            // event releases the wait in HandleRequiredPluginLoadedSignal.
            if (sreCommandExecutorStarted)
            {
                ((IPluginManagerExposer)_pluginAgent).PluginManager.PluginsStarted -= PluginManager_PluginsStarted;
                logger.Info($"Software remediation plugin successfully initialized");
                _pluginStateCheckEvent.Set();
            }
        }

        /// <summary>
        /// Software scan progress message event listener.
        /// ProgressEvent is fired when progress message is sent by Sre.
        /// </summary>
        /// <param name="sender">Who sends the object</param>
        /// <param name="e">Reason for the progress</param>
        private void SreScan_ProgressEvent(object sender, MessageResponse e)
        {
            // Subscribed only while RunSoftwareOptimizationScan is waiting; every exit path that
            // ends the scan calls ResetState, which detaches this handler.
            logger.Info($"Event received for {EScanSource.Remediation} the software diags plugin..");

            try
            {
                // The report is stored before any check, so on an error or cancel the waiting
                // caller still receives this last report.
                SreResponseData progressReport = e.ResponseData as SreResponseData;
                sreResponseData = progressReport;
                // An error response ends the remediation wait at once.
                if (e.ErrorDetails != null)
                {
                    logger.Info($"An error message received from the SRE plugin. So, aborting the remediation scan process");
                    ResetState();
                    return;
                }

                // Every progress message resets the tracker entry registered with
                // SreScanTimeoutResponse, so only a silence longer than the registered limit
                // triggers the timeout.
                SoftwareDiagsHelper.MessageTracker.ResetProgress(EMessageTrackerkey.RemediationScan);

                // Messages that do not require a redirect are intermediate progress; the scan
                // keeps waiting.
                if (!progressReport.IsRedirectRequired)
                {
                    return;
                }

                // A cancelled scan ends the wait with the cancel report as the result.
                if (progressReport.IsScanCancelled)
                {
                    logger.Info($"Software remediation scan got canceled");
                    ResetState();
                    return;
                }

                logger.Info($"remediation SRE scan process completed.");
                // ScanName must be an EApiMessageId name such as ManualCleanFilesScan; any other
                // string makes Enum.Parse throw, and the catch below resets state. The populate
                // step adds the latest figures from the local store to the stored report.
                sreResponseData = PopulateSoftwareOptimizationResponseDetails(Enum.Parse<EApiMessageId>(progressReport.ScanName));
                // Signals waitForScanComplete, releasing RunSoftwareOptimizationScan with the
                // populated result.
                ResetState();
            }
            catch (Exception ex)
            {
                logger.Error($"An internal error occurred while processing message from the software diags plugin: {ex.Message}");
                // Also signals the wait, so the blocked scan call returns whatever report was
                // stored last.
                ResetState();
            }
        }

        /// <summary>
        /// SignalCurrentRequestStatus method to signal client with complete status
        /// </summary>
        /// <param name="response">BaseCommand response</param>
        private void SignalCurrentRequestStatus(BaseCommand response)
        {
            // Only a non-null command whose Arguments are SreArguments is forwarded; any other
            // input falls through to the error log.
            if (response != null)
            {
                SreArguments args = response.Arguments as SreArguments;
                if (args != null)
                {
                    // The request id and source come from the request stored on the helper by
                    // InitiateScan or ExecuteCancelScan, so that request must be set before
                    // replies arrive.
                    MessageResponse messageResponse = new MessageResponse
                    {
                        ResponseData = args.SreResponseData,
                        ErrorDetails = args.ErrorDetails,
                        RequestDetails = new List<RequestDetails> { new RequestDetails { RequestId = SoftwareDiagsHelper.SoftwareScanRequest.RequestDetails.RequestId, ScanSource = SoftwareDiagsHelper.SoftwareScanRequest.RequestDetails.ScanSource } }
                    };
                    ProgressEvent?.Invoke(this, messageResponse);
                    return;
                }
            }
                
            logger.Error("Unable to raise event since the response object is null");
        }

        /// <summary>
        /// Handle required plugin loaded signal
        /// </summary>
        private void HandleRequiredPluginLoadedSignal()
        {
            // The resolver's static agent must be set before StartPluginService resolves services
            // through it.
            SoftwareDiagsDependencyResolver.PluginAgent = _pluginAgent;

            // The event is created before subscribing and starting, so
            // PluginManager_PluginsStarted always finds it ready to set.
            _pluginStateCheckEvent = new AutoResetEvent(false);
            ((IPluginManagerExposer)_pluginAgent).PluginManager.PluginsStarted += PluginManager_PluginsStarted;
            // Runs on this same start-up thread, before the wait begins.
            StartPluginService();
            // Waits up to 20 seconds for the started signal and carries on either way; the logged
            // state shows whether start-up succeeded.
            _pluginStateCheckEvent.WaitOne(TimeSpan.FromSeconds(20));
            // Logs Started only if StartPluginService started the WebSocket server.
            logger.Info($"Plugin status: {PluginState}");
        }

        /// <summary>
        /// Method to start plugin service
        /// </summary>
        private void StartPluginService()
        {
            try
            {
                // Holding the lock keeps PluginState and the resolved helpers from being observed
                // half-initialized through the PluginState property.
                lock (_syncObject)
                {
                    SoftwareDiagsHelper = SoftwareDiagsDependencyResolver.InitializeDependencies.GetService<ISoftwareDiagsHelper>();
                    RequestResponseHelper = SoftwareDiagsDependencyResolver.InitializeDependencies.GetService<IRequestResponseHelper>();
                    FlowManager = SoftwareDiagsDependencyResolver.InitializeDependencies.GetService<IFlowManager>();
                    MessageRouter = SoftwareDiagsDependencyResolver.InitializeDependencies.GetService<IMessageRouterManager>();

                    SoftwareDiagsDependencyResolver.InitializeDependencies.GetService<IKeyCodeConverter>();
                    // The helper needs the agent for its own work, so this must come before the
                    // WebSocket server is started.
                    SoftwareDiagsHelper.PluginAgent = _pluginAgent;

                    // Only a successful server start sets Started and wires the router and
                    // flow-manager events; otherwise PluginState keeps its previous value.
                    if (SoftwareDiagsHelper.StartOrStopWebSocketServer(EWebSocketServerCommand.Start))
                    {
                        PluginState = EPluginExecutionState.Started;
                        // Registers this instance so the router can deliver replies through
                        // NotifyAsync.
                        MessageRouter.RegisterForInternalEvent(this);
                        FlowManager.OnScanStatusChanged += FlowManager_OnScanStatusChanged;
                    }

                    logger.Info($"Plugin started: {ServiceType}");
                }
            }
            catch (Exception ex)
            {
                // Any failure while resolving or starting puts the plugin back to None.
                PluginState = EPluginExecutionState.None;
                logger.Error($"Error occurred while initializing SRE diagnostics plugin: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs boost performance scan
        /// </summary>
        /// <param name="request">Request parameter to validate the scan request</param>
        private void ExecuteRunBoostPerformanceScan(SoftwareScanRequest request)
        {
            // Polls up to 15 times, 2000 ms apart (at most about 30 seconds), for
            // StartPluginService to assign SoftwareDiagsHelper, because a boost request can arrive
            // before start-up finishes.
            for (int i = 0; i < 15; i++)
            {
                if (SoftwareDiagsHelper != null)
                {
                    break;
                }
                Thread.Sleep(2000);
            }

            logger.Info($"Boost performance request received from source : {request.RequestDetails.ScanSource} with launch context : {request.RequestDetails.LaunchContext}");

            // The boost context starts at stage None and keeps the original request, so later
            // boost steps can read it from the helper.
            BoostPerformanceData boostPerformanceContext = new BoostPerformanceData
            {
                RequestDetails = request,
                CurrentStage = BoostPerformanceStages.None
            };

            SoftwareDiagsHelper.BoostPerformanceInfo = boostPerformanceContext;

            // Goes through the same port check and validation as every other scan type.
            InitiateScan(request, ESoftwareDiagsMessageId.BoostPerformance);
        }

        /// <summary>
        /// Responsible to run clean files scan
        /// </summary>
        /// <param name="request">Request parameter to validate the scan request</param>
        private void ExecuteCleanFilesScan(SoftwareScanRequest request)
        {
            // No extra setup is needed; InitiateScan does the validation and dispatch.
            logger.Info($"Clean Files scan request received from source : {request.RequestDetails.ScanSource} with launch context : {request.RequestDetails.LaunchContext}");
            InitiateScan(request, ESoftwareDiagsMessageId.CleanFiles);
        }

        /// <summary>
        /// Forwards a network optimization request to InitiateScan with the OptimizeNetwork message
        /// id.
        /// </summary>
        private void ExecuteOptimizeNetworkScan(SoftwareScanRequest request)
        {
            logger.Info($"Network Optimization scan request received from source : {request.RequestDetails.ScanSource} with launch context : {request.RequestDetails.LaunchContext}");
            InitiateScan(request, ESoftwareDiagsMessageId.OptimizeNetwork);
        }

        /// <summary>
        /// Forwards a tune performance request to InitiateScan with the TunePerformance message id.
        /// </summary>
        private void ExecuteTunePerformanceScan(SoftwareScanRequest request)
        {
            logger.Info($"Tune Performance scan request received from source : {request.RequestDetails.ScanSource} with launch context : {request.RequestDetails.LaunchContext}");
            InitiateScan(request, ESoftwareDiagsMessageId.TunePerformance);
        }

        /// <summary>
        /// Forwards a security request to InitiateScan with the Security message id.
        /// </summary>
        private void ExecuteSecurityScan(SoftwareScanRequest request)
        {
            logger.Info($"Security scan request received from source : {request.RequestDetails.ScanSource} with launch context : {request.RequestDetails.LaunchContext}");
            InitiateScan(request, ESoftwareDiagsMessageId.Security);
        }

        /// <summary>
        /// Validates the scan ID, stores the request and cancelled flag, then tells SRE to stop;
        /// invalid IDs and failures both get an error response.
        /// </summary>
        private void ExecuteCancelScan(SoftwareScanRequest request)
        {
            try
            {
                if (MessageValidator.IsValidRequest(request.ScanID))
                {
                    logger.Info("Cancel request received for Software Scan");
                    // Stored before StopSRE is sent, so replies to the cancel find the right
                    // request id and see the cancelled flag.
                    SoftwareDiagsHelper.SoftwareScanRequest = request;
                    SoftwareDiagsHelper.IsScanCancelled = true;
                    RequestResponseHelper.SendTerminateOrCancelScanMessageToSre(MessageRouter, ESoftwareDiagsMessageId.SoftwareScan, ESoftwareDiagsCommand.StopSRE);
                }
                else
                {
                    // An invalid scan ID gets an InvalidRequest error with SoftwareScan as the
                    // message id.
                    MessageRouter.SendMessageToInternalClient(GetOnStartErrorMessage(request, SoftwareDiagsMessageInfo.InvalidRequest, ESoftwareDiagsMessageId.SoftwareScan));
                }
            }
            catch(Exception ex)
            {
                logger.Error($"Error occurred in while processing the Software scan Cancel : {ex.Message}");
                // The catch also uses MessageRouter, so a failure there escapes this method.
                MessageRouter.SendMessageToInternalClient(GetOnStartErrorMessage(request, SoftwareDiagsMessageInfo.SreCancelScanError, ESoftwareDiagsMessageId.SoftwareScan));
            }

        }

        /// <summary>
        /// Responsible to initiate software scan
        /// </summary>
        /// <param name="request">Request parameter to validate the scan request</param>
        /// <param name="messageId">Scan message id</param>
        private void InitiateScan(SoftwareScanRequest request, ESoftwareDiagsMessageId messageId)
        {
            try
            {
                // The port is read from the WebSocket server manager because SRE needs a live port
                // before a scan can start.
                IWebSocketServerManager webSocket = SoftwareDiagsDependencyResolver.InitializeDependencies.GetService<IWebSocketServerManager>();
                // Reads WSSPort and retries while it is 0, with a 5000 interval and up to 6
                // attempts, then returns the last value read, which may still be 0.
                var socketPort = RetryPolicyManager.ExecuteAsync(() => webSocket.WSSPort, retryOptions =>
                {
                    retryOptions
                    .RetryWhen((wssPort, retryCount) => wssPort == 0)
                    .SetRetryInterval(5000)
                    .RetryAttempts(6)
                    .OnEndRetry((wssPort, retryCount) => wssPort);
                }).GetAsyncResult();
                // A port still at 0 after the retries is reported as ScanInitiateError and nothing
                // is sent to SRE.
                if (socketPort == 0)
                {
                    logger.Error("Port is not available for the SRE process to initiate the scan");
                    MessageRouter.SendMessageToInternalClient(GetOnStartErrorMessage(request, SoftwareDiagsMessageInfo.ScanInitiateError, messageId));
                    return;
                }

                // An invalid scan ID skips all state updates and falls through to the
                // InvalidRequest response below.
                if (MessageValidator.IsValidRequest(request.ScanID))
                {
                    // To stop schedule scan if it is happened during the trigger time
                    RequestResponseHelper.StopScheduleScanIfRunning(MessageRouter, request);
                    SoftwareDiagsHelper.SoftwareScanRequest = request;
                    // Start time is the current UTC time as a Unix timestamp.
                    SoftwareDiagsHelper.ScanStartTime = DateTime.Now.ToUniversalTime().ToUnixTimeStamp();
                    SoftwareDiagsHelper.MessageId = messageId;
                    // The Start command carries the scan ID as given, before the security rename
                    // below.
                    BaseCommand initiatorRequest = new BaseCommand { MessageId = request.ScanID, Command = ESoftwareDiagsCommand.Start.ToString() };
                    // A manual security scan is stored on the helper under the Security scan id,
                    // while the Start command already built keeps the original id.
                    if (request.ScanID.Equals(EApiMessageId.ManualSecurityScan.ToString()))
                    {
                        SoftwareDiagsHelper.SoftwareScanRequest.ScanID = ESoftwareDiagsMessageId.Security.ToString();
                    }
                    // Hands the Start command to the router; the scan runs from here on and
                    // reports back through NotifyAsync.
                    MessageRouter.ProcessInternalRequest(initiatorRequest);
                    return;
                }

                MessageRouter.SendMessageToInternalClient(GetOnStartErrorMessage(request, SoftwareDiagsMessageInfo.InvalidRequest, messageId));
            }
            catch(Exception ex)
            {
                logger.Error($"Unable to initiate the scan due to an internal error : {ex.Message}");
                // Any exception, including one from the retry, gets a ScanInitiateError reply
                // instead of leaving the caller without an answer.
                MessageRouter.SendMessageToInternalClient(GetOnStartErrorMessage(request, SoftwareDiagsMessageInfo.ScanInitiateError, messageId));
            }
        }

        /// <summary>
        /// Method to validate if a final message can be sent to the UI when SRE terminates unexpectedly
        /// </summary>
        /// <param name="message">Final message to UI</param>
        /// <returns>Boolean value to denote if a final message can be sent to UI on SRE termination or not</returns>
        private bool CanSendFinalMessageOnSRETerminate(MessageResponse message)
        {
            // Defaults to false: an unparseable current command, or one outside the two groups
            // below, sends no final message.
            bool canSendFinalMessage = false;
            // ResponseData is changed in place through this reference, so the rewrite shows up in
            // the message the caller sends.
            SreResponseData sreResMsg = message.ResponseData as SreResponseData;
            if (Enum.TryParse<ESoftwareDiagsCommand>(SoftwareDiagsHelper.CurrentCommand, out ESoftwareDiagsCommand command))
            {
                switch (command)
                {
                    // The scan group maps to ScanUIStatus and turns redirect off; for example,
                    // CurrentCommand "ScanStatus" yields true with Command set to "ScanUIStatus".
                    case ESoftwareDiagsCommand.Scan:
                    case ESoftwareDiagsCommand.ScanStatus:
                    case ESoftwareDiagsCommand.ScanComplete:
                        canSendFinalMessage = true;
                        sreResMsg.Command = ESoftwareDiagsCommand.ScanUIStatus.ToString();
                        sreResMsg.IsRedirectRequired = false;
                        break;
                    // The fix group maps to FixUIStatus and leaves IsRedirectRequired unchanged.
                    case ESoftwareDiagsCommand.Fix:
                    case ESoftwareDiagsCommand.FixStatus:
                    case ESoftwareDiagsCommand.FixComplete:
                        canSendFinalMessage = true;
                        sreResMsg.Command = ESoftwareDiagsCommand.FixUIStatus.ToString();
                        break;
                }
            }
            return canSendFinalMessage;
        }

        /// <summary>
        /// Responsible to terminate software diags process
        /// </summary>
        private void Terminate()
        {
            try
            {
                // The shutdown command is sent before local state is reset, so it still goes out
                // under the current session.
                RequestResponseHelper.SendTerminateOrCancelScanMessageToSre(MessageRouter, ESoftwareDiagsMessageId.Terminate, ESoftwareDiagsCommand.ShutDownSRE);
                SoftwareDiagsHelper.ResetState();
                // The event arguments carry no payload; the agent handles the dispose request by
                // its name and tag.
                EventManagerArgs sreInliteArgs = new EventManagerArgs(null)
                {
                    EventName = "DisposeAgent",
                    Tag = "DisposeSWDiagsAgent"
                };
                _pluginAgent.RaiseEvent("DisposeAgent", this, sreInliteArgs);
            }
            catch(Exception ex)
            {
                // Failures are only logged, so the task from TerminateSoftwareDiagsProcessAsync
                // completes normally.
                logger.Error($"Error while terminating SRE process : {ex.Message}");
            }
        }

        /// <summary>
        /// On Sre Diagnostics plugin close
        /// </summary>
        private void OnSreDiagnosticsPluginStop()
        {
            try
            {
                // Stops the server started in StartPluginService; its result is ignored.
                SoftwareDiagsHelper.StartOrStopWebSocketServer(EWebSocketServerCommand.Stop);
                logger.Info($"Plugin stopped: {ServiceType}");
                ((IPluginManagerExposer)_pluginAgent).PluginManager.PluginsStarted -= PluginManager_PluginsStarted;
                // Detaching the start handler and setting None happen only if the stop call did
                // not throw.
                PluginState = EPluginExecutionState.None;
            }
            catch (Exception ex)
            {
                logger.Error($"Exception occurred while stopping the SRE diagnostics plugin: {ex.Message}");
            }
        }

        /// <summary>
        /// Responsible to construct error message
        /// </summary>
        /// <param name="request">Request parameter to validate the scan request</param>
        /// <param name="errorInfo">Error details of the message</param>
        /// <param name="messageId">Scan message id</param>
        /// <returns>Response message</returns>
        private static MessageResponse GetOnStartErrorMessage(SoftwareScanRequest request, MessageInfo errorInfo, ESoftwareDiagsMessageId messageId)
        {
            // A null request, or one without details, still produces a response with an empty
            // RequestDetails entry.
            RequestDetails requestDetails = new RequestDetails();
            if (request?.RequestDetails != null)
            {
                requestDetails = new RequestDetails
                {
                    RequestId = request.RequestDetails.RequestId,
                    ScanSource = request.RequestDetails.ScanSource
                };
            }

            // Progress is reported as 100 of 100 with a ScanUIStatus command, so the UI treats the
            // error as a finished scan; for example, a null request with CleanFiles gives ScanName
            // "CleanFiles".
            return new MessageResponse
            {
                ResponseData = new SreResponseData
                {
                    ScanName = string.IsNullOrEmpty(request?.ScanID) ? messageId.ToString() : request.ScanID,
                    Command = ESoftwareDiagsCommand.ScanUIStatus.ToString(),
                    MaxValue = 100,
                    CurrValue = 100
                },
                ErrorDetails = new ErrorDetails
                {
                    Code = errorInfo.MessageCode,
                    Description = errorInfo.MessageDescription
                },
                RequestDetails = new List<RequestDetails> { requestDetails },
            };
        }

        /// <summary>
        /// Responsible to run software optimization scan
        /// </summary>
        /// <param name="scanName">MessageId of the scan</param>
        /// <returns>ResponseData for software scan</returns>
        public SreResponseData RunSoftwareOptimizationScan(EApiMessageId scanName)
        {
            // Starts as an empty request so the finally block always has an object, even if an
            // exception comes before the real request is built.
            SoftwareScanRequest request = new SoftwareScanRequest();
            try
            {
                logger.Info($"scan process started by remediation for the message id: {scanName}");

                // Resetting the sreResponseData and a completion signal no scan waited for before a new scan request
                sreResponseData = null;
                waitForScanComplete.Reset();

                // Removing before adding keeps exactly one subscription of the handler, even when
                // an earlier scan left it attached.
                ProgressEvent -= SreScan_ProgressEvent;
                ProgressEvent += SreScan_ProgressEvent;

                // Marks the service busy for remediation in the background; ResetState removes
                // this entry when the scan ends.
                SoftwareDiagsHelper.CentralDataStore.SaveCurrentAppStateAsync(new StateInfo
                {
                    Context = ELaunchContext.BackgroundProcess,
                    CurrentOwner = EScanSource.Remediation,
                    OperationType = EOperationType.SoftwareDiags,
                    IsServiceBusy = true,
                    IsUIBusy = false
                }).GetAwaiter().GetResult();

                // If no progress arrives within the registered limit of 900, the tracker calls
                // SreScanTimeoutResponse, which ends the wait.
                SoftwareDiagsHelper.MessageTracker.Register(EMessageTrackerkey.RemediationScan, SreScanTimeoutResponse, 900);

                request = new SoftwareScanRequest
                {
                    RequestDetails = new RequestDetails
                    {
                        RequestId = Guid.NewGuid().ToString(),
                        ScanSource = EScanSource.Remediation,
                        LaunchContext = ELaunchContext.BackgroundProcess
                    },
                    IsSkipFeatureCheck = true,
                    ScanID = scanName.ToString(),
                    Chatbot = false,
                    TriggerSourceSessionId = CreateGuid.GenerateSessionId(CreateGuid.SessionIdKey.Remediation)
                };
                // Records the job under the new request id before any scan is dispatched.
                HandlerUtilities.AddJobDetails(request.RequestDetails.RequestId, scanName);

                // Each supported scan is started without awaiting; only the
                // ManualRunBoostPerformanceScan case also goes through the helper polling loop.
                switch (scanName)
                {
                    case EApiMessageId.ManualCleanFilesScan:
                        RunCleanFileScanAsync(request);
                        break;
                    case EApiMessageId.ManualTunePerformanceScan:
                        RunTunePerformanceScanAsync(request);
                        break;
                    case EApiMessageId.ManualNetworkOptimizationScan:
                        RunNetworkOptimizationScanAsync(request);
                        break;
                    case EApiMessageId.ManualSecurityScan:
                        RunSecurityScanAsync(request);
                        break;
                    case EApiMessageId.ManualRunBoostPerformanceScan:
                        RunBoostPerformanceScanAsync(request);
                        break;
                    // An unsupported name undoes the busy state and tracker entry at once and
                    // returns null without waiting.
                    default:
                        logger.Info($"Unsupported scan name : {scanName} passed");
                        sreResponseData = null;
                        ResetState();
                        return sreResponseData;
                }

                // Blocks with no timeout of its own; it is released by ResetState, called on
                // completion, cancel, error, tracker timeout or a handler exception.
                waitForScanComplete.WaitOne();
            }
            catch (Exception ex)
            {
                // Setting the event here leaves it signalled, which the Reset at the start of the
                // next scan clears.
                waitForScanComplete.Set();
                logger.Error($"Exception occurred at RunSoftwareOptimizationScan method with message : {ex.Message}");
                sreResponseData = null;
            }
            finally
            {
                // Resetting IsSkipFeatureCheck explicitly to false
                request.IsSkipFeatureCheck = false;
            }
            // Returns the shared field as left by the progress handler, so it can be a completed,
            // cancelled or error report, or null.
            return sreResponseData;
        }

        /// <summary>
        /// Deattach the progress event and set the completed event
        /// </summary>
        private void SreScanTimeoutResponse()
        {
            // Called by the message tracker when progress stops; ending the wait returns whatever
            // report was stored last.
            logger.Error($"Remediation SRE scan progress timeout occurred");
            ResetState();
        }

        /// <summary>
        /// Method to reset the current state of SRE and to deattach progress tracker
        /// </summary>
        private void ResetState()
        {
            // Detaching first stops late progress messages from touching the result after the wait
            // has been released.
            ProgressEvent -= SreScan_ProgressEvent;
            // Blocks until the busy state saved in RunSoftwareOptimizationScan has been removed.
            SoftwareDiagsHelper.CentralDataStore.RemoveCurrentAppStateAsync(EOperationType.SoftwareDiags, EScanSource.Remediation).ConfigureAwait(false).GetAwaiter().GetResult();
            SoftwareDiagsHelper.MessageTracker.UnRegister(EMessageTrackerkey.RemediationScan);
            // Signalled last, so the waiting scan call resumes only after cleanup is done.
            waitForScanComplete.Set();
        }

        /// <summary>
        /// Responsible to populate response details from local db for software scan
        /// </summary>
        /// <param name="scanName">Scan name of software module</param>
        /// <returns>Response data</returns>
        private SreResponseData PopulateSoftwareOptimizationResponseDetails(EApiMessageId scanName)
        {
            // Adds stored figures to the report already held in sreResponseData; that report must
            // not be null here.
            switch (scanName)
            {
                case EApiMessageId.ManualCleanFilesScan:
                    // Takes the clean-files record with the highest Id as the latest result; if
                    // there are none, the report keeps the values SRE sent.
                    CleanFile cleanFiles = SoftwareDiagsHelper.CentralDataStore.GetCleanFilesAsync().GetAsyncResult().OrderByDescending(x => x.Id).FirstOrDefault();
                    if (cleanFiles != null)
                    {
                        sreResponseData.DeletedFiles = cleanFiles.DeletedFiles;
                        sreResponseData.ScannedFiles = cleanFiles.ScannedFiles;
                        sreResponseData.ScannedSpace = cleanFiles.PotentialRecoveryInMB;
                        sreResponseData.SpaceRecovered = cleanFiles.RecoveredStorageInMB;
                    }
                    break;
                case EApiMessageId.ManualTunePerformanceScan:
                    // Same latest-by-Id rule for tune performance records.
                    TunePerformance tunePerformance = SoftwareDiagsHelper.CentralDataStore.GetTunePerformanceAsync().GetAsyncResult().OrderByDescending(x => x.Id).FirstOrDefault();
                    if (tunePerformance != null)
                    {
                        sreResponseData.OptimizationsAvailable = tunePerformance.OptimizationsAvailable;
                        sreResponseData.OptimizationsDone = tunePerformance.OptimizationsDone;
                    }
                    break;
                case EApiMessageId.ManualNetworkOptimizationScan:
                    // Same latest-by-Id rule for network optimization records.
                    OptimizeNetwork optimizeNetwork = SoftwareDiagsHelper.CentralDataStore.GetOptimizeNetworkAsync().GetAsyncResult().OrderByDescending(x => x.Id).FirstOrDefault();
                    if (optimizeNetwork != null)
                    {
                        sreResponseData.OptimizationsAvailable = optimizeNetwork.OptimizationsAvailable;
                        sreResponseData.OptimizationsDone = optimizeNetwork.OptimizationsDone;
                    }
                    break;
                case EApiMessageId.ManualSecurityScan:
                    // The store returns the latest antivirus result directly, so no ordering is
                    // done here.
                    AntiVirus antiVirusLatestScanResult = SoftwareDiagsHelper.CentralDataStore.GetAntiVirusLatestScanResultAsync().GetAsyncResult();
                    if (antiVirusLatestScanResult != null)
                    {
                        // The detected and deleted counts are converted with Convert.ToInt32 to
                        // fit the report's fields.
                        sreResponseData.VirusDetected = Convert.ToInt32(antiVirusLatestScanResult.VirusDetected);
                        sreResponseData.VirusDeleted = Convert.ToInt32(antiVirusLatestScanResult.VirusDeleted);
                        sreResponseData.SpywareDetected = Convert.ToInt32(antiVirusLatestScanResult.SpywareDetected);
                        sreResponseData.SpywareDeleted = Convert.ToInt32(antiVirusLatestScanResult.SpywareDeleted);
                        sreResponseData.RebootRequired = antiVirusLatestScanResult.RebootRequired;
                        sreResponseData.ScannedFiles = antiVirusLatestScanResult.FilesScanned;
                    }
                    break;
                default:
                    // Scan names without stored figures, including the boost scan, give a null
                    // result.
                    sreResponseData = null;
                    break;
            }
            return sreResponseData;
        }

        /// <summary>
        /// Returns true, after a 1000 ms sleep, only when the response carries SreResponseData
        /// whose ScanName is ManualRunBoostPerformanceScan; null and other messages return false at
        /// once.
        /// </summary>
        private static bool HandleBoostPerformanceMessage(MessageResponse responseMessage)
        {
            bool isBoostPerformanceMessage = false;

            if (responseMessage == null)
            {
                return isBoostPerformanceMessage;
            }

            if (responseMessage.ResponseData is SreResponseData sreResponseData)
            {
                if (sreResponseData.ScanName == EApiMessageId.ManualRunBoostPerformanceScan.ToString())
                {
                    Thread.Sleep(1000);
                    isBoostPerformanceMessage = true;
                }
            }

            return isBoostPerformanceMessage;
        }

        /// <summary>
        /// Progress event
        /// </summary>
        public event EventHandler<MessageResponse> ProgressEvent;
    }
}
