/*
 * Drives the plug-in against the scripted SRE through PluginHarness to check three paths:
 * cancelling a clean-files scan mid-run and then scanning again, terminating the SRE, and running
 * a remediation scan while its features are disabled. Outcomes are read back from the commands
 * sent, the messages and data shown, the data store and the raised events.
 */
using System.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using static SreDiagnostics.Tests.Sre;

namespace SreDiagnostics.Tests;

public class CancelTerminateAndRemediationTests
{
    /// <summary>
    /// The ScanComplete reply comes 2.5 s after the first reply, so the scan is still open when the
    /// test cancels it.
    /// </summary>
    private static Dictionary<string, object> SlowCleanFilesScan() => new()
    {
        ["CleanFiles/Scan"] = new[]
        {
            Reply("Scan", new { JobID = "CF-1" }, Progress(0, 10)),
            Reply("ScanComplete", new { JobID = "CF-1", ElapsedTime = "3", PathJson = Array.Empty<object>() }, Progress(10, 10), delayMs: 2500),
        },
    };

    [Fact]
    public void CancelStopsTheSreShowsTheCancelAndSavesTheCancelledScanThenANewScanRuns()
    {
        using var harness = new PluginHarness(SlowCleanFilesScan());
        harness.Plugin.RunCleanFileScanAsync(PluginHarness.Request("CleanFiles")).Wait();
        // Cancelling only after the first message has arrived makes sure the SRE has started
        // answering the Scan.
        Assert.True(PluginHarness.WaitFor(() => harness.Messages.Count > 0, 10));

        Assert.True(harness.Plugin.CancelScanAsync(PluginHarness.Request("CleanFiles")).Wait(TimeSpan.FromSeconds(10)));

        Assert.Equal("SoftwareScan/StopSRE", harness.SentCommands.Last());
        Assert.True(harness.Data.Last().IsScanCancelled);
        Assert.Equal("Cancel", Assert.Single(harness.Agent.CentralDataStore.CleanFiles.Records()).Status);
        harness.WaitUntilIdle();
        // This counts every process named SRE on the machine; waiting for none lets the second run
        // start its own SRE after the stopped one has exited.
        Assert.True(PluginHarness.WaitFor(() => Process.GetProcessesByName("SRE").Length == 0, 10));
        harness.Run("CleanFiles");
        Assert.Equal("SystemHasIssues", harness.Agent.CentralDataStore.CleanFiles.Records().Last().Status);

        harness.Plugin.CancelScanAsync(PluginHarness.Request("")).Wait();
        Assert.Equal(2000, harness.Messages.Last().ErrorDetails.Code);
    }

    [Fact]
    public void TerminateShutsTheSreDownResetsTheStateAndDisposesTheAgent()
    {
        using var harness = new PluginHarness(ScanAndFix("CleanFiles", [], []));
        harness.Run("CleanFiles");

        harness.Plugin.TerminateSoftwareDiagsProcessAsync().Wait();

        Assert.Equal("Terminate/ShutDownSRE", harness.SentCommands.Last());
        Assert.True(PluginHarness.WaitFor(() => Process.GetProcessesByName("SRE").Length == 0, 10));
        Assert.Equal(string.Empty, harness.Plugin.SoftwareDiagsHelper.CurrentCommand);
        // Single also requires that exactly one event was raised.
        Assert.Equal(("DisposeAgent", "DisposeSWDiagsAgent"), (harness.Agent.RaisedEvents.Single().EventName, harness.Agent.RaisedEvents.Single().Tag));
    }

    [Fact]
    public void ARemediationScanRunsUnattendedDespiteTheFeatureStatesAndReturnsTheSavedFigures()
    {
        // The scan totals are 30+12=42 files and 120+80=200 space, and the fix totals are 25+12=37
        // files and 100+80=180 space, which are the four figures the result must carry.
        using var harness = new PluginHarness(ScanAndFix("CleanFiles", [Item("TempFiles", 30, 120), Item("RecycleBin", 12, 80)], [Item("TempFiles", 25, 100), Item("RecycleBin", 12, 80)]),
            settings => settings.DisabledFeatures.AddRange([EFeatureName.SoftwareScanCleanFiles, EFeatureName.SoftwareRemediationOnCleanFiles, EFeatureName.CleanFiles]));

        // 99 names no known message id, so the call returns null; the command list below holds
        // only the second call's Scan and Fix, so this call sent nothing.
        Assert.Null(harness.Plugin.RunSoftwareOptimizationScanAsync((EApiMessageId)99).Result);
        SreResponseData result = harness.Plugin.RunSoftwareOptimizationScanAsync(EApiMessageId.ManualCleanFilesScan).Result;

        Assert.Equal(["CleanFiles/Scan", "CleanFiles/Fix"], harness.SentCommands);
        Assert.Equal((42, 37, 200, 180), (result.ScannedFiles, result.DeletedFiles, result.ScannedSpace, result.SpaceRecovered));
        Assert.Equal("Remediation", harness.Agent.CentralDataStore.CleanFiles.Records().Single().ScanSource);
        Assert.Empty(harness.Agent.CentralDataStore.AppStates);
    }
}
