/*
 * Runs the CleanFiles, OptimizeNetwork and TunePerformance flows against scan-and-fix scenarios.
 * Each test checks the commands sent, the progress sequence, the record saved in the central data
 * store and the report file. Other tests check that CleanFiles stops after the scan when nothing
 * is found or its feature is disabled. Disabling one step's feature must leave only the other
 * command.
 */
using System.Text.Json;
using Torritix.DordeTor.Client.DomainModel;
using static SreDiagnostics.Tests.Sre;

namespace SreDiagnostics.Tests;

public class ScanTests
{
    /// <summary>
    /// These match scan replies 0/10, 5/10 and 10/10 mapped onto 0–90, then fix replies 0/2, 1/2
    /// and 2/2 onto 90–100. For example, 5 of 10 gives 45 and 1 of 2 gives 95; each test appends
    /// one trailing 0.
    /// </summary>
    private static readonly int[] ScanAndFixProgress = [0, 45, 90, 90, 95, 100];

    [Fact]
    public void CleanFilesScansFixesSavesTheSumsAndReports()
    {
        // Scan totals are 30+12 = 42 files and 120+80 = 200 MB. Fix totals are 25+12 = 37 files
        // and 100+80 = 180 MB, which are the four values checked in the saved record.
        var scenario = ScanAndFix("CleanFiles", [Item("TempFiles", 30, 120), Item("RecycleBin", 12, 80)], [Item("TempFiles", 25, 100), Item("RecycleBin", 12, 80)]);
        using var harness = new PluginHarness(scenario, settings =>
        {
            // These settings must reach SRE in the Init message as Locale "en-GB" and Entitlement
            // "Active".
            settings.AppSettings["Locale"] = "en-GB";
            settings.Warranty = new WarrantyDetails { Status = EWarrantyStatus.Active };
        });

        harness.Run("CleanFiles");

        // The Init message is found by its MessageID. Its Context of "Manual" matches the manual
        // launch context that Request sets.
        JsonElement init = harness.Sent.First(message => message.GetProperty("MessageHeader").GetProperty("MessageID").GetString() == "Init");
        JsonElement initAnswer = init.GetProperty("MessageHeader").GetProperty("Message");
        Assert.Equal("en-GB", initAnswer.GetProperty("Locale").GetString());
        Assert.Equal("Active", initAnswer.GetProperty("Entitlement").GetString());
        Assert.Equal("http://127.0.0.1/hashlookup", initAnswer.GetProperty("HashLookupURL").GetString());
        Assert.Equal("Manual", initAnswer.GetProperty("Context").GetString());
        Assert.Equal(["CleanFiles/Scan", "CleanFiles/Fix"], harness.SentCommands);
        // The trailing 0 is the progress of the last message, which follows the fix's 100.
        Assert.Equal([.. ScanAndFixProgress, 0], harness.Messages.Select(message => message.Progress));
        Assert.True(harness.Data.Last().IsRedirectRequired);
        CleanFile record = Assert.Single(harness.Agent.CentralDataStore.CleanFiles.Records());
        Assert.Equal((42, 200, 37, 180), (record.ScannedFiles, record.PotentialRecoveryInMB, record.DeletedFiles, record.RecoveredStorageInMB));
        JsonElement result = PluginHarness.ReadReport(Assert.Single(harness.Reports("CleanFiles"))).GetProperty("Result");
        Assert.Equal(37, result.GetProperty("DeletedFiles").GetInt32());
        Assert.Equal(200, result.GetProperty("PotentialRecoveryInMB").GetInt32());
    }

    [Fact]
    public void OptimizeNetworkScansFixesSavesTheSumsAndReports()
    {
        // Available is 2+3 = 5 and done is 2+1 = 3, the pair checked in the record.
        using var harness = new PluginHarness(ScanAndFix("OptimizeNetwork", [Item("DnsCache", 2), Item("TcpTuning", 3)], [Item("DnsCache", 2), Item("TcpTuning", 1)]));

        harness.Run("OptimizeNetwork");

        Assert.Equal([.. ScanAndFixProgress, 0], harness.Messages.Select(message => message.Progress));
        OptimizeNetwork record = Assert.Single(harness.Agent.CentralDataStore.OptimizeNetworks.Records());
        Assert.Equal((5, 3), (record.OptimizationsAvailable, record.OptimizationsDone));
        JsonElement result = PluginHarness.ReadReport(Assert.Single(harness.Reports("OptimizeNetwork"))).GetProperty("Result");
        Assert.Equal(3, result.GetProperty("OptimizationsDone").GetInt32());
    }

    [Fact]
    public void TunePerformanceScansFixesSavesTheSumsAndReports()
    {
        // The scan finds 4+1 = 5 items and the fix reports 3, so available is 5 and done is 3.
        using var harness = new PluginHarness(ScanAndFix("TunePerformance", [Item("StartupApps", 4), Item("PowerPlan", 1)], [Item("StartupApps", 3)]));

        harness.Run("TunePerformance");

        Assert.Equal([.. ScanAndFixProgress, 0], harness.Messages.Select(message => message.Progress));
        TunePerformance record = Assert.Single(harness.Agent.CentralDataStore.TunePerformances.Records());
        Assert.Equal((5, 3), (record.OptimizationsAvailable, record.OptimizationsDone));
        Assert.Single(harness.Reports("TunePerformance"));
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public void CleanFilesWithNothingToFixOrNoFixEntitlementStopsAfterTheScan(bool somethingFound, bool fixFeatureDisabled)
    {
        // The two cases are nothing found with fixing allowed, and something found with the
        // CleanFiles feature disabled. Both expect only the scan command and a status of
        // "SystemHasIssues".
        object[] found = somethingFound ? [Item("TempFiles", 30, 120)] : [];
        using var harness = new PluginHarness(ScanAndFix("CleanFiles", found, found), settings =>
        {
            if (fixFeatureDisabled) settings.DisabledFeatures.Add(EFeatureName.CleanFiles);
        });

        harness.Run("CleanFiles");

        Assert.Equal(["CleanFiles/Scan"], harness.SentCommands);
        // Without a fix step, the scan's own message must reach 100, and that message must not ask
        // for a redirect.
        MessageResponse final = harness.Messages.First(message => message.Progress == 100);
        Assert.False(((SreResponseData)final.ResponseData).IsRedirectRequired);
        Assert.Equal("SystemHasIssues", Assert.Single(harness.Agent.CentralDataStore.CleanFiles.Records()).Status);
        Assert.Single(harness.Reports("CleanFiles"));
    }

    [Theory]
    [InlineData(EFeatureName.SoftwareRemediationOnCleanFiles, "CleanFiles/Scan")]
    [InlineData(EFeatureName.SoftwareScanCleanFiles, "CleanFiles/Fix")]
    public void ADisabledFeatureLeavesItsStepOut(EFeatureName disabled, string onlyCommandSent)
    {
        using var harness = new PluginHarness(ScanAndFix("CleanFiles", [Item("TempFiles", 30, 120)], [Item("TempFiles", 30, 120)]),
            settings => settings.DisabledFeatures.Add(disabled));

        harness.Run("CleanFiles");

        Assert.Equal([onlyCommandSent], harness.SentCommands);
    }
}
