namespace Torritix.DordeTor.Client.Plugin.SoftwareRemediation.PluginHelper
{
    /// <summary>
    /// Keys of the messages exchanged with the SRE and of the scan reports
    /// </summary>
    public enum ESreResponseKeys
    {
        /// <summary>
        /// Represents the ActualThreatCount key
        /// </summary>
        ActualThreatCount,

        /// <summary>
        /// Represents the CurrentActivity key
        /// </summary>
        CurrentActivity,

        /// <summary>
        /// Represents the CurrentPUPName key
        /// </summary>
        CurrentPUPName,

        /// <summary>
        /// Represents the CurrentProgressValue key
        /// </summary>
        CurrentProgressValue,

        /// <summary>
        /// Represents the CurrentSession key
        /// </summary>
        CurrentSession,

        /// <summary>
        /// Represents the CurrentTask key
        /// </summary>
        CurrentTask,

        /// <summary>
        /// Represents the CurrentValue key
        /// </summary>
        CurrentValue,

        /// <summary>
        /// Represents the DeletedFiles key
        /// </summary>
        DeletedFiles,

        /// <summary>
        /// Represents the ElapsedTime key
        /// </summary>
        ElapsedTime,

        /// <summary>
        /// Represents the EnableAppVul key
        /// </summary>
        EnableAppVul,

        /// <summary>
        /// Represents the ExcludeArtifact key
        /// </summary>
        ExcludeArtifact,

        /// <summary>
        /// Represents the FilesScanned key
        /// </summary>
        FilesScanned,

        /// <summary>
        /// Represents the FixEligibleUserList key
        /// </summary>
        FixEligibleUserList,

        /// <summary>
        /// Represents the FixParam key
        /// </summary>
        FixParam,

        /// <summary>
        /// Represents the FixPathJson key
        /// </summary>
        FixPathJson,

        /// <summary>
        /// Represents the FixTypes key
        /// </summary>
        FixTypes,

        /// <summary>
        /// Represents the HashDb_InstallPath key
        /// </summary>
        HashDb_InstallPath,

        /// <summary>
        /// Represents the HitCount key
        /// </summary>
        HitCount,

        /// <summary>
        /// Represents the Ignore key
        /// </summary>
        Ignore,

        /// <summary>
        /// Represents the InfectedHits key
        /// </summary>
        InfectedHits,

        /// <summary>
        /// Represents the IsAdmin key
        /// </summary>
        IsAdmin,

        /// <summary>
        /// Represents the JobID key
        /// </summary>
        JobID,

        /// <summary>
        /// Represents the JobId key
        /// </summary>
        JobId,

        /// <summary>
        /// Represents the LastScanID key
        /// </summary>
        LastScanID,

        /// <summary>
        /// Represents the ListOfFixTypes key
        /// </summary>
        ListOfFixTypes,

        /// <summary>
        /// Represents the MarkedForDeletion key
        /// </summary>
        MarkedForDeletion,

        /// <summary>
        /// Represents the MaxProgressValue key
        /// </summary>
        MaxProgressValue,

        /// <summary>
        /// Represents the MaximumValue key
        /// </summary>
        MaximumValue,

        /// <summary>
        /// Represents the OptimizationsAvailable key
        /// </summary>
        OptimizationsAvailable,

        /// <summary>
        /// Represents the OptimizationsDone key
        /// </summary>
        OptimizationsDone,

        /// <summary>
        /// Represents the PackageName key
        /// </summary>
        PackageName,

        /// <summary>
        /// Represents the PathJson key
        /// </summary>
        PathJson,

        /// <summary>
        /// Represents the PotentialRecoveryInMB key
        /// </summary>
        PotentialRecoveryInMB,

        /// <summary>
        /// Represents the PotentialThreatsCount key
        /// </summary>
        PotentialThreatsCount,

        /// <summary>
        /// Represents the RebaselineHashDbOnComplete key
        /// </summary>
        RebaselineHashDbOnComplete,

        /// <summary>
        /// Represents the RebootRequired key
        /// </summary>
        RebootRequired,

        /// <summary>
        /// Represents the RecoveredStorageInMB key
        /// </summary>
        RecoveredStorageInMB,

        /// <summary>
        /// Represents the ScanType key
        /// </summary>
        ScanType,

        /// <summary>
        /// Represents the ScannedFiles key
        /// </summary>
        ScannedFiles,

        /// <summary>
        /// Represents the SpywareCount key
        /// </summary>
        SpywareCount,

        /// <summary>
        /// Represents the SpywareDeleted key
        /// </summary>
        SpywareDeleted,

        /// <summary>
        /// Represents the SpywareDetected key
        /// </summary>
        SpywareDetected,

        /// <summary>
        /// Represents the SpywareMarkedToDelete key
        /// </summary>
        SpywareMarkedToDelete,

        /// <summary>
        /// Represents the Stage key
        /// </summary>
        Stage,

        /// <summary>
        /// Represents the StageStatus key
        /// </summary>
        StageStatus,

        /// <summary>
        /// Represents the Status key
        /// </summary>
        Status,

        /// <summary>
        /// Represents the TotalMaliciousFilesDetected key
        /// </summary>
        TotalMaliciousFilesDetected,

        /// <summary>
        /// Represents the TotalUnknown key
        /// </summary>
        TotalUnknown,

        /// <summary>
        /// Represents the TotalUnknowns key
        /// </summary>
        TotalUnknowns,

        /// <summary>
        /// Represents the UploadedtoSGS key
        /// </summary>
        UploadedtoSGS,

        /// <summary>
        /// Represents the UseRebaselining key
        /// </summary>
        UseRebaselining,

        /// <summary>
        /// Represents the VirusDeleted key
        /// </summary>
        VirusDeleted,

        /// <summary>
        /// Represents the VirusDetected key
        /// </summary>
        VirusDetected
    }
}
