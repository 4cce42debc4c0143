/*
 * Starts the security scan flow. The remediation processor supplies the whole step list, which
 * this handler passes unchanged, with its message router, to the flow manager and then logs.
 * Unlike the Fix PUP and network handlers, it does no entitlement check and builds no steps.
 */
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Api
{
    /// <summary>
    /// Handles commands to run the security scan flow.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class SecurityApi : BaseHandler
    {
        private readonly ILogger logger = LogManager.GetLogger(typeof(SecurityApi));
        private readonly IFlowManager _flowManager;
        private readonly ISoftwareRemediationProcessor _softwareRemediationProcessor;

        /// <summary>
        /// Parameterized constructor.
        /// </summary>
        /// <param name="flowManager"></param>
        /// <param name="messageRouterManager"></param>
        /// <param name="softwareRemediationProcessor"></param>
        public SecurityApi(IFlowManager flowManager, IMessageRouterManager messageRouterManager, ISoftwareRemediationProcessor softwareRemediationProcessor) :
            base(messageRouterManager)
        {
            _flowManager = flowManager;
            _softwareRemediationProcessor = softwareRemediationProcessor;
        }

        /// <summary>
        /// Initiates the Security scan Flow.
        /// </summary>
        /// <param name="message">Command request.</param>
        public override void Invoke(BaseCommand message)
        {
            // SecurityApiFlowSteps alone decides which steps run and their timeouts; the incoming
            // message is used only for logging.
            List<IFlowStep> flowSteps = _softwareRemediationProcessor.SecurityApiFlowSteps();

            //Start the flow
            _flowManager.Start(flowSteps, MessageRouter);

            // Logged after Start returns, so an exception thrown inside Start skips this entry.
            logger.Info($"Execution process initiated for the message id: {message.MessageId} and command: {message.Command}");
        }
    }
}
