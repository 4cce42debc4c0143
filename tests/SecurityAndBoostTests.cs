/*
 * Tests the Security scan, the FixPup fix that follows it, and BoostPerformance, which runs
 * CleanFiles then TunePerformance as one job. The Security scenario walks the scan through stages
 * and reports three found items in one group; its fix reply reports two deleted. The tests check
 * UI progress, the AntiVirus record, the notification shown, the safe list and report files. They
 * also check the FixPup message sent to SRE, the entitlement and project-type rules that decide
 * whether anything is sent, and how Boost merges the progress of its two jobs.
 */
using System.Text.Json;
using Torritix.DordeTor.Client.DomainModel;
using static SreDiagnostics.Tests.Sre;

namespace SreDiagnostics.Tests;

public class SecurityAndBoostTests
{
    /// <summary>
    /// All three found items share the group "BrowserHelper", which is the group FixPup later asks
    /// to fix.
    /// </summary>
    private static readonly object[] PupFound =
    [
        new { ID = "Registry", Description = "Toolbar entry", Path = "HKCU/Toolbar", Group = "BrowserHelper" },
        new { ID = "File", Description = "Toolbar binary", Path = "/opt/tb.bin", Group = "BrowserHelper" },
        new { ID = "File", Description = "Toolbar updater", Path = "/opt/tb-update.bin", Group = "BrowserHelper" },
    ];

    /// <summary>
    /// The third reply lowers the raw value from 50 to 40 while the stage moves from STAGE2 to
    /// STAGE6. The expected UI progress still rises from 16 to 63, so the test ties progress to the
    /// stage rather than to the raw count.
    /// </summary>
    private static Dictionary<string, object> SecurityScenario() => new()
    {
        ["Security/Scan"] = new[]
        {
            Reply("Scan", new { JobID = "SEC-1" }, Progress(0, 100)),
            Reply("ScanStatus", new { JobID = "SEC-1", CurrentActivity = "STAGE2" }, Progress(50, 100)),
            Reply("ScanStatus", new { JobID = "SEC-1", CurrentActivity = "STAGE6" }, Progress(40, 100)),
            Reply("ScanComplete", new
            {
                JobId = "SEC-1", ElapsedTime = "30", FilesScanned = 5000, VirusDetected = 0, SpywareDetected = 2, SpywareCount = 2,
                TotalMaliciousFilesDetected = 0, InfectedHits = 2, CurrentActivity = "STAGE6", PathJson = PupFound,
            }, Progress(100, 100)),
        },
        ["Security/Fix"] = new[]
        {
            Reply("Fix", new { JobID = "SEC-2" }, Progress(0, 2)),
            Reply("FixComplete", new
            {
                JobId = "SEC-1", ElapsedTime = "8", SpywareDetected = 2, SpywareDeleted = 2,
                FixPathJson = new[]
                {
                    new { ID = "File", Description = "Toolbar binary", Path = "/opt/tb.bin", Group = "BrowserHelper", IsFix = true },
                    new { ID = "File", Description = "Toolbar updater", Path = "/opt/tb-update.bin", Group = "BrowserHelper", IsFix = true },
                },
            }, Progress(2, 2)),
        },
    };

    [Fact]
    public void SecurityScanTracksStagesSavesTheRecordNotifiesCleansTheSafeListAndReports()
    {
        // Starts with "OldToolbar" on the safe list; after the scan the list must be empty.
        using var harness = new PluginHarness(SecurityScenario(), settings => settings.SafeListedAvGroups.Add("OldToolbar"));

        harness.Run("Security");

        // The first four values come from the four scan replies; only the last message must reach
        // 100.
        Assert.Equal([0, 16, 63, 90], harness.Messages.Take(4).Select(message => message.Progress));
        Assert.Equal(100, harness.Messages.Last().Progress);
        AntiVirus record = Assert.Single(harness.Agent.CentralDataStore.AntiViruses.Records());
        Assert.Equal((5000, 2, "SEC-1"), (record.FilesScanned, record.SpywareDetected, record.CurrentJobId));
        // Exactly one notification, PupDetected, must be shown, and IsScanCompleted must be stored
        // as the string "true".
        Assert.Equal(ENotificationName.PupDetected, Assert.Single(harness.Agent.NotificationManager.Shown).Name);
        Assert.Empty(harness.Agent.Settings.SafeListedAvGroups);
        Assert.Equal("true", harness.Agent.Settings.AppSettings["IsScanCompleted"]);
        JsonElement result = PluginHarness.ReadReport(Assert.Single(harness.Reports("Security"))).GetProperty("Result");
        Assert.Equal(2, result.GetProperty("PotentialThreatsCount").GetInt32());
    }

