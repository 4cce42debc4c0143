// Stand-in for the DordeTor Client host agent's contracts: the services the agent hands to its plug-ins
// and the interface the SreDiagnostics plug-in publishes, with only the members the plug-in uses.
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;

namespace Torritix.DordeTor.Client.AgentContracts
{
    public interface ICentralDataStore
    {
        Task<string> GetAppSettingsValueAsync(EAppSetting setting);
        Task SaveAppSettingValueAsync(EAppSetting setting, string value, bool isEncrypted);
        Task<string> GetPreferenceValueAsync(EPreference preference);
        Task<InstallDetails> GetInstallDetailsAsync();
        Task<DeviceDetails> GetDeviceDetailsAsync();
        Task<WarrantyDetails> GetWarrantyAsync();
        Task<RegisterResponse> GetRegistrationDetailsAsync();
        Task<List<ContactDetails>> GetContactDetailsAsync();
        Task<Proxy> GetProxyAsync();
        Task<List<ScheduleScan>> GetScheduleScanDetailsAsync();
        Task<EProjectType> GetSubClientTypeAsync();
        Task SaveCurrentAppStateAsync(StateInfo stateInfo);
        Task RemoveCurrentAppStateAsync(EOperationType operationType, EScanSource owner);

        Task<long> SaveCleanFilesScanResultAsync(CleanFile cleanFile, List<CleanFileDetails> details);
        Task SaveCleanFilesFixResultAsync(CleanFile cleanFile, List<CleanFileDetails> details);
        Task<List<CleanFile>> GetCleanFilesAsync();
        Task<CleanFile> GetCleanFileDetailsAsync(long id);
        Task<List<CleanFileDetails>> GetCleanFileFixDetailsAsync(long id);

        Task<long> SaveOptimizeNetworkScanResultAsync(OptimizeNetwork optimizeNetwork, List<OptimizeNetworkDetails> details);
        Task SaveOptimizeNetworkFixResultAsync(OptimizeNetwork optimizeNetwork, List<OptimizeNetworkDetails> details);
        Task<List<OptimizeNetwork>> GetOptimizeNetworkAsync();
        Task<OptimizeNetwork> GetOptimizeNetworkDetailsAsync(long id);
        Task<List<OptimizeNetworkDetails>> GetOptimizeNetworkFixDetailsAsync(long id);

        Task<long> SaveTunePerformanceScanResultAsync(TunePerformance tunePerformance, List<TunePerformanceDetails> details);
        Task SaveTunePerformanceFixResultAsync(TunePerformance tunePerformance, List<TunePerformanceDetails> details);
        Task<List<TunePerformance>> GetTunePerformanceAsync();
        Task<TunePerformance> GetTunePerformanceDetailsAsync(long id);
        Task<List<TunePerformanceDetails>> GetTunePerformanceFixDetailsAsync(long id);

        Task<long> SaveAntiVirusScanResultAsync(AntiVirus antiVirus, List<AntiVirusDetails> details);
        Task SaveAntiVirusFixResultAsync(AntiVirus antiVirus, List<AntiVirusDetails> details);
        Task<AntiVirus> GetAntiVirusLatestScanResultAsync();
        Task<AntiVirus> GetAntiVirusDetailsAsync(long id);
        Task<List<AntiVirusDetails>> GetAntiVirusFixDetailsAsync(long id);
        Task UpdateLatestAntivirusScanSessionStateAsync(AntiVirus antiVirus);
        Task<List<PupGroup>> GetAntiVirusPupDetailsAsync(bool excludeSafeListed);
        Task<List<string>> GetAntiVirusSafeListedAvGroupsAsync();
        Task RemoveAntiVirusPreferencesAsync(List<string> avGroups);

        Task<long> SaveDIYNetworkAnalysisAsync(string[] analysis);
        Task UpdateDIYNetworkAnalysisAsync(long id, string[] analysis);
        Task<DIYNetwork> GetDIYNetworkScanResultAsync(long id);
    }

    public interface IPolicyManager
    {
        Task<bool> GetFeatureStateAsync(EFeatureName featureName, ELaunchContext launchContext, List<object> parameters = null);
        Task<object> GetFeatureSettingsAsync(EFeatureSettingKeys featureSettingKey, ELaunchContext launchContext);
        Task<bool> ClearFeatureStateDataSetAsync();
    }

    public interface INotificationManager
    {
        Task ProcessNotificationAsync(ENotificationName notificationName, string extendedProperties);
        Task DeleteNotificationAsync(ENotificationName notificationName);
    }

    /// <summary>
    /// The calls the SreDiagnostics plug-in publishes to the agent and its other plug-ins.
    /// </summary>
    public interface ISreDiagnostics : IInternalEventListener
    {
        event EventHandler<MessageResponse> ProgressEvent;
        Task RunBoostPerformanceScanAsync(SoftwareScanRequest request);
        Task RunCleanFileScanAsync(SoftwareScanRequest request);
        Task RunNetworkOptimizationScanAsync(SoftwareScanRequest request);
        Task RunTunePerformanceScanAsync(SoftwareScanRequest request);
        Task RunSecurityScanAsync(SoftwareScanRequest request);
        Task CancelScanAsync(SoftwareScanRequest request);
        Task TerminateSoftwareDiagsProcessAsync();
        Task<EServiceType> GetServiceTypeAsync();
        Task NotifyAsync(BaseCommand eventMessage);
        Task<SreResponseData> RunSoftwareOptimizationScanAsync(EApiMessageId scanName);
    }
}
