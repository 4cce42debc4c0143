/*
 * Routes a diagnostics command from the message router to the SRE process and reports failures to
 * the internal client and the flow manager. ProcessCommand parses the command name, then either
 * launches SRE through LaunchSre or forwards the command through SendCommandToSreProcess. An
 * exception on either path reaches the catch in ProcessCommand, which sends an error response and
 * signals ErrorFromPlugin.
 */
namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    using Diagnostics;
    using DomainModel;
    using Interface;
    using Torritix.DordeTor.Client.Logger;
    using MessageRouter;
    using System;
    using System.Runtime.Versioning;

    [SupportedOSPlatform("windows")]
    internal sealed class FlowApiHelper : IFlowApiHelper
    {
        /// <summary>
        /// Receives step status signals, InProgress or ErrorFromPlugin, as strings.
        /// </summary>
        private readonly IFlowManager _flowManager;
        private readonly ISoftwareDiagsHelper _softwareDiagsHelper;
        private readonly IRequestResponseHelper _requestResponseHelper;
        private readonly ILogger logger = LogManager.GetLogger(typeof(FlowApiHelper));

        public FlowApiHelper(IFlowManager flowManager, ISoftwareDiagsHelper softwareDiagsHelper, IRequestResponseHelper requestResponseHelper)
        {
            _flowManager = flowManager;
            _softwareDiagsHelper = softwareDiagsHelper;
            _requestResponseHelper = requestResponseHelper;
        }

        /// <summary>
        /// Process the command and send to the SRE process
        /// </summary>
        public void ProcessCommand(IMessageRouterManager messageRouterManager, BaseCommand message)
        {
            try
            {
                // Parsing ignores case. An unknown name is dropped with no log and no response,
                // and so is a known command with no case below, such as ScanUIStatus.
                if (Enum.TryParse(message.Command, true, out ESoftwareDiagsCommand command))
                {
                    logger.Info($"Started processing of the command: {message.MessageId} -> {message.Command}");
                    switch (command)
                    {
                        case ESoftwareDiagsCommand.LaunchSRE:
                            LaunchSre(message, messageRouterManager);
                            break;
                        // Scan, Fix, the troubleshoot commands and Recheck all take the same
                        // forwarding path; only Fix gains extra data along it.
                        case ESoftwareDiagsCommand.Scan:
                            SendCommandToSreProcess(messageRouterManager, message);
                            break;
                        case ESoftwareDiagsCommand.Fix:
                            SendCommandToSreProcess(messageRouterManager, message);
                            break;
                        case ESoftwareDiagsCommand.Troubleshoot:
                        case ESoftwareDiagsCommand.TroubleshootNetwork:
                        case ESoftwareDiagsCommand.TroubleshootWireless:
                        case ESoftwareDiagsCommand.TroubleshootWired:
                        case ESoftwareDiagsCommand.Recheck:
                            SendCommandToSreProcess(messageRouterManager, message);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error($"Error occurred in while processing the message: {message.MessageId} -> {message.Command}. {ex.Message}");
                // The response always carries StepExecutionError and the incoming command name,
                // whichever step threw.
                MessageResponse errorResponse = _requestResponseHelper.ConstructErrorResponseMessage(message.Command, SoftwareDiagsMessageInfo.StepExecutionError, EScanSource.Diags);
                messageRouterManager.SendMessageToInternalClient(errorResponse);
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.ErrorFromPlugin.ToString());
            }
        }

        /// <summary>
        /// Method to launch sre
        /// </summary>
        private void LaunchSre(BaseCommand message, IMessageRouterManager messageRouterManager)
        {
            bool isSreInProgress = false;
            // The ref flag reports that an SRE run is already in progress, and the return value
            // reports whether a launch succeeded. The flag is checked first, so a run in progress
            // is reported as progress even when the launch result is false.
            var isSreProcessLaunched = _softwareDiagsHelper.StartSreProcess(messageRouterManager, ref isSreInProgress);
            if (isSreInProgress)
            {
                BaseModel scanStatusCommand = new BaseModel()
                {
                    MessageHeader = new MessageHeader()
                    {
                        MessageID = message.MessageId,
                        Command = ESoftwareDiagsCommand.ScanUIStatus.ToString(),
                    }
                };
                messageRouterManager.SendMessageToInternalClient(_requestResponseHelper.ConstructProgressMessage(scanStatusCommand));
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.InProgress.ToString());
            }
            else if (!isSreProcessLaunched)
            {
                // Reached only when no run is in progress and the launch failed; a fresh
                // successful launch sends nothing and signals nothing from this method.
                logger.Error("Unable to launch the SRE process");
                MessageResponse errorResponse = _requestResponseHelper.ConstructErrorResponseMessage(message.Command, SoftwareDiagsMessageInfo.SreLaunchError, EScanSource.Diags);
                messageRouterManager.SendMessageToInternalClient(errorResponse);
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.ErrorFromPlugin.ToString());
            }
        }

        /// <summary>
        /// Send valid command to sre process
        /// </summary>
        private void SendCommandToSreProcess(IMessageRouterManager messageRouterManager, BaseCommand message)
        {
            // The id sent to SRE comes from GetMessageIdBasedOnFlowType and can differ from the
            // incoming one, so the checks below read the built header.
            BaseModel commandToSre = _requestResponseHelper.ConstructNewExternalCommand(messageRouterManager, _softwareDiagsHelper.GetMessageIdBasedOnFlowType(message.MessageId), message.Command);
            _softwareDiagsHelper.AddLoggedonUserInfoInRequest(commandToSre);

            // Fix alone carries LastScanID, set to the helper's CurrentJobID; this test ignores
            // case, like the parse in ProcessCommand.
            if (string.Equals(message.Command, ESoftwareDiagsCommand.Fix.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                commandToSre.MessageHeader.Message.Add(ESreResponseKeys.LastScanID.ToString(), _softwareDiagsHelper.CurrentJobID);
            }
            // These == tests are case-sensitive against the built header; ExcludeArtifact is set
            // to "True" only for a CleanFiles scan or a DIY13 troubleshoot.
            if ((commandToSre.MessageHeader.MessageID == ESoftwareDiagsMessageId.CleanFiles.ToString() &&
                commandToSre.MessageHeader.Command == ESoftwareDiagsCommand.Scan.ToString()) ||
                (commandToSre.MessageHeader.MessageID == ESoftwareDiagsMessageId.DIY13.ToString() &&
                commandToSre.MessageHeader.Command == ESoftwareDiagsCommand.Troubleshoot.ToString()))
            {
                commandToSre.MessageHeader.Message.Add(ESreResponseKeys.ExcludeArtifact.ToString(), bool.TrueString);
            }
            // An exception while building or sending propagates to ProcessCommand, which turns it
            // into an error response.
            messageRouterManager.SendMessageToExternalClient(commandToSre);
            logger.Info($"Request sent to the client: {commandToSre.MetaData.Target} " +
                $"for processing command : {commandToSre.MessageHeader.MessageID} -> {commandToSre.MessageHeader.Command}");
        }
    }
}
