// Stand-in for the DordeTor Client host agent's domain model: the messages, scan records and enums
// that the SreDiagnostics plug-in reads and writes, with only the members the plug-in uses.
namespace Torritix.DordeTor.Client.DomainModel
{
    public class BaseModel
    {
        public MetaData MetaData { get; set; } = new MetaData();
        public MessageHeader MessageHeader { get; set; } = new MessageHeader();
        public List<MessageDetail> MessageDetails { get; set; } = new List<MessageDetail>();
    }

    public class MetaData
    {
        public EClientSource Source { get; set; }
        public EClientSource Target { get; set; }
        public long SequenceNumber { get; set; }
        public string Version { get; set; }
        public EMessageType MessageType { get; set; }
        public bool AckRequired { get; set; }
        public string SessionSignature { get; set; }
    }

    public class MessageHeader
    {
        public string MessageID { get; set; }
        public string Command { get; set; }
        public bool Status { get; set; }
        public Dictionary<string, object> Message { get; set; } = new Dictionary<string, object>();
        public Dictionary<string, object> Progress { get; set; }
        public object ErrorDetails { get; set; }
    }

    public class MessageDetail
    {
        public int LineNo { get; set; }
        public string DateTime { get; set; }
        public string LogEntry { get; set; }
        public string Level { get; set; }
    }

    public class BaseCommand
    {
        public string MessageId { get; set; }
        public string Command { get; set; }
        public object Arguments { get; set; }
    }

    public class CommandMapping
    {
        public string MessageID { get; set; }
        public string Command { get; set; }
    }

    public class MessageResponse
    {
        public object ResponseData { get; set; }
        public ErrorDetails ErrorDetails { get; set; }
        public List<RequestDetails> RequestDetails { get; set; }
        public int Progress { get; set; }
    }

    public class ErrorDetails
    {
        public int Code { get; set; }
        public string Description { get; set; }
    }

    public class RequestDetails
    {
        public string RequestId { get; set; }
        public EScanSource ScanSource { get; set; }
        public ELaunchContext LaunchContext { get; set; }
    }

    public class SoftwareScanRequest
    {
        public string ScanID { get; set; }
        public string Type { get; set; }
        public RequestDetails RequestDetails { get; set; }
        public bool IsSkipFeatureCheck { get; set; }
        public bool Chatbot { get; set; }
        public string TriggerSourceSessionId { get; set; }
        public List<string> FixParam { get; set; }
        public List<string> Ignore { get; set; }
    }

    public class SreArguments
    {
        public SreResponseData SreResponseData { get; set; }
        public ErrorDetails ErrorDetails { get; set; }
    }

    public class SreResponseData
    {
        public string ScanName { get; set; }
        public string Command { get; set; }
        public int MaxValue { get; set; }
        public int CurrValue { get; set; }
        public bool IsRedirectRequired { get; set; }
        public bool IsScanCancelled { get; set; }
        public string CurrentTask { get; set; }
        public bool RebootRequired { get; set; }
        public string ScanStage { get; set; }
        public string StageStatus { get; set; }
        public string Info { get; set; }
        public string CurrentPUPName { get; set; }
        public long ScannedFiles { get; set; }
        public long DeletedFiles { get; set; }
        public long ScannedSpace { get; set; }
        public long SpaceRecovered { get; set; }
        public long OptimizationsAvailable { get; set; }
        public long OptimizationsDone { get; set; }
        public int VirusDetected { get; set; }
        public int VirusDeleted { get; set; }
        public int SpywareDetected { get; set; }
        public int SpywareDeleted { get; set; }
        public List<DiyOptimization> DeletedFilesList { get; set; }
        public List<DiyOptimization> SpaceRecoveredList { get; set; }
        public List<DiyOptimization> OptimizationsDoneList { get; set; }
    }

    public class DiyOptimization
    {
        public string Id { get; set; }
        public long Count { get; set; }
    }

    public class ScanRecord
    {
        public long Id { get; set; }
        public long StartTime { get; set; }
        public long EndTime { get; set; }
        public int ElapsedTime { get; set; }
        public string ScanSource { get; set; }
        public string LaunchContext { get; set; }
        public string ScanType { get; set; }
        public string Status { get; set; }
        public string DIY { get; set; }
    }

    public class CleanFile : ScanRecord
    {
        public long ScannedFiles { get; set; }
        public long DeletedFiles { get; set; }
        public long PotentialRecoveryInMB { get; set; }
        public long RecoveredStorageInMB { get; set; }
    }

    public class CleanFileDetails
    {
        public string ID { get; set; }
        public string Description { get; set; }
        public long Size { get; set; }
        public int Count { get; set; }
        public int AvailableCount { get; set; }
        public int SuccessCount { get; set; }
        public long PotentialRecoveryInMB { get; set; }
        public long ReclaimedInMB { get; set; }
    }

    public class OptimizeNetwork : ScanRecord
    {
        public long OptimizationsAvailable { get; set; }
        public long OptimizationsDone { get; set; }
    }

    public class OptimizeNetworkDetails
    {
        public string ID { get; set; }
        public string Description { get; set; }
        public long Count { get; set; }
        public long OptimizationsAvailable { get; set; }
        public long OptimizationsDone { get; set; }
    }

    public class TunePerformance : ScanRecord
    {
        public long OptimizationsAvailable { get; set; }
        public long OptimizationsDone { get; set; }
    }

    public class TunePerformanceDetails
    {
        public string ID { get; set; }
        public string Description { get; set; }
        public long Count { get; set; }
        public long OptimizationsAvailable { get; set; }
        public long OptimizationsDone { get; set; }
    }

