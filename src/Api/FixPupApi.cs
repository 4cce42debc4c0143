/*
 * Starts the Fix PUP flow when the PupFix feature is allowed. A security launch step is always
 * built. The Pup fix step is added and the flow started only if the feature check passes or is
 * skipped. Otherwise nothing is started and a not-entitled error goes back to the internal client.
 * The scan request held by the diagnostics helper decides whether the check is skipped.
 */
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Api
{
    /// <summary>
    /// Handles commands to run the Fix PUP flow.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal class FixPupApi : BaseHandler
    {
        private readonly ILogger logger = LogManager.GetLogger(typeof(FixPupApi));
        private readonly IFlowManager _flowManager;
        private readonly ISoftwareDiagsHelper _softwareDiagsHelper;
        private readonly IRequestResponseHelper _requestResponseHelper;

        /// <summary>
        /// Parameterized constructor.
        /// </summary>
        /// <param name="flowManager"></param>
        /// <param name="softwareDiagsHelper"></param>
        /// <param name="messageRouterManager"></param>
        /// <param name="requestResponseHelper"></param>
        public FixPupApi(IFlowManager flowManager, ISoftwareDiagsHelper softwareDiagsHelper, IMessageRouterManager messageRouterManager, IRequestResponseHelper requestResponseHelper) :
            base(messageRouterManager)
        {
            _flowManager = flowManager;
            _softwareDiagsHelper = softwareDiagsHelper;
            _requestResponseHelper = requestResponseHelper;
        }

        /// <summary>
        /// Initiates the Fix PUP Flow.
        /// </summary>
        /// <param name="message">Command request.</param>
        public override void Invoke(BaseCommand message)
        {
            // The launch step is built before the entitlement check, so on the refused path it is
            // created but never started.
            List<IFlowStep> flowSteps = new()
            {
                // Add request of SRE flow with security flowtype
                new FlowStep(ESreFlowSteps.LaunchSREFlow.ToString(), new BaseCommand()
                {
                    MessageId = SoftwareDiagsCommandTable.SecurityLaunchSreFlowCommand.MessageID,
                    Command = SoftwareDiagsCommandTable.SecurityLaunchSreFlowCommand.Command
                }, timeOutInSeconds: 300)
            };

            // Short-circuit order matters: when IsSkipFeatureCheck is true, GetFeatureState is not
            // called at all. The policy manager argument is null here, whereas the network handler
            // passes the helper's PolicyManager.
            if (_softwareDiagsHelper.SoftwareScanRequest.IsSkipFeatureCheck || _softwareDiagsHelper.GetFeatureState(EFeatureName.PupFix, null))
            {
                // nameof yields the literal text FixPupFlow as the step name, a string built at
                // compile time. The fix step also gets a 300-second timeout.
                flowSteps.Add(new FlowStep
                    (nameof(ESreFlowSteps.FixPupFlow),
                    new BaseCommand()
                    {
                        MessageId = SoftwareDiagsCommandTable.SecurityPupFixFlowCommand.MessageID,
                        Command = SoftwareDiagsCommandTable.SecurityPupFixFlowCommand.Command
                    },
                timeOutInSeconds: 300)
                );

                // Logged only on the entitled path, just before Start.
                logger.Info($"Execution process initiated for the message id: {message.MessageId} and command: {message.Command}");

                //Start the flow
                _flowManager.Start(flowSteps, MessageRouter);
            }
            else
            {
                logger.Error($"Unable to process command {SoftwareDiagsCommandTable.SecurityPupFixFlowCommand.MessageID} " +
                    $"-> {SoftwareDiagsCommandTable.SecurityPupFixFlowCommand.Command} beacuse the feature {EFeatureName.PupFix} is not entitled to run");

                // The error names the incoming command and carries FeatureNotEntitledError. It
                // uses the InternalClient scan source and the empty request id that
                // ConstructErrorResponseMessage defaults to.
                MessageRouter.SendMessageToInternalClient(_requestResponseHelper.ConstructErrorResponseMessage(message.Command, SoftwareDiagsMessageInfo.FeatureNotEntitledError));
            }
        }

    }
}
