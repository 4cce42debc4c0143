/*
 * Builds a JSON report for a finished software diagnostics scan and writes it under the install's
 * program data folder. GenerateSoftwareScanReport takes the folder from GetReportPath and the base
 * file name from GetFileName, both chosen by message ID. It fills a SoftwareScan with consent,
 * device, warranty and registration data. One Prepare method, chosen by the parsed ID, then adds
 * mode, times, result counts and detail rows from store records keyed by recordId. The message's
 * detail lines become activity logs before the file is written. Every store call blocks on its
 * task, and exceptions are logged and swallowed.
 */
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation.Interface;
using Torritix.DordeTor.Client.Utilities;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    [SupportedOSPlatform("windows")]
    internal static class SoftwareDiagsReportUtility
    {
        private static readonly ILogger logger = LogManager.GetLogger(typeof(SoftwareDiagsReportUtility));

        /// <summary>
        /// Generate performance scan report along with software scan activity log
        /// </summary>
        /// <param name="softwareDiagsHelper"></param>
        /// <param name="message"></param>
        public static void GenerateSoftwareScanReport(ISoftwareDiagsHelper softwareDiagsHelper, BaseModel message, long recordId)
        {
            // Everything runs inside one try, so a failure in any store call, directory creation
            // or file write is logged with the message ID and no report is written; callers get no
            // sign of the failure.
            try
            {
                ICentralDataStore centralDataStore = softwareDiagsHelper.CentralDataStore;
                InstallDetails installDetails = centralDataStore.GetInstallDetailsAsync().GetAsyncResult();
                // Without an install record or a non-empty ProgramDataDir no folder can be
                // derived, so nothing is created or written and only an error is logged.
                if (installDetails != null && !string.IsNullOrEmpty(installDetails.ProgramDataDir))
                {
                    // GetReportPath receives the raw message ID string, not the parsed enum value.
                    string reportPath = GetReportPath(message.MessageHeader.MessageID, installDetails);
                    if (!Directory.Exists(reportPath))
                    {
                        Directory.CreateDirectory(reportPath);
                    }
                    // The base name is chosen before the parse check below, and for IDs that are
                    // not one of the four named features it depends on the scan request rather
                    // than on the message.
                    string fileName = GetFileName(message, softwareDiagsHelper);
                    // The folder is already created at this point, so an ID that does not parse
                    // leaves the folder in place and writes no report. Parsing ignores case while
                    // GetReportPath and GetFileName match case-sensitively: an ID of "cleanfiles"
                    // gets clean-files details below but goes to the DIY folder and takes its name
                    // from the request type.
                    if (Enum.TryParse(message.MessageHeader.MessageID, true, out ESoftwareDiagsMessageId result))
                    {
                        // LogType holds the bare base name, before the timestamp and extension are
                        // added at the end; SessionID comes from the request that triggered the
                        // scan.
                        SoftwareScan softwareScan = new SoftwareScan()
                        {
                            LogType = fileName,
                            Version = installDetails.Version,
                            SessionID = softwareDiagsHelper.SoftwareScanRequest.TriggerSourceSessionId
                        };

                        // Metadata is filled for every parsed ID, including IDs with no case in
                        // the switch below; such reports carry metadata and activity logs but no
                        // mode, times, results or details.
                        PrepareSoftwareScanMetaDataInfo(centralDataStore, softwareScan);

                        // Paired IDs share one Prepare method, and each method reads the records
                        // stored under recordId for its feature; only the DIY network group takes
                        // its times from the helper instead of a record.
                        switch (result)
                        {
                            case ESoftwareDiagsMessageId.Security:
                            case ESoftwareDiagsMessageId.DIY6:
                                PrepareSecurityScanDetails(centralDataStore, softwareScan, recordId);
                                break;
                            case ESoftwareDiagsMessageId.TunePerformance:
                            case ESoftwareDiagsMessageId.DIY15:
                                PrepareTunePerformanceScanDetails(centralDataStore, softwareScan, recordId);
                                break;
                            case ESoftwareDiagsMessageId.CleanFiles:
                            case ESoftwareDiagsMessageId.DIY13:
                                PrepareCleanFilesScanDetails(centralDataStore, softwareScan, recordId);
                                break;
                            case ESoftwareDiagsMessageId.OptimizeNetwork:
                                PrepareOptimizeNetworkScanDetails(centralDataStore, softwareScan, recordId);
                                break;
                            case ESoftwareDiagsMessageId.DIY1:
                            case ESoftwareDiagsMessageId.DIY3:
                            case ESoftwareDiagsMessageId.DIY5:
                            case ESoftwareDiagsMessageId.DIY4:
                            case ESoftwareDiagsMessageId.DIY20:
                                PrepareOptimizeNetworkDIYScanDetails(softwareDiagsHelper, softwareScan, recordId);
                                break;
                        }

                        // Each detail line of the incoming message becomes one activity log entry,
                        // in the same order, with its line number turned into a string.
                        message.MessageDetails.ForEach(log => softwareScan.ActivityLogs.Add(
                            new SoftwareScanActivityLogs()
                            {
                                LineNo = log.LineNo.ToString(),
                                DateTime = log.DateTime,
                                LogEntry = log.LogEntry,
                                Level = log.Level
                            }));

                        // The local time is appended to six fractional-second digits, so reports
                        // written at different times get distinct names; for example, base "DIY"
                        // becomes "DIY_" followed by 20 digits and ".json".
                        fileName = $"{fileName}_{DateTime.Now.ToString("yyyyMMddHHmmssffffff")}.json";
                        JsonFileWriter.WriteJsonFileData(Path.Combine(reportPath, fileName), softwareScan);
                    }
                }
                else
                {
                    logger.Error("Unable to find the software activity log path. So, unable to generate the scan report");
                }
            }
            catch (Exception ex)
            {
                logger.Error($"An error occurred while generating scan report for the {message.MessageHeader.MessageID}. {ex.Message}");
            }
        }

        /// <summary>
        /// Gets the report folder path for the diags feature.
        /// </summary>
        /// <param name="messageId"></param>
        /// <param name="installDetails"></param>
        /// <returns></returns>
        private static string GetReportPath(string messageId, InstallDetails installDetails)
        {
            string reportPath;
            // Only the four exact, case-sensitive feature IDs get their own folder. Every other
            // ID, including every DIY variant, shares the DIY report folder, which FolderPath
            // resolves under ProgramDataDir.
            switch (messageId)
            {
                case "CleanFiles":
                    reportPath = FolderPath.GetFolderPath(EFeaurePath.SWDiagReportCleanFile, installDetails.ProgramDataDir);
                    break;
                case "OptimizeNetwork":
                    reportPath = FolderPath.GetFolderPath(EFeaurePath.SWDiagReportOptimizeNetwork, installDetails.ProgramDataDir);
                    break;
                case "TunePerformance":
                    reportPath = FolderPath.GetFolderPath(EFeaurePath.SWDiagReportTunePerformance, installDetails.ProgramDataDir);
                    break;
                case "Security":
                    reportPath = FolderPath.GetFolderPath(EFeaurePath.SWDiagReportSecurity, installDetails.ProgramDataDir);
                    break;
                default:
                    reportPath = FolderPath.GetFolderPath(EFeaurePath.SWDiagReportDIY, installDetails.ProgramDataDir);
                    break;
            }
            return reportPath;
        }

        /// <summary>
        /// Gets the appropriate file name for the diags feature.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private static string GetFileName(BaseModel message, ISoftwareDiagsHelper softwareDiagsHelper)
        {
            string fileName;
            // The four named features use the name of their folder enum member as the base file
            // name, which keeps file and folder aligned. Any other ID takes the scan request's
            // Type, or "DIY" when Type is null or empty.
            switch (message.MessageHeader.MessageID)
            {
                case "CleanFiles":
                    fileName = EFeaurePath.SWDiagReportCleanFile.ToString();
                    break;
                case "OptimizeNetwork":
                    fileName = EFeaurePath.SWDiagReportOptimizeNetwork.ToString();
                    break;
                case "TunePerformance":
                    fileName = EFeaurePath.SWDiagReportTunePerformance.ToString();
                    break;
                case "Security":
                    fileName = EFeaurePath.SWDiagReportSecurity.ToString();
                    break;
                default:
                    fileName = string.IsNullOrEmpty(softwareDiagsHelper.SoftwareScanRequest.Type) ? "DIY" : softwareDiagsHelper.SoftwareScanRequest.Type;
                    break;
            }
            return fileName;
        }

        /// <summary>
        /// Prepare software scan metadata for report
        /// </summary>
        /// <param name="softwareScan"></param>
        private static void PrepareSoftwareScanMetaDataInfo(ICentralDataStore centralDataStore, SoftwareScan softwareScan)
        {
            // The consent and EULA flags are stored as strings in app settings and turned into
            // booleans by GetBoolValueFromString.
            softwareScan.UserConsent = centralDataStore.GetAppSettingsValueAsync(EAppSetting.IsUserConsentAccepted).ConfigureAwait(false).GetAwaiter().GetResult().GetBoolValueFromString();
            softwareScan.EULA = centralDataStore.GetAppSettingsValueAsync(EAppSetting.IsEulaAccepted).ConfigureAwait(false).GetAwaiter().GetResult().GetBoolValueFromString();

            // A missing device record leaves ServiceTag null instead of failing.
            DeviceDetails deviceDetails = centralDataStore.GetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            softwareScan.ServiceTag = deviceDetails?.ServiceTag;

            // Entitlement is the name of the warranty status, or null when there is no warranty
            // record.
            WarrantyDetails warrantyDetails = centralDataStore.GetWarrantyAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            softwareScan.Entitlement = warrantyDetails?.Status.ToString();

            RegisterResponse registerDetails = centralDataStore.GetRegistrationDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            // Registered is true only when the record has a non-empty RegistrationId and is not
            // anonymous; a null record short-circuits to false before IsAnonymousRegistration is
            // read.
            softwareScan.Registered = !string.IsNullOrEmpty(registerDetails?.RegistrationId) && !registerDetails.IsAnonymousRegistration;
        }

        /// <summary>
        /// Prepare clean files scan result deatils for report
        /// </summary>
        /// <param name="softwareScan"></param>
        /// <param name="recordId"></param>
        private static void PrepareCleanFilesScanDetails(ICentralDataStore centralDataStore, SoftwareScan softwareScan, long recordId)
        {
            CleanFile cleanFile = centralDataStore.GetCleanFileDetailsAsync(recordId).ConfigureAwait(false).GetAwaiter().GetResult();
            if (cleanFile != null)
            {
                // Mode is "Manual" only when LaunchContext names the Manual launch context,
                // compared without regard to case; any other value reports "Automatic".
                softwareScan.Mode = cleanFile.LaunchContext.Equals(ELaunchContext.Manual.ToString(), StringComparison.InvariantCultureIgnoreCase) ? "Manual" : "Automatic";
                // Start and end are stored as Unix timestamps and rendered in the invariant
                // culture as year/month/day, 24-hour time and a signed UTC offset such as +05:30.
                softwareScan.StartTime = cleanFile.StartTime.ConvertToSystemDateTimeFromUnixTimeStamp().ToString("yyyy/MM/dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture);
                softwareScan.EndTime = cleanFile.EndTime.ConvertToSystemDateTimeFromUnixTimeStamp().ToString("yyyy/MM/dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture);
                // Result keys are the names of ESreResponseKeys members, so renaming a member
                // changes the key text in the report.
                softwareScan.Result.Add(ESreResponseKeys.ScannedFiles.ToString(), cleanFile.ScannedFiles);
                softwareScan.Result.Add(ESreResponseKeys.DeletedFiles.ToString(), cleanFile.DeletedFiles);
                softwareScan.Result.Add(ESreResponseKeys.RecoveredStorageInMB.ToString(), cleanFile.RecoveredStorageInMB);
                softwareScan.Result.Add(ESreResponseKeys.PotentialRecoveryInMB.ToString(), cleanFile.PotentialRecoveryInMB);
                softwareScan.Result.Add(ESreResponseKeys.Status.ToString(), cleanFile.Status);
            }

            // Fix rows are read even when the summary above was null, so a report can list items
            // with no mode, times or totals; a null list adds nothing.
            var details = centralDataStore.GetCleanFileFixDetailsAsync(recordId).ConfigureAwait(false).GetAwaiter().GetResult();
            details?.ForEach(item => softwareScan.Details.Add(new ReportEntity.CleanFilesScanDetails()
            {
                ID = item.ID,
                AvailableCount = item.AvailableCount,
                SuccessCount = item.SuccessCount,
                ReclaimedInMB = item.ReclaimedInMB,
                PotentialRecoveryInMB = item.PotentialRecoveryInMB,
                Description = item.Description
            }));
        }

        /// <summary>
        /// Prepare optimize network scan result details for report
        /// </summary>
        /// <param name="softwareScan"></param>
        /// <param name="recordId"></param>
        private static void PrepareOptimizeNetworkScanDetails(ICentralDataStore centralDataStore, SoftwareScan softwareScan, long recordId)
        {
            // Follows the same pattern as the clean-files method but reports optimization counts
            // instead of file counts.
            OptimizeNetwork optimizeNetwork = centralDataStore.GetOptimizeNetworkDetailsAsync(recordId).ConfigureAwait(false).GetAwaiter().GetResult();
            if (optimizeNetwork != null)
            {
                softwareScan.Mode = optimizeNetwork.LaunchContext.Equals(ELaunchContext.Manual.ToString(), StringComparison.InvariantCultureIgnoreCase) ? "Manual" : "Automatic";
                softwareScan.StartTime = optimizeNetwork.StartTime.ConvertToSystemDateTimeFromUnixTimeStamp().ToString("yyyy/MM/dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture);
                softwareScan.EndTime = optimizeNetwork.EndTime.ConvertToSystemDateTimeFromUnixTimeStamp().ToString("yyyy/MM/dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture);
                softwareScan.Result.Add(ESreResponseKeys.OptimizationsAvailable.ToString(), optimizeNetwork.OptimizationsAvailable);
                softwareScan.Result.Add(ESreResponseKeys.OptimizationsDone.ToString(), optimizeNetwork.OptimizationsDone);
                softwareScan.Result.Add(ESreResponseKeys.Status.ToString(), optimizeNetwork.Status);
            }

            // A null fix list adds nothing; each row copies ID, description and both optimization
            // counts.
            var details = centralDataStore.GetOptimizeNetworkFixDetailsAsync(recordId).ConfigureAwait(false).GetAwaiter().GetResult();
            details?.ForEach(item => softwareScan.Details.Add(new ReportEntity.OptimizeNetworkScanDetails()
            {
                ID = item.ID,
                Description = item.Description,
                OptimizationsAvailable = item.OptimizationsAvailable,
                OptimizationsDone = item.OptimizationsDone
            }));
        }

        /// <summary>
        /// Prepare tune performance result deatils for report
        /// </summary>
        /// <param name="softwareScan"></param>
        /// <param name="recordId"></param>
        private static void PrepareTunePerformanceScanDetails(ICentralDataStore centralDataStore, SoftwareScan softwareScan, long recordId)
        {
            // Same shape as the network method, reading the tune-performance summary and fix
            // records for recordId.
            TunePerformance tunePerformance = centralDataStore.GetTunePerformanceDetailsAsync(recordId).ConfigureAwait(false).GetAwaiter().GetResult();
            if (tunePerformance != null)
            {
                softwareScan.Mode = tunePerformance.LaunchContext.Equals(ELaunchContext.Manual.ToString(), StringComparison.InvariantCultureIgnoreCase) ? "Manual" : "Automatic";
                softwareScan.StartTime = tunePerformance.StartTime.ConvertToSystemDateTimeFromUnixTimeStamp().ToString("yyyy/MM/dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture);
                softwareScan.EndTime = tunePerformance.EndTime.ConvertToSystemDateTimeFromUnixTimeStamp().ToString("yyyy/MM/dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture);
                softwareScan.Result.Add(ESreResponseKeys.OptimizationsAvailable.ToString(), tunePerformance.OptimizationsAvailable);
                softwareScan.Result.Add(ESreResponseKeys.OptimizationsDone.ToString(), tunePerformance.OptimizationsDone);
                softwareScan.Result.Add(ESreResponseKeys.Status.ToString(), tunePerformance.Status);
            }

            var details = centralDataStore.GetTunePerformanceFixDetailsAsync(recordId).ConfigureAwait(false).GetAwaiter().GetResult();
            details?.ForEach(item => softwareScan.Details.Add(new ReportEntity.TunePerformanceScanDetails()
            {
                ID = item.ID,
                Description = item.Description,
                OptimizationsAvailable = item.OptimizationsAvailable,
                OptimizationsDone = item.OptimizationsDone
            }));
        }

        /// <summary>
        /// Prepare security result deatils for report
        /// </summary>
        /// <param name="softwareScan"></param>
        /// <param name="recordId"></param>
        private static void PrepareSecurityScanDetails(ICentralDataStore centralDataStore, SoftwareScan softwareScan, long recordId)
        {
            // The threat counts stay zero when there is no fix list, so both keys are still
            // reported.
            int potentialThreatsCount = 0, actualThreatCount = 0;
            AntiVirus antiVirus = centralDataStore.GetAntiVirusDetailsAsync(recordId).ConfigureAwait(false).GetAwaiter().GetResult();
            // Unlike the other features, everything here depends on the summary record, the fix
            // rows included; a missing record adds no mode, times, results or details.
            if (antiVirus != null)
            {
                softwareScan.Mode = antiVirus.LaunchContext.Equals(ELaunchContext.Manual.ToString(), StringComparison.InvariantCultureIgnoreCase) ? "Manual" : "Automatic";
                softwareScan.StartTime = antiVirus.StartTime.ConvertToSystemDateTimeFromUnixTimeStamp().ToString("yyyy/MM/dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture);
                softwareScan.EndTime = antiVirus.EndTime.ConvertToSystemDateTimeFromUnixTimeStamp().ToString("yyyy/MM/dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture);
                softwareScan.Result.Add(ESreResponseKeys.FilesScanned.ToString(), antiVirus.FilesScanned);
                softwareScan.Result.Add(ESreResponseKeys.VirusDetected.ToString(), antiVirus.VirusDetected);
                softwareScan.Result.Add(ESreResponseKeys.VirusDeleted.ToString(), antiVirus.VirusDeleted);
                softwareScan.Result.Add(ESreResponseKeys.SpywareDetected.ToString(), antiVirus.SpywareDetected);
                softwareScan.Result.Add(ESreResponseKeys.SpywareDeleted.ToString(), antiVirus.SpywareDeleted);

                var details = centralDataStore.GetAntiVirusFixDetailsAsync(recordId).ConfigureAwait(false).GetAwaiter().GetResult();
                if (details != null)
                {
                    // Only rows whose ID is exactly "File" (ordinal, case-sensitive) count as
                    // potential threats, and those also marked IsFix count as actual threats. For
                    // example, File/fixed, File/not fixed and another ID/fixed give potential 2
                    // and actual 1.
                    potentialThreatsCount = details.Count(x => !string.IsNullOrEmpty(x.ID) && x.ID.Equals("File"));
                    actualThreatCount = details.Count(x => !string.IsNullOrEmpty(x.ID) && x.ID.Equals("File") && x.IsFix);
                    details.ForEach(item => softwareScan.Details.Add(new AntiVirusDetails()
                    {
                        ID = item.ID,
                        Description = item.Description,
                        Path = item.Path,
                        Group = item.Group,
                        IsIgnore = item.IsIgnore,
                        IsFix = item.IsFix
                    }));
                }
                softwareScan.Result.Add(ESreResponseKeys.PotentialThreatsCount.ToString(), potentialThreatsCount);
                softwareScan.Result.Add(ESreResponseKeys.ActualThreatCount.ToString(), actualThreatCount);
                softwareScan.Result.Add(ESreResponseKeys.TotalUnknown.ToString(), antiVirus.TotalUnknowns);
                softwareScan.Result.Add(ESreResponseKeys.UploadedtoSGS.ToString(), antiVirus.UploadedtoSGS);
                softwareScan.Result.Add(ESreResponseKeys.Status.ToString(), antiVirus.Status);
            }
        }

        /// <summary>
        /// Prepare optimize network DIY scan result details for report
        /// </summary>
        /// <param name="softwareScan"></param>
        private static void PrepareOptimizeNetworkDIYScanDetails(ISoftwareDiagsHelper softwareDiagsHelper, SoftwareScan softwareScan, long recordId)
        {
            // DIY network reports read only status and info codes from the record; mode is always
            // "Manual", and the times come from the helper's ScanStartTime and ScanEndTime.
            DIYNetwork diyNetwork = softwareDiagsHelper.CentralDataStore.GetDIYNetworkScanResultAsync(recordId).ConfigureAwait(false).GetAwaiter().GetResult();
            if (diyNetwork != null)
            {
                softwareScan.Mode = "Manual";
                softwareScan.StartTime = softwareDiagsHelper.ScanStartTime.ConvertToSystemDateTimeFromUnixTimeStamp().ToString("yyyy/MM/dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture);
                softwareScan.EndTime = softwareDiagsHelper.ScanEndTime.ConvertToSystemDateTimeFromUnixTimeStamp().ToString("yyyy/MM/dd HH:mm:ss zzz", System.Globalization.CultureInfo.InvariantCulture);
                softwareScan.Result.Add(ESreResponseKeys.Status.ToString(), diyNetwork.Status);

                // Info is split on commas without trimming. "A,B" gives two detail rows, each
                // described by GetDIYCommandBasedOnStringInfo, while "A, B" keeps the leading
                // space in the second ID. An empty Info gives one row with an empty ID, and a null
                // Info adds no rows.
                var diyInfoCodes = diyNetwork.Info?.Split(',').ToList();
                diyInfoCodes?.ForEach(item => softwareScan.Details.Add(new DIYNetworkDetails()
                {
                    ID = item,
                    Description = softwareDiagsHelper.GetDIYCommandBasedOnStringInfo(item)
                }));
            }
        }
    }
}
