/*
 * Starts a two-step flow for a DIY6 request. It builds a launch step and a troubleshoot step, each
 * carrying a command from SoftwareDiagsCommandTable, and hands the list, with this handler's
 * message router, to the flow manager.
 */
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Api
{
    [SupportedOSPlatform("windows")]
    internal class DIY6Api : BaseHandler
    {
        /// <summary>
        /// Static, so all instances share it; it logs only the start of each request.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger(typeof(DIY6Api));
        /// <summary>
        /// Set by the constructor; Invoke passes each new step list to it together with the router
        /// inherited from BaseHandler.
        /// </summary>
        private readonly IFlowManager _flowManager;

        /// <summary>
        /// Parametrized constructor
        /// </summary>
        /// <param name="flowManager"></param>
        public DIY6Api(IFlowManager flowManager, IMessageRouterManager messageRouterManager) :
            base(messageRouterManager)
        {
            _flowManager = flowManager;
        }

        /// <summary>
        /// Invoke the SRE Flow on the request for DIY troubleshooting
        /// </summary>
        /// <param name="message">Command request</param>
        public override void Invoke(BaseCommand message)
        {
            logger.Info($"Execution process initiated for the message id: {message.MessageId} and command: {message.Command}");

            // Both steps get a 300-second timeout. The second step is registered under the
            // ScanFlow step name while carrying the troubleshoot command, so anything that matches
            // steps by name sees it as ScanFlow.
            List<IFlowStep> flowSteps = new()
            {
                // Add request to launch the SRE flow
                new FlowStep(ESreFlowSteps.LaunchSREFlow.ToString(), new BaseCommand()
                {
                    MessageId = SoftwareDiagsCommandTable.DIY6LaunchSreFlowCommand.MessageID,
                    Command = SoftwareDiagsCommandTable.DIY6LaunchSreFlowCommand.Command
                }, timeOutInSeconds: 300),

                // Add request of SRE flow with troubleshoot flowtype
                new FlowStep(ESreFlowSteps.ScanFlow.ToString(), new BaseCommand()
                {
                    MessageId = SoftwareDiagsCommandTable.DIY6TroubleshootFlowCommand.MessageID,
                    Command = SoftwareDiagsCommandTable.DIY6TroubleshootFlowCommand.Command
                }, timeOutInSeconds: 300),
            };

            //Start the flow
            _flowManager.Start(flowSteps, MessageRouter);
        }
    }
}
