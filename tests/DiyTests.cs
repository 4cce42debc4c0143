/*
 * Checks the DIY troubleshooting flows against the scripted SRE. It covers how a network package
 * name becomes the UI command and the saved analysis status, and how a three-step DIY1 session
 * behaves when its middle step reports an SRE error. It also checks how DIY6, DIY13 and DIY15
 * build their summaries from the scan and fix replies.
 */
using Torritix.DordeTor.Client.DomainModel;
using static SreDiagnostics.Tests.Sre;

namespace SreDiagnostics.Tests;

public class DiyTests
{
    /// <summary>
    /// The columns are job, SRE command, completion reply, package name, expected UI command and
    /// expected analysis status; the DIY1 job maps DIY1.1 to UIAskOption with NoResult but DIY1.6
    /// to SystemOnline with FindNotRequired, so within one job the package decides the outcome.
    /// </summary>
    [Theory]
    [InlineData("DIY1", "DIY1/Troubleshoot", "TroubleshootComplete", "DIY1.1", "UIAskOption", "NoResult")]
    [InlineData("DIY1", "DIY1/Troubleshoot", "TroubleshootComplete", "DIY1.6", "SystemOnline", "FindNotRequired")]
    [InlineData("DIY3", "DIY3/Troubleshoot", "TroubleshootComplete", "DIY000", "Success", "FindNotRequired")]
    [InlineData("DIY4", "DIY4/Troubleshoot", "TroubleshootComplete", "DIY001", "Error", "FindRequired")]
    [InlineData("DIY5", "DIY5/TroubleshootWireless", "TroubleshootWirelessComplete", "DIY1.7", "Error", "FindRequired")]
    [InlineData("DIY20", "DIY20/TroubleshootNetwork", "TroubleshootNetworkComplete", "DIY1.5", "TroubleshootNetworkComplete", "NoResult")]
    public void NetworkTroubleshootingMapsThePackageToTheUiCommandAndSavesTheAnalysis(string job, string sreCommand, string complete, string package, string uiCommand, string status)
    {
        // Only the tested command is scripted, with HitCount set equal to the package name.
        using var harness = new PluginHarness(new Dictionary<string, object>
        {
            [sreCommand] = new[] { Reply(complete, new { JobID = "D-1", PackageName = package, HitCount = package }) },
        });

        // The job name serves as both request and type, and the SRE command must arrive under that
        // name as its message id for the scripted reply to match.
        harness.Run(job, type: job);

        Assert.Equal([sreCommand], harness.SentCommands);
        SreResponseData shown = harness.Data.Last();
        Assert.Equal((uiCommand, package, true), (shown.Command, shown.Info, shown.IsRedirectRequired));
        DIYNetwork analysis = Assert.Single(harness.Agent.CentralDataStore.DIYNetworks.Values);
        Assert.Equal((job, status), (analysis.MessageId, analysis.Status));
        Assert.StartsWith(job + "_", Path.GetFileName(Assert.Single(harness.Reports("DIY"))));
    }

    [Fact]
    public void ADiySessionRunsItsStepsOnOneSreAndARetryAfterAnSreErrorUpdatesTheAnalysis()
    {
        using var harness = new PluginHarness(new Dictionary<string, object>
        {
            ["DIY1/Troubleshoot"] = new[] { Reply("TroubleshootComplete", new { PackageName = "DIY1.1", HitCount = "DIY1.1" }) },
            ["DIY1/TroubleshootWireless"] = new[] { Reply("TroubleshootWirelessComplete", new { PackageName = "DIY1.3", HitCount = "DIY1.1,DIY1.3" }, errorDetails: "adapter busy") },
            ["DIY1/Recheck"] = new[] { Reply("RecheckComplete", new { PackageName = "DIY000", HitCount = "DIY1.1,DIY1.3,DIY000" }) },
        });

        // The three steps use the job names DIY1, DIY1Wireless and DIY1Recheck, yet the scenario
        // keys and the command list show that all of them reach the SRE under the DIY1 id.
        harness.Run("DIY1", type: "DIY1");
        harness.Run("DIY1Wireless", type: "DIY1Wireless");
        harness.Run("DIY1Recheck", type: "DIY1Recheck");

        Assert.Equal(["DIY1/Troubleshoot", "DIY1/TroubleshootWireless", "DIY1/Recheck"], harness.SentCommands);
        Assert.Equal(["UIAskOption", "WirelessNetworksAvilable", "Success"], harness.Data.Where(data => data.IsRedirectRequired).Select(data => data.Command));
        // The errorDetails of the Wireless reply surfaces as exactly one message with code 2012,
        // and the session still goes on to the Recheck.
        Assert.Equal(2012, harness.Messages.Single(message => message.ErrorDetails != null).ErrorDetails.Code);
        // The three steps leave only two analyses, and the last one's Info is the HitCount from
        // the Recheck reply.
        Assert.Equal(["NoResult", "FindNotRequired"], harness.Agent.CentralDataStore.DIYNetworks.Values.Select(analysis => analysis.Status));
        Assert.Equal("DIY1.1,DIY1.3,DIY000", harness.Agent.CentralDataStore.DIYNetworks.Values.Last().Info);
    }

