/*
 * Starts a two-step flow through the injected flow manager with the base handler's message router.
 * The first step reuses the DIY1 launch entry from the command table. The second step takes the
 * DIY20 recheck command and is named with the TroubleshootFlow value. The incoming message does
 * not affect the steps.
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
    /// Declared without an access modifier, which for a top-level class means internal, the same
    /// access as the other handlers here.
    /// </summary>
    [SupportedOSPlatform("windows")]
    class DIY20RecheckApi : BaseHandler
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(DIY20RecheckApi));

        private readonly IFlowManager _flowManager;
        public DIY20RecheckApi(IFlowManager flowManager, IMessageRouterManager messageRouterManager) : base(messageRouterManager)
        {
            _flowManager = flowManager;
        }

        public override void Invoke(BaseCommand message)
        {
            List<IFlowStep> diy20Flow = new()
            {
                new FlowStep(ESreFlowSteps.LaunchSREFlow.ToString(),new BaseCommand{MessageId = SoftwareDiagsCommandTable.DIY1LaunchSreFlowCommand.MessageID,Command = SoftwareDiagsCommandTable.DIY1LaunchSreFlowCommand.Command},300),// Launch SRE
                new FlowStep(ESreFlowSteps.TroubleshootFlow.ToString(),new BaseCommand{MessageId = SoftwareDiagsCommandTable.DIY20RecheckFlowCommand.MessageID,Command = SoftwareDiagsCommandTable.DIY20RecheckFlowCommand.Command},300),

            };

            // The message's id and command are read only for this entry, after Start has returned.
            _flowManager.Start(diy20Flow, MessageRouter, false);
            logger.Info("Execution process initiated for the message id: " + message.MessageId + " and command: " + message.Command);
        }
    }
}