    [Fact]
    public void FixPupSendsTheFixForTheLatestScanAndSavesItAgainstThatRecord()
    {
        using var harness = new PluginHarness(SecurityScenario());
        harness.Run("Security");
        SoftwareScanRequest fixPup = PluginHarness.Request("FixPup");
        // FixParam picks the group to fix and Ignore names a group to leave out. Both must appear
        // in the Fix message sent to SRE, together with the JobId "SEC-1" from the earlier scan.
        fixPup.FixParam = ["BrowserHelper"];
        fixPup.Ignore = ["OldToolbar"];

        harness.Run(fixPup);

        // Last picks the Fix sent by the FixPup run rather than anything sent during the earlier
        // Security run.
        JsonElement fix = harness.Sent.Last(message => message.GetProperty("MessageHeader").GetProperty("Command").GetString() == "Fix");
        JsonElement sent = fix.GetProperty("MessageHeader").GetProperty("Message");
        Assert.Equal("Security", fix.GetProperty("MessageHeader").GetProperty("MessageID").GetString());
        Assert.Equal("BrowserHelper", sent.GetProperty("FixParam")[0].GetString());
        Assert.Equal("OldToolbar", sent.GetProperty("Ignore")[0].GetString());
        Assert.Equal("SEC-1", sent.GetProperty("JobId").GetString());
        Assert.Contains(harness.Data, data => data.Command == "FixComplete" && data.IsRedirectRequired);
        // A single record holding SpywareDeleted 2 and the scan's FilesScanned 5000 shows the fix
        // is saved into the same AntiVirus record, not a new one.
        AntiVirus record = Assert.Single(harness.Agent.CentralDataStore.AntiViruses.Records());
        Assert.Equal((2, 5000), (record.SpywareDeleted, record.FilesScanned));
        // The report names are sorted and the last one is taken as the fix report.
        JsonElement result = PluginHarness.ReadReport(harness.Reports("Security").Order().Last()).GetProperty("Result");
        Assert.Equal(2, result.GetProperty("ActualThreatCount").GetInt32());
    }

    [Fact]
    public void FixPupIsRefusedWhenPupFixIsNotEntitled()
    {
        using var harness = new PluginHarness(SecurityScenario(), settings => settings.DisabledFeatures.Add(EFeatureName.PupFix));

        harness.Run("FixPup");

        // Code 2016 and an empty transcript: without the PupFix entitlement nothing reaches SRE,
        // not even Init.
        Assert.Equal(2016, Assert.Single(harness.Messages).ErrorDetails.Code);
        Assert.Empty(harness.Sent);
    }

    [Theory]
    [InlineData(EProjectType.Consumer, true)]
    [InlineData(EProjectType.Commercial, false)]
    public void OnlyTheConsumerProcessorScansWhenTheSoftwareScanFeatureIsOff(EProjectType subClient, bool scanned)
    {
        using var harness = new PluginHarness(SecurityScenario(), settings =>
        {
            // With the SoftwareScan feature disabled, a Consumer sub-client must still send
            // Security/Scan and a Commercial one must not.
            settings.SubClientType = subClient;
            settings.DisabledFeatures.Add(EFeatureName.SoftwareScan);
        });

        harness.Run("Security");

        Assert.Equal(scanned, harness.SentCommands.Contains("Security/Scan"));
    }

    private static Dictionary<string, object> BoostScenario(object[] cleanFilesFound)
    {
        // CleanFiles uses the same list for found and fixed items. The TunePerformance scan has no
        // opening Scan reply, and its fix has only a FixComplete reply.
        Dictionary<string, object> scenario = ScanAndFix("CleanFiles", cleanFilesFound, cleanFilesFound);
        scenario["TunePerformance/Scan"] = new[]
        {
            Reply("ScanStatus", new { JobID = "TP-1" }, Progress(3, 4)),
            Reply("ScanComplete", new { JobID = "TP-1", ElapsedTime = "9", PathJson = new[] { Item("StartupApps", 4) } }, Progress(4, 4)),
        };
        scenario["TunePerformance/Fix"] = new[]
        {
            Reply("FixComplete", new { JobID = "TP-2", ElapsedTime = "6", FixPathJson = new[] { Item("StartupApps", 3) } }, Progress(5, 5)),
        };
        return scenario;
    }

    [Fact]
    public void BoostPerformanceCleansThenTunesWithOneProgress()
    {
        using var harness = new PluginHarness(BoostScenario([Item("TempFiles", 30, 120)]));

        harness.Run("BoostPerformance");

        Assert.Equal(["CleanFiles/Scan", "CleanFiles/Fix", "TunePerformance/Scan", "TunePerformance/Fix"], harness.SentCommands);
        // SkipLast(1) leaves out the final message, which carries the ScanName "BoostPerformance".
        List<SreResponseData> progress = harness.Data.SkipLast(1).ToList();
        // The CleanFiles values stay within 0–50 and the TunePerformance values within 50–100. For
        // example, 90 at the end of a standalone CleanFiles scan appears here as 45.
        Assert.Equal([0, 22, 45, 45, 47, 50, 84, 95, 100], progress.Select(data => data.CurrValue));
        Assert.Equal(["CleanFiles", "TunePerformance"], progress.Select(data => data.ScanName).Distinct());
        Assert.Equal("BoostPerformance", harness.Data.Last().ScanName);
        // The Boost state is expected to be cleared once the combined flow ends.
        Assert.Null(harness.Plugin.SoftwareDiagsHelper.BoostPerformanceInfo);
    }

    [Fact]
    public void BoostPerformanceSkipsTheCleanFilesFixWhenNothingIsFoundAndGoesOnToTune()
    {
        using var harness = new PluginHarness(BoostScenario([]));

        harness.Run("BoostPerformance");

        Assert.Equal(["CleanFiles/Scan", "TunePerformance/Scan", "TunePerformance/Fix"], harness.SentCommands);
        // With nothing found, the CleanFiles fix values 45 and 47 are absent, and progress goes
        // straight from 45 to the tuning values starting at 50.
        Assert.Equal([0, 22, 45, 50, 84, 95, 100], harness.Messages.SkipLast(1).Select(message => message.Progress));
    }
}