    [Fact]
    public void Diy6ScansFixesAndSummarisesTheThreats()
    {
        // The script plays the whole DIY6 run in order: start, scan status, a scan result with one
        // threat, fix status, and a fix result that deletes the threat and asks for a reboot.
        using var harness = new PluginHarness(new Dictionary<string, object>
        {
            ["DIY6/Troubleshoot"] = new[]
            {
                Reply("Troubleshoot", new { JobID = "DIY6-1", CurrentTask = "Security check" }),
                Reply("ScanStatus", new { JobID = "DIY6-1" }, Progress(1, 2)),
                Reply("ScanComplete", new { JobId = "DIY6-1", ElapsedTime = "20", FilesScanned = 1200, VirusDetected = 1, SpywareDetected = 1,
                    PathJson = new[] { new { ID = "File", Description = "Trojan", Path = "/tmp/evil.bin", Group = "Trojan" } } }),
                Reply("FixStatus", new { JobID = "DIY6-1" }),
                Reply("FixComplete", new { JobId = "DIY6-1", ElapsedTime = "22", VirusDetected = 1, VirusDeleted = 1, SpywareDetected = 1, SpywareDeleted = 1, RebootRequired = "true",
                    FixPathJson = new[] { new { ID = "File", Description = "Trojan", Path = "/tmp/evil.bin", Group = "Trojan", IsFix = true } } }),
            },
        });

        harness.Run("DIY6", type: "DIY6");

        SreResponseData summary = harness.Data.Last();
        Assert.Equal(("UITroubleshootComplete", "DIY006"), (summary.Command, summary.Info));
        // RebootRequired arrives as the string "true" and is shown as a bool.
        Assert.Equal((1, 1, 1, 1, true), (summary.VirusDetected, summary.VirusDeleted, summary.SpywareDetected, summary.SpywareDeleted, summary.RebootRequired));
        AntiVirus record = Assert.Single(harness.Agent.CentralDataStore.AntiViruses.Records());
        // The saved record merges both halves: FilesScanned 1200 comes from ScanComplete and
        // VirusDeleted 1 comes from FixComplete.
        Assert.Equal(("DIY6", 1200, 1), (record.DIY, record.FilesScanned, record.VirusDeleted));
    }

    /// <summary>
    /// Shared by DIY13 and DIY15, the script runs start, scan status, a scan result listing the
    /// found items, then TroubleshootComplete with RebootRequired "true". The items decide the
    /// summary figures.
    /// </summary>
    private static Dictionary<string, object> TroubleshootWithScan(string id, object[] found) => new()
    {
        [$"{id}/Troubleshoot"] = new[]
        {
            Reply("Troubleshoot", new { JobID = $"{id}-1" }),
            Reply("ScanStatus", new { JobID = $"{id}-1" }, Progress(1, 2)),
            Reply("ScanComplete", new { JobID = $"{id}-1", ElapsedTime = "10", PathJson = found }),
            Reply("TroubleshootComplete", new { JobID = $"{id}-1", RebootRequired = "true" }),
        },
    };

    [Fact]
    public void Diy13SummarisesTheCleanFilesReadBackFromTheDataStore()
    {
        // The totals the summary must show are 16+9=25 files and 64+36=100 space.
        using var harness = new PluginHarness(TroubleshootWithScan("DIY13", [Item("TempFiles", 16, 64), Item("Thumbnails", 9, 36)]));

        harness.Run("DIY13", type: "DIY13");

        SreResponseData summary = harness.Data.Last();
        Assert.Equal(("UITroubleshootComplete", "DIY0013", 25, 100), (summary.Command, summary.Info, summary.ScannedFiles, summary.ScannedSpace));
        Assert.Equal("DIY13", Assert.Single(harness.Agent.CentralDataStore.CleanFiles.Records()).DIY);
    }

    [Fact]
    public void Diy15SummarisesTheOptimizationsReadBackFromTheDataStore()
    {
        // The two items give 5+2=7 optimizations, and RebootRequired comes from the
        // TroubleshootComplete reply.
        using var harness = new PluginHarness(TroubleshootWithScan("DIY15", [Item("StartupApps", 5), Item("VisualEffects", 2)]));

        harness.Run("DIY15", type: "DIY15");

        SreResponseData summary = harness.Data.Last();
        Assert.Equal(("UITroubleshootComplete", "DIY0015", 7, true), (summary.Command, summary.Info, summary.OptimizationsAvailable, summary.RebootRequired));
        Assert.Equal("DIY15", Assert.Single(harness.Agent.CentralDataStore.TunePerformances.Records()).DIY);
    }
}
