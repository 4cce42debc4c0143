/*
 * Starts the DIY 13 flow with a fixed two-step table: a launch step, then the DIY 13 troubleshoot
 * command, each with a 300 second timeout. No feature or entitlement check applies, so both steps
 * are always included. The incoming message only feeds the log line written after the flow
 * manager's Start returns.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;
using Torritix.DordeTor.Client.Diagnostics;
using System.Collections.Generic;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Api
{

    using System.Runtime.Versioning;

    /// <summary>
    /// Handler class for DIY 13 Api process
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class DIY13Api : BaseHandler
    {
        private readonly IFlowManager _flowManager;
        private static readonly ILogger logger = LogManager.GetLogger(typeof(DIY13Api));

        /// <summary>
        /// Constructor of DIY13Api class
        /// </summary>
        /// <param name="flowManager"></param>
        /// <param name="messageRouterManager"></param>
        public DIY13Api(IFlowManager flowManager, IMessageRouterManager messageRouterManager) : base(messageRouterManager)
        {
            _flowManager = flowManager;
        }

        /// <summary>
        /// Invoke method to handle command
        /// </summary>
        /// <param name="message"></param>
        public override void Invoke(BaseCommand message)
        {

            // The second step carries the DIY 13 troubleshoot command under the ScanFlow step
            // name, and the list order puts it after the launch step.
            var flowStepTable = new List<IFlowStep>
            {
                new FlowStep(ESreFlowSteps.LaunchSREFlow.ToString(),
                    new BaseCommand
                    {
                        MessageId = SoftwareDiagsCommandTable.DIY13LaunchSreFlowCommand.MessageID,
                        Command = SoftwareDiagsCommandTable.DIY13LaunchSreFlowCommand.Command
                    }, 300),
                    new FlowStep(ESreFlowSteps.ScanFlow.ToString(),
                    new BaseCommand
                    {
                        MessageId = SoftwareDiagsCommandTable.DIY13TroubleshootFlowCommand.MessageID,
                        Command = SoftwareDiagsCommandTable.DIY13TroubleshootFlowCommand.Command
                    }, 300),
            };

            // Start receives this handler's MessageRouter; there is no try/catch, so a failure
            // here reaches the caller and the log line below is not written.
            _flowManager.Start(flowStepTable, MessageRouter, false);

            logger.Info($"Execution process initiated for the message id: {message.MessageId} and command: {message.Command}");
        }
    }
}
