/*
 * Builds the flow steps for the security scan and decides whether notifications may be shown. It
 * reads preferences, app settings and feature policy through the diagnostics helper. Async lookups
 * are waited on synchronously, so each method blocks its caller until every lookup it makes
 * completes.
 */
using System.Collections.Generic;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Processor
{
    public class CommercialSoftwareRemediationProcessor : ISoftwareRemediationProcessor
    {
        private readonly static ILogger Logger = LogManager.GetLogger(typeof(CommercialSoftwareRemediationProcessor));
        /// <summary>
        /// Supplies the policy manager, central data store, scan request and feature checks used by
        /// every method here.
        /// </summary>
        private readonly ISoftwareDiagsHelper _softwareDiagsHelper;
        private readonly IServiceWindowLauncher _serviceWindowLauncher;

        public CommercialSoftwareRemediationProcessor(ISoftwareDiagsHelper softwareDiagsHelper, IServiceWindowLauncher serviceWindowLauncher)
        {
            _softwareDiagsHelper = softwareDiagsHelper;
            _serviceWindowLauncher = serviceWindowLauncher;
        }

        public List<IFlowStep> SecurityApiFlowSteps()
        {
            Logger.Debug($">> SecurityApiFlow for {nameof(CommercialSoftwareRemediationProcessor)}");
            // The SRE launch step is always present and always first.
            List<IFlowStep> flowSteps = [new FlowStep(ESreFlowSteps.LaunchSREFlow.ToString(), new BaseCommand(){MessageId = SoftwareDiagsCommandTable.SecurityLaunchSreFlowCommand.MessageID, Command = SoftwareDiagsCommandTable.SecurityLaunchSreFlowCommand.Command },300)];
            var policyManager = _softwareDiagsHelper.PolicyManager;
            // Cleared and waited on before the feature check below reads feature state; the result
            // is discarded.
            _ = policyManager.ClearFeatureStateDataSetAsync().GetAsyncResult();
            // When IsSkipFeatureCheck is true, GetFeatureState is not called and the scan step is
            // added regardless of policy.
            var canRunScanFlow = _softwareDiagsHelper.SoftwareScanRequest.IsSkipFeatureCheck || _softwareDiagsHelper.GetFeatureState(EFeatureName.SoftwareScan, policyManager);
            Logger.Info($"Can execute {SoftwareDiagsCommandTable.SecurityScanFlowCommand.MessageID} -> {SoftwareDiagsCommandTable.SecurityScanFlowCommand.Command}: {canRunScanFlow}");
            if (canRunScanFlow)
            {
                // Without this step, the returned flow only launches SRE.
                flowSteps.Add(new FlowStep(ESreFlowSteps.ScanFlow.ToString(), new BaseCommand() { MessageId = SoftwareDiagsCommandTable.SecurityScanFlowCommand.MessageID, Command = SoftwareDiagsCommandTable.SecurityScanFlowCommand.Command },300));
            }

            return flowSteps;
        }

        /// <summary>
        /// Method to check whether to send notification or not based on the role
        /// </summary>
        /// <remarks>If the user view is admin - check the admin privilege of the current user. 
        /// Otherwise the notification is allowed</remarks>
        public bool IsNotificationEntitledBasedOnRole()
        {
            string notificationView = _softwareDiagsHelper.CentralDataStore.GetPreferenceValueAsync(EPreference.DiagsUserView).GetAsyncResult();
            // CheckAdminPrivilegesForCurrentUser runs only when the view equals "admin" ignoring
            // case, such as "Admin".
            return string.IsNullOrEmpty(notificationView) || !notificationView.Equals("admin", System.StringComparison.InvariantCultureIgnoreCase) || _serviceWindowLauncher.CheckAdminPrivilegesForCurrentUser();
        }

        /// <summary>
        /// To check antivirus notification entitlement
        /// </summary>
        public bool IsAntivirusNotificationEntitled(EFeatureName featureName)
        {
            // false is passed to GetBoolValueFromString as the default for this setting.
            bool isNotificationEnabled = ExtensionUtility.GetBoolValueFromString(_softwareDiagsHelper.CentralDataStore.GetAppSettingsValueAsync(EAppSetting.NotificationEnabled).ConfigureAwait(false).GetAwaiter().GetResult(), false);
            bool isSadPermitted = _softwareDiagsHelper.PolicyManager.GetFeatureStateAsync(featureName, ELaunchContext.AutoNotification).ConfigureAwait(false).GetAwaiter().GetResult();
            bool isUserViewIsAdmin = ExtensionUtility.GetBoolValueFromString(_softwareDiagsHelper.CentralDataStore.GetPreferenceValueAsync(EPreference.IsAdminUserView).ConfigureAwait(false).GetAwaiter().GetResult(), false);
            // The user's admin view is passed to the SoftwareScanNotification check as its
            // argument list; the SoftwareScanAntivirus check runs only when that first check is
            // true.
            bool isNotificationTriggerEnabled = (_softwareDiagsHelper.PolicyManager.GetFeatureStateAsync(EFeatureName.SoftwareScanNotification, ELaunchContext.UIInitiated, new List<object>() { isUserViewIsAdmin }).ConfigureAwait(false).GetAwaiter().GetResult()) &&
                _softwareDiagsHelper.PolicyManager.GetFeatureStateAsync(EFeatureName.SoftwareScanAntivirus, ELaunchContext.AutoNotification).ConfigureAwait(false).GetAwaiter().GetResult();

            // Entitled only when the notification setting, the policy for the requested feature
            // and both trigger checks all pass. Every lookup except the antivirus trigger runs
            // regardless of earlier results.
            bool isEntitled = isNotificationEnabled && isSadPermitted && isNotificationTriggerEnabled;

            Logger.Info($"Is {featureName} entitled to show : {isEntitled}");

            return isEntitled;
        }

    }
}
