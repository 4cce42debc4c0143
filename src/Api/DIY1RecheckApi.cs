/*
 * Starts a one-step recheck flow through the injected flow manager whenever a command arrives,
 * using the message router held by the base handler. The step's command is copied from the command
 * table's DIY1 recheck entry, so the incoming message only feeds the log line.
 */
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Utilities.FlowStepsHelper;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Api
{
    [SupportedOSPlatform("windows")]
    internal class DIY1RecheckApi: BaseHandler
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(DIY1RecheckApi));
        private readonly IFlowManager _flowManager;
        
        public DIY1RecheckApi(IMessageRouterManager messageRouterManager, IFlowManager flowManager) : base(messageRouterManager)
        {
            _flowManager = flowManager;
        }

        public override void Invoke(BaseCommand message)
        {
            // The entry is logged before Start is called, so it is written even if starting the
            // flow throws.
            logger.Info("Execution process initiated for the message id: " + message.MessageId + " and command: " + message.Command);
            List<IFlowStep> recheckFlow = new()
            {
                new FlowStep(ESreFlowSteps.RecheckFlow.ToString(),new BaseCommand { MessageId = SoftwareDiagsCommandTable.DIY1RecheckCommand.MessageID, Command = SoftwareDiagsCommandTable.DIY1RecheckCommand.Command },300),// Recheck Flow
            };

            _flowManager.Start(recheckFlow, MessageRouter, false);
        }
    }
}
