/*
 * Builds and starts the Clean Files flow: an unconditional launch step, then a scan step and a fix
 * step, each included only when its check passes. Both checks are computed up front from the
 * shared diagnostics helper, as the request's IsSkipFeatureCheck flag or else the policy manager's
 * state for the feature. The list then goes to the flow manager with this handler's MessageRouter,
 * and the incoming message is used only for the closing log line.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;
using Torritix.DordeTor.Client.Diagnostics;
using System.Collections.Generic;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Api
{

    using System.Runtime.Versioning;

    [SupportedOSPlatform("windows")]
    internal class CleanFilesApi : BaseHandler
    {

        private readonly IFlowManager _flowManager;
        private readonly ISoftwareDiagsHelper _softwareDiagsHelper;
        private readonly ILogger logger = LogManager.GetLogger(typeof(CleanFilesApi));
        public CleanFilesApi(IFlowManager flowManager, IMessageRouterManager messageRouterManager, ISoftwareDiagsHelper softwareDiagsHelper) : base(messageRouterManager)
        {
            _flowManager = flowManager;
            _softwareDiagsHelper = softwareDiagsHelper;
        }
        public override void Invoke(BaseCommand message)
        {
            // The launch step always leads the table, with a 300 second timeout.
            var flowStepTable = new List<IFlowStep>
            {
                new FlowStep(ESreFlowSteps.LaunchSREFlow.ToString(),
                    new BaseCommand
                    {
                        MessageId = SoftwareDiagsCommandTable.CleanFilesLaunchSreFlowCommand.MessageID,
                        Command = SoftwareDiagsCommandTable.CleanFilesLaunchSreFlowCommand.Command
                    }, 300)
            };

            var policyManager = _softwareDiagsHelper.PolicyManager;

            // When IsSkipFeatureCheck is true the short-circuit skips GetFeatureState, so the
            // policy manager is not consulted for either check.
            var canExecuteCleanFilesScanFlow = _softwareDiagsHelper.SoftwareScanRequest.IsSkipFeatureCheck 
                || _softwareDiagsHelper.GetFeatureState(EFeatureName.SoftwareScanCleanFiles, policyManager);

            logger.Info($"Can execute {SoftwareDiagsCommandTable.CleanFilesScanFlowCommand.MessageID} -> " +
                $"{SoftwareDiagsCommandTable.CleanFilesScanFlowCommand.Command}: {canExecuteCleanFilesScanFlow}");

            // The fix step uses the same rule as the scan step, with no separate entitlement
            // check, so a true skip flag admits both steps.
            var canExecuteCleanFilesFixFlow = _softwareDiagsHelper.SoftwareScanRequest.IsSkipFeatureCheck 
                || _softwareDiagsHelper.GetFeatureState(EFeatureName.SoftwareRemediationOnCleanFiles, policyManager);

            logger.Info($"Can execute {SoftwareDiagsCommandTable.CleanFilesFixFlowCommand.MessageID} -> " +
                $"{SoftwareDiagsCommandTable.CleanFilesFixFlowCommand.Command}: {canExecuteCleanFilesFixFlow}");

            // Example: scan allowed and fix denied gives LaunchSREFlow then ScanFlow; both denied
            // leaves only LaunchSREFlow, which is still started.
            if (canExecuteCleanFilesScanFlow)
            {
                flowStepTable.Add(new FlowStep(ESreFlowSteps.ScanFlow.ToString(),
                    new BaseCommand
                    {
                        MessageId = SoftwareDiagsCommandTable.CleanFilesScanFlowCommand.MessageID,
                        Command = SoftwareDiagsCommandTable.CleanFilesScanFlowCommand.Command
                    }, 300));
            }

            if (canExecuteCleanFilesFixFlow)
            {
                // The fix step is named FixFlow and gets 900 seconds, three times the launch and
                // scan timeouts.
                flowStepTable.Add(new FlowStep(ESreFlowSteps.FixFlow.ToString(),
                    new BaseCommand
                    {
                        MessageId = SoftwareDiagsCommandTable.CleanFilesFixFlowCommand.MessageID,
                        Command = SoftwareDiagsCommandTable.CleanFilesFixFlowCommand.Command
                    }, 900));
            }

            _flowManager.Start(flowStepTable, MessageRouter, false);

            // Written only after Start returns without throwing; there is no exception handling
            // here, so a throw from any call above reaches the caller and skips this line.
            logger.Info($"Execution process initiated for the message id: {message.MessageId} and command: {message.Command}");
        }
    }
}
