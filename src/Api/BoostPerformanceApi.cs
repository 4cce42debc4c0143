/*
 * Builds and starts the Boost Performance flow: a fixed launch step followed by clean-files and
 * tune-performance scan and fix steps, each included only when its own check passes. Invoke
 * assembles the step list through AddFlowStep, advances the shared BoostPerformanceInfo stage,
 * then hands the list and this handler's MessageRouter to the flow manager. AddFlowStep decides
 * each step: fix steps depend on the helper's fix entitlement, scan steps on the request's skip
 * flag or the policy feature state. Any exception while building or starting signals the flow as
 * failed and clears the helper's state and BoostPerformanceInfo.
 */
using System;
using System.Collections.Generic;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.MessageRouter.Handler;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Api
{

    using System.Runtime.Versioning;

    [SupportedOSPlatform("windows")]
    internal class BoostPerformanceApi : BaseHandler
    {

        /// <summary>
        /// Flow engine that receives the assembled step list, and is signalled Failed when Invoke
        /// throws.
        /// </summary>
        private readonly IFlowManager _flowManager;
        /// <summary>
        /// Shared diagnostics state that supplies the policy manager, the entitlement and feature
        /// checks, the scan request and BoostPerformanceInfo, and is reset on failure.
        /// </summary>
        private readonly ISoftwareDiagsHelper _softwareDiagsHelper;
        private readonly ILogger logger = LogManager.GetLogger(typeof(BoostPerformanceApi));
        public BoostPerformanceApi(IFlowManager flowManager, IMessageRouterManager messageRouterManager, ISoftwareDiagsHelper softwareDiagsHelper) : base(messageRouterManager)
        {
            _flowManager = flowManager;
            _softwareDiagsHelper = softwareDiagsHelper;
        }

        public override void Invoke(BaseCommand message)
        {
            try
            {
                // The launch step is always first and unconditional; it reuses the clean-files
                // launch command with a 300 second timeout, the third FlowStep argument, which
                // AddFlowStep calls timeOutInSeconds.
                var flowStepTable = new List<IFlowStep>
                {
                    new FlowStep(ESreFlowSteps.LaunchSREFlow.ToString(), new BaseCommand
                    {
                        MessageId = SoftwareDiagsCommandTable.CleanFilesLaunchSreFlowCommand.MessageID,
                        Command = SoftwareDiagsCommandTable.CleanFilesLaunchSreFlowCommand.Command
                    }, 300)
                };

                // Each AddFlowStep call appends at most one step, so the list keeps the call
                // order: with every check passing the table is LaunchSREFlow, ScanFlow (clean
                // files), CleanFilesFixFlow, ScanFlow (tune performance), TunePerformanceFixFlow;
                // with none passing, only the launch step is started.
                AddFlowStep(flowStepTable, _softwareDiagsHelper, EFeatureName.SoftwareScanCleanFiles,
                    ESreFlowSteps.ScanFlow, SoftwareDiagsCommandTable.CleanFilesScanFlowCommand.MessageID,
                    SoftwareDiagsCommandTable.CleanFilesScanFlowCommand.Command, 300);

                // The clean-files fix step gets 900 seconds, three times the scan timeouts.
                AddFlowStep(flowStepTable, _softwareDiagsHelper, EFeatureName.SoftwareRemediationOnCleanFiles,
                    ESreFlowSteps.CleanFilesFixFlow,
                    SoftwareDiagsCommandTable.CleanFilesFixFlowCommand.MessageID, SoftwareDiagsCommandTable.CleanFilesFixFlowCommand.Command,
                    900);

                //Tune Performance Scan Flow
                AddFlowStep(flowStepTable, _softwareDiagsHelper, EFeatureName.SoftwareScanTunePerformance,
                    ESreFlowSteps.ScanFlow, SoftwareDiagsCommandTable.TunePerformanceScanFlowCommand.MessageID,
                    SoftwareDiagsCommandTable.TunePerformanceScanFlowCommand.Command, 300);

                // The tune-performance fix step gets 600 seconds, between the scan and clean-files
                // fix timeouts.
                AddFlowStep(flowStepTable, _softwareDiagsHelper, EFeatureName.SoftwareRemediationOnTunePerformance,
                    ESreFlowSteps.TunePerformanceFixFlow, SoftwareDiagsCommandTable.TunePerformanceFixFlowCommand.MessageID,
                    SoftwareDiagsCommandTable.TunePerformanceFixFlowCommand.Command, 600);

                // The stage advances before the flow starts; when BoostPerformanceInfo is null the
                // call is skipped.
                _softwareDiagsHelper.BoostPerformanceInfo?.AdvanceNextStage();
                logger.Info("Scans started for Boost Performance");
                _flowManager.Start(flowStepTable, MessageRouter, false);
            }
            catch (Exception ex)
            {
                logger.Error("Error occured in BoostPerformanceApi.Invoke: " + ex.Message);
                // Signals the flow as failed, then drops the helper's state and
                // BoostPerformanceInfo, so no stage progress from this attempt stays on the shared
                // helper.
                _flowManager.SignalStepStatusChaged(FlowStateSignalStatus.Failed.ToString());
                _softwareDiagsHelper.ResetState();
                _softwareDiagsHelper.BoostPerformanceInfo = null;
            }
        }

        /// <summary>
        /// Appends one FlowStep named after flowStepName and carrying messageID and command, unless
        /// a prerequisite is null or the feature check fails; in those cases the list is left
        /// unchanged and the caller goes on with the remaining steps.
        /// </summary>
        private void AddFlowStep(List<IFlowStep> flowStepsList, ISoftwareDiagsHelper softwareDiagsHelper,
            EFeatureName featureName, ESreFlowSteps flowStepName, string messageID, string command, int timeOutInSeconds)
        {
            // A null helper or policy manager is logged and skips only this step, not the whole
            // flow.
            if (softwareDiagsHelper == null)
            {
                logger.Error("SoftwareDiagsHelper is null");
                return;
            }

            var policyManager = softwareDiagsHelper.PolicyManager;
            if (policyManager == null)
            {
                logger.Error("PolicyManager is null");
                return;
            }

            bool canExecuteFeature = false;

            // The two remediation features are gated by fix entitlement alone, so
            // IsSkipFeatureCheck does not bypass them; for example, with the skip flag true,
            // SoftwareScanTunePerformance is added without consulting policy, while
            // SoftwareRemediationOnTunePerformance is still dropped if it lacks entitlement.
            if (featureName == EFeatureName.SoftwareRemediationOnCleanFiles ||
                featureName == EFeatureName.SoftwareRemediationOnTunePerformance)
            {
                canExecuteFeature = _softwareDiagsHelper.CheckForFixEntitlement(featureName);
            }
            else
            {
                // The short-circuit means GetFeatureState is not called at all when the request
                // asks to skip feature checks.
                canExecuteFeature = _softwareDiagsHelper.SoftwareScanRequest.IsSkipFeatureCheck || _softwareDiagsHelper.GetFeatureState(featureName, policyManager);
            }

            // The decision is logged for every feature, including those that end up skipped.
            logger.Info($"Can execute {featureName} ->{canExecuteFeature}");
            if (!canExecuteFeature)
            {
                return;
            }

            flowStepsList.Add(new FlowStep(flowStepName.ToString(),
                new BaseCommand
                {
                    MessageId = messageID,
                    Command = command
                }, timeOutInSeconds));
        }
    }
}
