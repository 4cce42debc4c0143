/*
 * Starts a two-step flow through the injected flow manager when a command arrives, using the base
 * handler's message router. The launch step reuses the DIY1 launch entry from the command table.
 * The second step carries the DIY20 troubleshoot command. The incoming message is only logged,
 * after Start returns.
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
    /// <summary>
    /// Class to handle DIY 20 API requests.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class DIY20Api: BaseHandler
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(DIY20Api));

        private readonly IFlowManager _flowManager;
        public DIY20Api(IFlowManager flowManager, IMessageRouterManager messageRouterManager): base(messageRouterManager)
        {
            _flowManager = flowManager;
        }
        public override void Invoke(BaseCommand message)
        {
            // Both steps wrap new BaseCommand objects whose MessageId and Command are copied from
            // the table, and both pass 300. The list order puts the launch step ahead of the
            // troubleshoot step.
            List<IFlowStep> diy20Flow = new()
            {
                new FlowStep(ESreFlowSteps.LaunchSREFlow.ToString(),new BaseCommand{MessageId = SoftwareDiagsCommandTable.DIY1LaunchSreFlowCommand.MessageID,Command = SoftwareDiagsCommandTable.DIY1LaunchSreFlowCommand.Command},300),
                new FlowStep(ESreFlowSteps.TroubleshootFlow.ToString(),new BaseCommand{MessageId = SoftwareDiagsCommandTable.DIY20TroubleshootFlowCommand.MessageID,Command = SoftwareDiagsCommandTable.DIY20TroubleshootFlowCommand.Command},300),

            };

            _flowManager.Start(diy20Flow, MessageRouter, false);
            logger.Info("Execution process initiated for the message id: " + message.MessageId + " and command: " + message.Command);
        }
    }
}
