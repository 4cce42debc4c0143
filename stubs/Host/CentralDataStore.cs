// Stand-in for the DordeTor Client host agent's central data store: scan records and their details in
// memory under ids 1, 2, ...; settings, preferences and the machine's details from the host settings file.
using System.Reflection;
using Torritix.Client.Framework;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;

namespace Torritix.DordeTor.Client.AgentContracts
{
    public sealed class StandInCentralDataStore(HostSettings settings) : ICentralDataStore
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(StandInCentralDataStore));
        private readonly object _sync = new();
        private long _lastId;

        public RecordTable<CleanFile, CleanFileDetails> CleanFiles { get; } = new();
        public RecordTable<OptimizeNetwork, OptimizeNetworkDetails> OptimizeNetworks { get; } = new();
        public RecordTable<TunePerformance, TunePerformanceDetails> TunePerformances { get; } = new();
        public RecordTable<AntiVirus, AntiVirusDetails> AntiViruses { get; } = new();
        public SortedDictionary<long, DIYNetwork> DIYNetworks { get; } = new();
        public List<StateInfo> AppStates { get; } = new();

        public Task<string> GetAppSettingsValueAsync(EAppSetting setting) => Read(() => settings.AppSettings.GetValueOrDefault(setting.ToString()));

        public Task SaveAppSettingValueAsync(EAppSetting setting, string value, bool isEncrypted) => Read(() => settings.AppSettings[setting.ToString()] = value);

        public Task<string> GetPreferenceValueAsync(EPreference preference) => Read(() => settings.Preferences.GetValueOrDefault(preference.ToString()));

        public Task<InstallDetails> GetInstallDetailsAsync() => Task.FromResult(settings.InstallDetails);

        public Task<DeviceDetails> GetDeviceDetailsAsync() => Task.FromResult(settings.Device);

        public Task<WarrantyDetails> GetWarrantyAsync() => Task.FromResult(settings.Warranty);

        public Task<RegisterResponse> GetRegistrationDetailsAsync() => Task.FromResult(settings.Registration);

        public Task<List<ContactDetails>> GetContactDetailsAsync() => Task.FromResult(settings.Contacts);

        public Task<Proxy> GetProxyAsync() => Task.FromResult(settings.Proxy);

        public Task<List<ScheduleScan>> GetScheduleScanDetailsAsync() => Task.FromResult(settings.ScheduleScans);

        public Task<EProjectType> GetSubClientTypeAsync() => Task.FromResult(settings.SubClientType);

        public Task SaveCurrentAppStateAsync(StateInfo stateInfo) => Read(() => { AppStates.Add(stateInfo); return true; });

        public Task RemoveCurrentAppStateAsync(EOperationType operationType, EScanSource owner) =>
            Read(() => AppStates.RemoveAll(state => state.OperationType == operationType && state.CurrentOwner == owner));

        public Task<long> SaveCleanFilesScanResultAsync(CleanFile cleanFile, List<CleanFileDetails> details) => SaveScan(CleanFiles, cleanFile, details);
        public Task SaveCleanFilesFixResultAsync(CleanFile cleanFile, List<CleanFileDetails> details) => SaveFix(CleanFiles, cleanFile, details);
        public Task<List<CleanFile>> GetCleanFilesAsync() => Read(() => CleanFiles.Records());
        public Task<CleanFile> GetCleanFileDetailsAsync(long id) => Read(() => CleanFiles.Record(id));
        public Task<List<CleanFileDetails>> GetCleanFileFixDetailsAsync(long id) => Read(() => CleanFiles.Details(id));

        public Task<long> SaveOptimizeNetworkScanResultAsync(OptimizeNetwork optimizeNetwork, List<OptimizeNetworkDetails> details) => SaveScan(OptimizeNetworks, optimizeNetwork, details);
        public Task SaveOptimizeNetworkFixResultAsync(OptimizeNetwork optimizeNetwork, List<OptimizeNetworkDetails> details) => SaveFix(OptimizeNetworks, optimizeNetwork, details);
        public Task<List<OptimizeNetwork>> GetOptimizeNetworkAsync() => Read(() => OptimizeNetworks.Records());
        public Task<OptimizeNetwork> GetOptimizeNetworkDetailsAsync(long id) => Read(() => OptimizeNetworks.Record(id));
        public Task<List<OptimizeNetworkDetails>> GetOptimizeNetworkFixDetailsAsync(long id) => Read(() => OptimizeNetworks.Details(id));

        public Task<long> SaveTunePerformanceScanResultAsync(TunePerformance tunePerformance, List<TunePerformanceDetails> details) => SaveScan(TunePerformances, tunePerformance, details);
        public Task SaveTunePerformanceFixResultAsync(TunePerformance tunePerformance, List<TunePerformanceDetails> details) => SaveFix(TunePerformances, tunePerformance, details);
        public Task<List<TunePerformance>> GetTunePerformanceAsync() => Read(() => TunePerformances.Records());
        public Task<TunePerformance> GetTunePerformanceDetailsAsync(long id) => Read(() => TunePerformances.Record(id));
        public Task<List<TunePerformanceDetails>> GetTunePerformanceFixDetailsAsync(long id) => Read(() => TunePerformances.Details(id));

        public Task<long> SaveAntiVirusScanResultAsync(AntiVirus antiVirus, List<AntiVirusDetails> details) => SaveScan(AntiViruses, antiVirus, details);
        public Task SaveAntiVirusFixResultAsync(AntiVirus antiVirus, List<AntiVirusDetails> details) => SaveFix(AntiViruses, antiVirus, details);
        public Task<AntiVirus> GetAntiVirusLatestScanResultAsync() => Read(() => AntiViruses.Records().LastOrDefault());
        public Task<AntiVirus> GetAntiVirusDetailsAsync(long id) => Read(() => AntiViruses.Record(id));
        public Task<List<AntiVirusDetails>> GetAntiVirusFixDetailsAsync(long id) => Read(() => AntiViruses.Details(id));
        public Task UpdateLatestAntivirusScanSessionStateAsync(AntiVirus antiVirus) => SaveFix(AntiViruses, antiVirus, null);

        /// <summary>The PUP groups found by the latest security scan, without the safe-listed ones when asked.</summary>
        public Task<List<PupGroup>> GetAntiVirusPupDetailsAsync(bool excludeSafeListed) => Read(() =>
        {
            AntiVirus latest = AntiViruses.Records().LastOrDefault();
            return (latest == null ? new List<AntiVirusDetails>() : AntiViruses.Details(latest.Id) ?? new List<AntiVirusDetails>())
                .Where(detail => !string.IsNullOrEmpty(detail.Group) && !(excludeSafeListed && settings.SafeListedAvGroups.Contains(detail.Group)))
                .Select(detail => detail.Group).Distinct().Select(group => new PupGroup { Name = group }).ToList();
        });

        public Task<List<string>> GetAntiVirusSafeListedAvGroupsAsync() => Read(() => settings.SafeListedAvGroups.ToList());

        public Task RemoveAntiVirusPreferencesAsync(List<string> avGroups) => Read(() => settings.SafeListedAvGroups.RemoveAll(avGroups.Contains));

        /// <summary>The analysis is { message id, status, info }.</summary>
        public Task<long> SaveDIYNetworkAnalysisAsync(string[] analysis) => Read(() =>
        {
            long id = ++_lastId;
            DIYNetworks[id] = new DIYNetwork { Id = id, MessageId = analysis[0], Status = analysis[1], Info = analysis[2] };
            return id;
        });

        public Task UpdateDIYNetworkAnalysisAsync(long id, string[] analysis) => Read(() =>
        {
            if (DIYNetworks.TryGetValue(id, out DIYNetwork diyNetwork))
            {
                diyNetwork.Status = analysis[1];
                diyNetwork.Info = analysis[2];
            }
            return diyNetwork != null;
        });

        public Task<DIYNetwork> GetDIYNetworkScanResultAsync(long id) => Read(() => DIYNetworks.GetValueOrDefault(id));

        private Task<long> SaveScan<TRecord, TDetail>(RecordTable<TRecord, TDetail> table, TRecord record, List<TDetail> details) where TRecord : ScanRecord => Read(() =>
        {
            record.Id = ++_lastId;
            table.Put(record, details);
            return record.Id;
        });

        private Task SaveFix<TRecord, TDetail>(RecordTable<TRecord, TDetail> table, TRecord record, List<TDetail> details) where TRecord : ScanRecord => Read(() =>
        {
            if (table.Record(record.Id) == null)
            {
                logger.Error($"No {typeof(TRecord).Name} record {record.Id} to update");
                return false;
            }
            table.Update(record, details);
            return true;
        });

        private Task<T> Read<T>(Func<T> read)
        {
            lock (_sync)
            {
                return Task.FromResult(read());
            }
        }
    }

    /// <summary>Scan records of one kind with their details, by id.</summary>
    public sealed class RecordTable<TRecord, TDetail> where TRecord : ScanRecord
    {
        private readonly SortedDictionary<long, (TRecord Record, List<TDetail> Details)> _rows = new();
        private static readonly PropertyInfo[] KeyFields = new[] { "ID", "Path" }.Select(name => typeof(TDetail).GetProperty(name)).Where(key => key != null).ToArray();

        public List<TRecord> Records() => _rows.Values.Select(row => row.Record).ToList();
        public TRecord Record(long id) => _rows.TryGetValue(id, out var row) ? row.Record : null;
        public List<TDetail> Details(long id) => _rows.TryGetValue(id, out var row) ? row.Details : null;
        public void Put(TRecord record, List<TDetail> details) => _rows[record.Id] = (record, details);

        /// <summary>Writes the fields that the update fills (those not left at their default) into the record and into its details of the same ID (and Path, where the detail has one).</summary>
        public void Update(TRecord record, List<TDetail> details)
        {
            (TRecord stored, List<TDetail> storedDetails) = _rows[record.Id];
            CopyFilledFields(record, stored);
            storedDetails ??= new List<TDetail>();
            foreach (TDetail detail in details ?? new List<TDetail>())
            {
                TDetail match = storedDetails.FirstOrDefault(item => KeyFields.All(key => Equals(key.GetValue(item), key.GetValue(detail))));
                if (match == null)
                {
                    storedDetails.Add(detail);
                }
                else
                {
                    CopyFilledFields(detail, match);
                }
            }
            _rows[record.Id] = (stored, storedDetails);
        }

        private static void CopyFilledFields<T>(T from, T to)
        {
            foreach (var property in typeof(T).GetProperties().Where(property => property.CanWrite))
            {
                object value = property.GetValue(from);
                object unset = property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null;
                if (!Equals(value, unset) && !Equals(value, string.Empty))
                {
                    property.SetValue(to, value);
                }
            }
        }
    }
}
