/*
 * Starts the network optimization flow with a launch step, then an optional scan step and an
 * optional fix step. Each optional step is added only when its entitlement check passes or the
 * scan request says to skip checks. The two checks are independent, so a fix step can be added
 * without a scan step. The flow is started even when only the launch step remains.
 */
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Api
{
    /// <summary>
    /// Handles commands to run the flow.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class OptimizeNetworkApi : BaseHandler
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(OptimizeNetworkApi));
        private readonly IFlowManager _flowManager;
        private readonly ISoftwareDiagsHelper _softwareDiagsHelper;

        /// <summary>
        /// Parametrized constructor
        /// </summary>
        /// <param name="flowManager"></param>
        /// <param name="softwareDiagsHelper"></param>
        /// <param name="messageRouterManager"></param>
        public OptimizeNetworkApi(IFlowManager flowManager, IMessageRouterManager messageRouterManager, ISoftwareDiagsHelper softwareDiagsHelper) :
            base(messageRouterManager)
        {
            _flowManager = flowManager;
            _softwareDiagsHelper = softwareDiagsHelper;
        }

        /// <summary>
        /// Invoke the SRE Flow on the request for Network troubleshooting
        /// </summary>
        /// <param name="message">Command request</param>
        public override void Invoke(BaseCommand message)
        {
            logger.Info("Request received for the command: OptimizeNetwork - " + message.Command);
            List<IFlowStep> flowSteps = new()
            {
                // Add request of SRE flow with network flowtype
                new FlowStep(ESreFlowSteps.LaunchSREFlow.ToString(), new BaseCommand()
                {
                    MessageId = SoftwareDiagsCommandTable.OptimizeNetworkLaunchSreFlowCommand.MessageID,
                    Command = SoftwareDiagsCommandTable.OptimizeNetworkLaunchSreFlowCommand.Command
                }, timeOutInSeconds: 300)
            };

            // Read once and passed to the scan feature check; the fix check takes only the feature
            // name.
            IPolicyManager policyManager = _softwareDiagsHelper.PolicyManager;
            // When IsSkipFeatureCheck is true, the policy-based check is never evaluated. Both
            // results are logged before any step is added.
            bool canRunScanFlow = _softwareDiagsHelper.SoftwareScanRequest.IsSkipFeatureCheck || 
                _softwareDiagsHelper.GetFeatureState(EFeatureName.OptimizeNetwork, policyManager);
            logger.Info($"Can execute {SoftwareDiagsCommandTable.OptimizeNetworkScanFlowCommand.MessageID} -> {SoftwareDiagsCommandTable.OptimizeNetworkScanFlowCommand.Command}: {canRunScanFlow}");

            // Example: with IsSkipFeatureCheck false, OptimizeNetwork enabled and
            // OptimizeNetworkFix not entitled, the list ends as launch then scan, two steps in
            // all.
            bool canRunFixFlow = _softwareDiagsHelper.SoftwareScanRequest.IsSkipFeatureCheck || 
                _softwareDiagsHelper.CheckForFixEntitlement(EFeatureName.OptimizeNetworkFix);
            logger.Info($"Can execute {SoftwareDiagsCommandTable.OptimizeNetworkFixFlowCommand.MessageID} -> {SoftwareDiagsCommandTable.OptimizeNetworkFixFlowCommand.Command}: {canRunFixFlow}");

            //Network scan step
            if (canRunScanFlow)
            {
                flowSteps.Add
                (
                    // Add request of SRE flow with network flowtype
                    new FlowStep(ESreFlowSteps.ScanFlow.ToString(), new BaseCommand()
                    {
                        MessageId = SoftwareDiagsCommandTable.OptimizeNetworkScanFlowCommand.MessageID,
                        Command = SoftwareDiagsCommandTable.OptimizeNetworkScanFlowCommand.Command
                    }, timeOutInSeconds: 300)
                );
            }

            //Network fix step
            if (canRunFixFlow)
            {
                // The fix step gets a 900-second timeout, three times the 300 seconds given to the
                // launch and scan steps, and it is always appended last.
                flowSteps.Add
                (
                    // Add request of SRE flow with network flowtype
                    new FlowStep(ESreFlowSteps.FixFlow.ToString(), new BaseCommand()
                    {
                        MessageId = SoftwareDiagsCommandTable.OptimizeNetworkFixFlowCommand.MessageID,
                        Command = SoftwareDiagsCommandTable.OptimizeNetworkFixFlowCommand.Command
                    }, timeOutInSeconds: 900)
                );
            }

            //Start the flow
            _flowManager.Start(flowSteps, MessageRouter);
            // Logged after Start returns, whereas DIY6Api logs on entry; the log above records
            // only the command.
            logger.Info($"Execution process initiated for the message id: {message.MessageId} and command: {message.Command}");
        }
    }
}
