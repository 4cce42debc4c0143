/*
 * Builds a two-step flow on each command and starts it through the injected flow manager with the
 * base handler's message router. The first step uses the DIY5 launch entry. The second uses the
 * DIY5 wireless troubleshoot entry under the ScanFlow step name. The incoming message's id and
 * command are only logged, after Start.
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
    internal class DIY5Api: BaseHandler
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(DIY5Api));
        private readonly IFlowManager _flowManager;

        public DIY5Api(IFlowManager flowManager, IMessageRouterManager messageRouterManager) : base(messageRouterManager)
        {
            _flowManager = flowManager;
        }

        public override void Invoke(BaseCommand message)
        {
            // The launch step comes first. Each step's BaseCommand is newly created with MessageId
            // and Command copied from the table, and each step passes 300.
            List<IFlowStep> troubleshootFlow = new()
            {
                new FlowStep(ESreFlowSteps.LaunchSREFlow.ToString(), new BaseCommand { MessageId = SoftwareDiagsCommandTable.DIY5LaunchSreFlowCommand.MessageID, Command = SoftwareDiagsCommandTable.DIY5LaunchSreFlowCommand.Command }, 300), // Launch SRE
                new FlowStep(ESreFlowSteps.ScanFlow.ToString(),new BaseCommand{MessageId = SoftwareDiagsCommandTable.DIY5TroubleshootWirelessFlowCommand.MessageID,Command = SoftwareDiagsCommandTable.DIY5TroubleshootWirelessFlowCommand.Command},300),// DIY5 troubleshoot Flow
            };

            _flowManager.Start(troubleshootFlow, MessageRouter, false);
            logger.Info("Execution process initiated for the message id: " + message.MessageId + " and command: " + message.Command);
        }
    }
}
