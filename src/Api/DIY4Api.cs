/*
 * Builds a two-step flow on each incoming command and starts it through the injected flow manager,
 * with the base handler's message router. Both steps use DIY4 entries from the command table: a
 * launch command, followed by a troubleshoot command named with the ScanFlow value. The incoming
 * message is logged after Start returns.
 */
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;
using Torritix.DordeTor.Client.Utilities.FlowStepsHelper;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Api
{
    [SupportedOSPlatform("windows")]
    internal class DIY4Api: BaseHandler
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(DIY4Api));
        private readonly IFlowManager _flowManager;
        public DIY4Api(IFlowManager flowManager, IMessageRouterManager messageRouterManager): base(messageRouterManager)
        {
            _flowManager = flowManager;
        }

        public override void Invoke(BaseCommand message)
        {
            // Each step holds a newly built BaseCommand with MessageId and Command copied from its
            // table entry, plus the value 300. The launch step is listed ahead of the troubleshoot
            // step.
            List<IFlowStep> troubleshootFlow = new()
            {
                new FlowStep(ESreFlowSteps.LaunchSREFlow.ToString(), new BaseCommand { MessageId = SoftwareDiagsCommandTable.DIY4LaunchSreFlowCommand.MessageID, Command = SoftwareDiagsCommandTable.DIY4LaunchSreFlowCommand.Command }, 300), // Launch SRE
                new FlowStep(ESreFlowSteps.ScanFlow.ToString(),new BaseCommand{MessageId = SoftwareDiagsCommandTable.DIY4TroubleshootFlowCommand.MessageID,Command = SoftwareDiagsCommandTable.DIY4TroubleshootFlowCommand.Command},300),// DIY4 Troubleshoot Flow
            };

            _flowManager.Start(troubleshootFlow, MessageRouter, false);
            logger.Info("Execution process initiated for the message id: " + message.MessageId + " and command: " + message.Command);
        }
    }
}
