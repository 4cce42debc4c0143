/*
 * Builds the two-step security flow and answers notification entitlement questions for the
 * consumer variant of software remediation. SecurityApiFlowSteps creates a new list on every call,
 * with the launch step ahead of the scan step, each taking its message ID and command from the
 * command table and the value 300. The entitlement checks read the policy manager, scan request
 * and feature states from the helper supplied at construction.
 */
using System.Collections.Generic;
using System.Runtime.Versioning;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediationProcessor.Processor
{
    [SupportedOSPlatform("windows")]
    public class ConsumerSoftwareRemediationProcessor: ISoftwareRemediationProcessor
    {
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(ConsumerSoftwareRemediationProcessor));
        /// <summary>
        /// Source of the policy manager, the current scan request and feature-state lookups used by
        /// the entitlement checks.
        /// </summary>
        private readonly ISoftwareDiagsHelper _softwareDiagsHelper;

        public ConsumerSoftwareRemediationProcessor(ISoftwareDiagsHelper softwareDiagsHelper)
        {
            _softwareDiagsHelper = softwareDiagsHelper;
        }

        public List<IFlowStep> SecurityApiFlowSteps()
        {
            Logger.Debug($">> SecurityApiFlow for ConsumerSoftwareRemediationProcessor");
            var flowSteps = new List<IFlowStep>();
            // Added first, so the launch step sits ahead of the scan step in the returned list.
            flowSteps.Add(new FlowStep(ESreFlowSteps.LaunchSREFlow.ToString(),
                new BaseCommand()
                {
                    MessageId = SoftwareDiagsCommandTable.SecurityLaunchSreFlowCommand.MessageID,
                    Command = SoftwareDiagsCommandTable.SecurityLaunchSreFlowCommand.Command
                }, 300));

            flowSteps.Add(new FlowStep(ESreFlowSteps.ScanFlow.ToString(),
                new BaseCommand()
                {
                    MessageId = SoftwareDiagsCommandTable.SecurityScanFlowCommand.MessageID,
                    Command = SoftwareDiagsCommandTable.SecurityScanFlowCommand.Command
                }, 300));
            return flowSteps;
        }
        /// <summary>
        /// No role is consulted here, so the result is always true.
        /// </summary>
        public bool IsNotificationEntitledBasedOnRole() { return true; }

        public bool IsAntivirusNotificationEntitled(EFeatureName featureName)
        {
            var policyManager = _softwareDiagsHelper.PolicyManager;
            bool isEntitled = false;

            // The skip flag alone grants entitlement. Otherwise both SecurityScan and the
            // requested feature must be enabled, so SecurityScan on with the feature off gives
            // false.
            if (_softwareDiagsHelper.SoftwareScanRequest.IsSkipFeatureCheck ||
                (_softwareDiagsHelper.GetFeatureState(EFeatureName.SecurityScan, policyManager) &&
                 _softwareDiagsHelper.GetFeatureState(featureName, policyManager)))
            {
                isEntitled = true;
            }

            Logger.Info($"Is {featureName} entitled to show : {isEntitled}");
            return isEntitled;
        }
    }
}
