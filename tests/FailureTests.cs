/*
 * Runs the plug-in's job flows through PluginHarness in ways that should fail, and checks how each
 * one ends. Each test builds a harness, sometimes with a scenario of SRE replies or changed host
 * settings, and runs one job. It then checks the error code in the single UI message and what
 * reached the SRE transcript. The cases are an install folder holding no SRE program, an error
 * carried inside an SRE reply, a step that gets no reply, the SRE process being killed mid scan,
 * and a blank scan id.
 */
using System.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using static SreDiagnostics.Tests.Sre;

namespace SreDiagnostics.Tests;

public class FailureTests
{
    [Fact]
    public void AMissingSreProgramGivesSreLaunchErrorAndEndsTheFlow()
    {
        // A fresh empty temp folder holds no SRE program, so the expected code is 2002 and the
        // empty transcript shows nothing was ever sent.
        using var harness = new PluginHarness(configure: settings => settings.InstallDetails.InstallDir = Directory.CreateTempSubdirectory().FullName);

        harness.Run("CleanFiles");

        Assert.Equal(2002, Assert.Single(harness.Messages).ErrorDetails.Code);
        Assert.Empty(harness.Sent);
    }

    [Fact]
    public void AnSreErrorInAMessageTerminatesTheFlowAndReachesTheUi()
    {
        var scenario = ScanAndFix("OptimizeNetwork", [Item("DnsCache", 2)], [Item("DnsCache", 2)]);
        // Replaces the scan replies with one ScanStatus carrying error 501. The UI must get code
        // 2012 with the SRE description inside it, and only the scan command was sent, so the fix
        // step never ran.
        scenario["OptimizeNetwork/Scan"] = new[] { Reply("ScanStatus", new { JobID = "ON-1" }, Progress(1, 2), errorDetails: new { Code = 501, Description = "Adapter query failed" }) };
        using var harness = new PluginHarness(scenario);

        harness.Run("OptimizeNetwork");

        ErrorDetails error = Assert.Single(harness.Messages).ErrorDetails;
        Assert.Equal(2012, error.Code);
        Assert.Contains("Adapter query failed", error.Description);
        Assert.Equal(["OptimizeNetwork/Scan"], harness.SentCommands);
    }

    [Fact]
    public void AStepWithNoReplyTimesOutWithStepTimeoutError()
    {
        // An empty reply list means the scan is never answered, and a one-second step limit keeps
        // the wait short before code 2003 is expected.
        using var harness = new PluginHarness(new Dictionary<string, object> { ["TunePerformance/Scan"] = Array.Empty<object>() },
            settings => settings.MaxStepTimeoutSeconds = 1);

        harness.Run("TunePerformance");

        Assert.Equal(2003, Assert.Single(harness.Messages).ErrorDetails.Code);
    }

    [Fact]
    public void TheSreExitingMidScanEndsTheFlowWithTheFinalMessages()
    {
        using var harness = new PluginHarness(new Dictionary<string, object>
        {
            ["CleanFiles/Scan"] = new[] { Reply("Scan", new { JobID = "CF-1" }, Progress(0, 10)), Reply("ScanComplete", delayMs: 30000) },
        });
        // Calls the plug-in directly instead of Run, because Run would wait for the flow to end,
        // and here that waits on the ScanComplete reply delayed by 30000 ms.
        harness.Plugin.RunCleanFileScanAsync(PluginHarness.Request("CleanFiles")).Wait();
        Assert.True(PluginHarness.WaitFor(() => harness.Messages.Count > 0, 10));

        // Exactly one process named SRE must exist here, otherwise Single throws.
        Process.GetProcessesByName("SRE").Single().Kill();
        harness.WaitUntilIdle();

        // Skip(1) drops the first progress message, so only the messages after the kill are
        // compared.
        Assert.Equal([("ScanUIStatus", false), ("FixUIStatus", true)], harness.Data.Skip(1).Select(data => (data.Command, data.IsRedirectRequired)));
    }

    [Fact]
    public void AScanWithoutScanIdIsAnInvalidRequest()
    {
        using var harness = new PluginHarness();

        // A single-space scan id falls to the default branch of Run; code 2000 and an empty
        // transcript are expected.
        harness.Run(PluginHarness.Request(" "));

        Assert.Equal(2000, Assert.Single(harness.Messages).ErrorDetails.Code);
        Assert.Empty(harness.Sent);
    }
}
