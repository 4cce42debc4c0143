/*
 * Responds to a command by starting a single-step flow through the injected flow manager, with the
 * base handler's message router. No launch step comes ahead of it. The only step carries the wired
 * troubleshoot command from the command table, under the TroubleshootFlow step name.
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
    internal class DIY1WiredApi: BaseHandler
    {

        private static readonly ILogger logger = LogManager.GetLogger(typeof(DIY1WiredApi));
        private readonly IFlowManager _flowManager;

        public DIY1WiredApi(IFlowManager flowManager, IMessageRouterManager messageRouterManager) : base(messageRouterManager)
        {
            _flowManager = flowManager;
        }

        public override void Invoke(BaseCommand message)
        {
            List<IFlowStep> wiredFlow = new()
            {
                new FlowStep(ESreFlowSteps.TroubleshootFlow.ToString(),new BaseCommand { MessageId = SoftwareDiagsCommandTable.DIY1TroubleshootWiredFlowCommand.MessageID, Command = SoftwareDiagsCommandTable.DIY1TroubleshootWiredFlowCommand.Command},300), // Troubleshoot Wired
            };

            _flowManager.Start(wiredFlow, MessageRouter, false);
            // The incoming message is read only here, after Start has returned, so its id and
            // command have no effect on which flow runs.
            logger.Info("Execution process initiated for the message id: " + message.MessageId + " and command: " + message.Command);
        }
    }
}
