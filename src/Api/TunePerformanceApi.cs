using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Api
{
    /// <summary>
    /// Handles commands to run the flow.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class TunePerformanceApi : BaseHandler
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(TunePerformanceApi));
        private readonly IFlowManager _flowManager;
        private readonly ISoftwareDiagsHelper _softwareDiagsHelper;

        /// <summary>
        /// Parametrized constructor
        /// </summary>
        /// <param name="flowManager"></param>
        /// <param name="softwareDiagsHelper"></param>
        /// <param name="messageRouterManager"></param>
        public TunePerformanceApi(IFlowManager flowManager, IMessageRouterManager messageRouterManager, ISoftwareDiagsHelper softwareDiagsHelper):
            base(messageRouterManager)
        {
            _flowManager = flowManager;
            _softwareDiagsHelper = softwareDiagsHelper;
        }

        /// <summary>
        /// Invoke the SRE Flow on the request for Tune performance
        /// </summary>
        /// <param name="message">Command request</param>
        public override void Invoke(BaseCommand message)
        {
            // The launch step is always present. If both checks fail, the flow still starts with
            // only this step.
            List<IFlowStep> flowSteps = new()
            {
                // Add request of SRE flow with Tune performance flow type
                new FlowStep(ESreFlowSteps.LaunchSREFlow.ToString(), new BaseCommand()
                {
                    MessageId = SoftwareDiagsCommandTable.TunePerformanceLaunchSreFlowCommand.MessageID,
                    Command = SoftwareDiagsCommandTable.TunePerformanceLaunchSreFlowCommand.Command
                }, timeOutInSeconds: 300)
            };

            // The same policy manager is used for both checks. The fix check is GetFeatureState on
            // PerformanceFix, not CheckForFixEntitlement as in the network handler.
            IPolicyManager policyManager = _softwareDiagsHelper.PolicyManager;
            // Scan step
            bool canRunScanFlow = _softwareDiagsHelper.SoftwareScanRequest.IsSkipFeatureCheck || 
                _softwareDiagsHelper.GetFeatureState(EFeatureName.Performance, policyManager);
            logger.Info($"Can execute {SoftwareDiagsCommandTable.TunePerformanceScanFlowCommand.MessageID} -> {SoftwareDiagsCommandTable.TunePerformanceScanFlowCommand.Command}: {canRunScanFlow}");

            // Fix step
            bool canRunFixFlow = _softwareDiagsHelper.SoftwareScanRequest.IsSkipFeatureCheck || 
                _softwareDiagsHelper.GetFeatureState(EFeatureName.PerformanceFix, policyManager);
            logger.Info($"Can execute {SoftwareDiagsCommandTable.TunePerformanceFixFlowCommand.MessageID} -> {SoftwareDiagsCommandTable.TunePerformanceFixFlowCommand.Command}: {canRunFixFlow}");

            // Scan and fix are gated on their own, so a fix step can run without a scan step. When
            // both are added, the scan runs first.
            if (canRunScanFlow)
            {
                flowSteps.Add
                (
                    // Add request of SRE flow with Tune performance flow type
                    new FlowStep(ESreFlowSteps.ScanFlow.ToString(), new BaseCommand()
                    {
                        MessageId = SoftwareDiagsCommandTable.TunePerformanceScanFlowCommand.MessageID,
                        Command = SoftwareDiagsCommandTable.TunePerformanceScanFlowCommand.Command
                    }, timeOutInSeconds: 300)
                );
            }

            if (canRunFixFlow)
            {
                // The fix step gets 600 seconds, twice the 300 given to the other steps.
                flowSteps.Add
                (
                    // Add request of SRE flow with Tune performance flow type
                    new FlowStep(ESreFlowSteps.FixFlow.ToString(), new BaseCommand()
                    {
                        MessageId = SoftwareDiagsCommandTable.TunePerformanceFixFlowCommand.MessageID,
                        Command = SoftwareDiagsCommandTable.TunePerformanceFixFlowCommand.Command
                    }, timeOutInSeconds: 600)
                );
            }

            //Start the flow
            _flowManager.Start(flowSteps, MessageRouter);
            // Logged after Start returns.
            logger.Info($"Execution process initiated for the message id: {message.MessageId} and command: {message.Command}");
        }
    }
}