    public class AntiVirus : ScanRecord
    {
        public long FilesScanned { get; set; }
        public long VirusDetected { get; set; }
        public long VirusDeleted { get; set; }
        public long SpywareDetected { get; set; }
        public long SpywareDeleted { get; set; }
        public long SpywareMarkedToDelete { get; set; }
        public long MarkedForDeletion { get; set; }
        public long TotalUnknowns { get; set; }
        public long UploadedtoSGS { get; set; }
        public bool RebootRequired { get; set; }
        public string CurrentJobId { get; set; }
        public bool IsSessionExpired { get; set; }
    }

    public class AntiVirusDetails
    {
        public string ID { get; set; }
        public string Description { get; set; }
        public string Path { get; set; }
        public string Group { get; set; }
        public bool IsIgnore { get; set; }
        public bool IsFix { get; set; }
    }

    public class PupGroup
    {
        public string Name { get; set; }
    }

    public class DIYNetwork
    {
        public long Id { get; set; }
        public string MessageId { get; set; }
        public string Status { get; set; }
        public string Info { get; set; }
    }

    public class DIYNetworkDetails
    {
        public string ID { get; set; }
        public string Description { get; set; }
    }

    public class SoftwareScan
    {
        public string LogType { get; set; }
        public string Version { get; set; }
        public string SessionID { get; set; }
        public bool UserConsent { get; set; }
        public bool EULA { get; set; }
        public string ServiceTag { get; set; }
        public string Entitlement { get; set; }
        public bool Registered { get; set; }
        public string Mode { get; set; }
        public string StartTime { get; set; }
        public string EndTime { get; set; }
        public Dictionary<string, object> Result { get; set; } = new Dictionary<string, object>();
        public List<object> Details { get; set; } = new List<object>();
        public List<SoftwareScanActivityLogs> ActivityLogs { get; set; } = new List<SoftwareScanActivityLogs>();
    }

    public class SoftwareScanActivityLogs
    {
        public string LineNo { get; set; }
        public string DateTime { get; set; }
        public string LogEntry { get; set; }
        public string Level { get; set; }
    }

    public class StateInfo
    {
        public ELaunchContext Context { get; set; }
        public EScanSource CurrentOwner { get; set; }
        public EOperationType OperationType { get; set; }
        public bool IsServiceBusy { get; set; }
        public bool IsUIBusy { get; set; }
    }

    public class InstallDetails
    {
        public string InstallDir { get; set; }
        public string ProgramDataDir { get; set; }
        public string ProgramDataSREDir { get; set; }
        public string Version { get; set; }
    }

    public class DeviceDetails
    {
        public string Platform { get; set; }
        public string ServiceTag { get; set; }
    }

    public class WarrantyDetails
    {
        public EWarrantyStatus Status { get; set; }
    }

    public class RegisterResponse
    {
        public string RegistrationId { get; set; }
        public bool IsAnonymousRegistration { get; set; }
    }

    public class ContactDetails
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public class Proxy
    {
        public EProxyOption ProxyOption { get; set; }
        public string ProxyAddress { get; set; }
        public string ProxyPort { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxySecretCode { get; set; }
    }

    public class ScheduleScan
    {
        public string ScanName { get; set; }
        public bool IsAutoScanEnabled { get; set; }
    }

    public class HashDBDetails
    {
        public bool IsUpdateAvailable { get; set; }
        public string DownloadPathURL { get; set; }
    }

    public enum EClientSource { Agent, External, SoftwareDiags, SoftwareRemediation }

    public enum EMessageType { Command, Response }

    public enum EScanSource { None, App, Diags, InternalClient, Local, Remediation, SR, ScheduleScan, SecurityOnDemandScan }

    public enum ELaunchContext { None, Manual, Interactive, System, User, BackgroundProcess, AutoNotification, UIInitiated }

    public enum EServiceType { Local, SoftwareSre }

    public enum EApiMessageId { ManualCleanFilesScan, ManualTunePerformanceScan, ManualNetworkOptimizationScan, ManualSecurityScan, ManualRunBoostPerformanceScan }

    public enum EFeatureName
    {
        AntivirusPup, AntivirusQuarantine, CleanFiles, HashDb, MlvUI, NetworkOptimization, OptimizeNetwork, OptimizeNetworkFix,
        Performance, PerformanceFix, PerformanceTuning, PupFix, SecurityScan, SoftwareRemediationOnCleanFiles,
        SoftwareRemediationOnTunePerformance, SoftwareScan, SoftwareScanAntivirus, SoftwareScanCleanFiles,
        SoftwareScanNotification, SoftwareScanTunePerformance, ThreatCleanup
    }

    public enum EFeatureSettingKeys { UpdatesFeature }

    public enum EAppSetting
    {
        EULA, IsEulaAccepted, IsNotificationChannelEnabled, IsScanCompleted, IsUserConsentAccepted, Locale,
        NotificationEnabled, UploadIsAllowed, isFixAvailable, isSoftwareVulnerabilityAppVulAvailable
    }

    public enum EPreference { DiagsUserView, IsAdminUserView }

    public enum EProjectType { Consumer, Commercial }

    public enum EProxyOption { Unknown, Manual }

    public enum EScanFinalResult { SystemHasIssues, IssuesCanBeResolved, FailedToScan, FindNotRequired, FindRequired, NoResult, Error, Cancel }

    public enum EScanType { DetectedIssue, FixedIssue }

    public enum EScheduleScanName { RunAll, Security }

    public enum EWarrantyStatus { Unknown, Active, Expired }

    public enum EOperationType { SoftwareDiags, DIYScan }

    public enum ENotificationName { PupDetected, VirusDetected }

    public enum EMessageTrackerkey { RemediationScan }
}
