/*
 * Drives one plug-in through start, jobs and stop for a single test. The constructor clears the
 * plug-in's static container and writes the scenario as JSON to a temp file. It points the
 * SRE_SCENARIO and SRE_TRANSCRIPT environment variables at temp files, builds the agent and
 * plug-in, and collects every ProgressEvent. It then starts the plug-in and raises PluginsStarted.
 * Because the environment variables and the container are process-wide, the assembly turns off
 * parallel test runs. Dispose stops the plug-in, waits for SRE processes to exit, and deletes the
 * temp files and the program data folder.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Torritix.Client.Framework;
using Torritix.Client.Framework.Common;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SreDiagnostics.Tests;

/// <summary>
/// Loads the plug-in as the host does (stand-in agent, OnStartPlugin, PluginsStarted) with a scenario
/// for the SRE stand-in, runs jobs and collects what the plug-in raises for the UI.
/// </summary>
internal sealed class PluginHarness : IDisposable
{
    /// <summary>
    /// ProgressEvent may be raised from other threads, so every add and read takes a lock on this
    /// list.
    /// </summary>
    private readonly List<MessageResponse> _messages = new();
    /// <summary>
    /// GetTempFileName creates the file empty, so Sent returns an empty list until the SRE side
    /// writes to it.
    /// </summary>
    private readonly string _transcript = Path.GetTempFileName();
    private readonly string _scenario = Path.GetTempFileName();

    public PluginHarness(object scenario = null, Action<HostSettings> configure = null)
    {
        // Cleared before building the plug-in so it cannot pick up services built by an earlier
        // test.
        ResetContainer();
        // A null scenario is written as {}, so the file always holds valid JSON.
        File.WriteAllText(_scenario, JsonSerializer.Serialize(scenario ?? new { }));
        Environment.SetEnvironmentVariable("SRE_SCENARIO", _scenario);
        Environment.SetEnvironmentVariable("SRE_TRANSCRIPT", _transcript);
        var settings = new HostSettings();
        configure?.Invoke(settings);
        Agent = new StandInAgent(settings);
        Plugin = new Torritix.DordeTor.Client.Plugin.SoftwareRemediation.SreDiagnostics(Agent);
        Plugin.ProgressEvent += (_, message) => { lock (_messages) { _messages.Add(message); } };
        Plugin.OnStartPlugin();
        // OnStartPlugin can return before the state turns Started. PluginsStarted is raised only
        // after this wait succeeds within 20 seconds.
        Assert.True(WaitFor(() => Plugin.PluginState == EPluginExecutionState.Started, 20), "plug-in did not start");
        Agent.PluginManager.RaisePluginsStarted(Plugin);
    }

    public StandInAgent Agent { get; }
    public Torritix.DordeTor.Client.Plugin.SoftwareRemediation.SreDiagnostics Plugin { get; }
    public string ProgramDataDir => Agent.Settings.InstallDetails.ProgramDataDir;

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while new messages arrive.
    /// </summary>
    public List<MessageResponse> Messages { get { lock (_messages) { return _messages.ToList(); } } }
    public List<SreResponseData> Data => Messages.Select(message => (SreResponseData)message.ResponseData).ToList();

    /// <summary>What the SRE stand-in received from the plug-in, in order.</summary>
    public List<JsonElement> Sent =>
        File.ReadAllLines(_transcript).Select(line => JsonDocument.Parse(line).RootElement).ToList();

    /// <summary>The commands the plug-in sent to the SRE, as "MessageID/Command".</summary>
    public List<string> SentCommands => Sent
        .Where(message => message.GetProperty("MetaData").GetProperty("MessageType").GetString() == "Command")
        .Select(message => $"{message.GetProperty("MessageHeader").GetProperty("MessageID")}/{message.GetProperty("MessageHeader").GetProperty("Command")}")
        .ToList();

    /// <summary>
    /// Each request gets a new Guid as its request id and is marked as an App source with a manual
    /// launch context.
    /// </summary>
    public static SoftwareScanRequest Request(string scanId, string type = null) => new()
    {
        ScanID = scanId,
        Type = type,
        RequestDetails = new RequestDetails { RequestId = Guid.NewGuid().ToString(), ScanSource = EScanSource.App, LaunchContext = ELaunchContext.Manual },
    };

    /// <summary>Starts the job through the ISreDiagnostics call that fits it and waits until its flow has ended.</summary>
    public void Run(string scanId, string type = null) => Run(Request(scanId, type));

    public void Run(SoftwareScanRequest request)
    {
        // Any id not listed, including a blank one, goes to the network optimization call, which
        // is how "OptimizeNetwork" reaches it.
        Task start = request.ScanID switch
        {
            "CleanFiles" or "DIY13" => Plugin.RunCleanFileScanAsync(request),
            "TunePerformance" or "DIY15" => Plugin.RunTunePerformanceScanAsync(request),
            "Security" or "FixPup" or "DIY6" => Plugin.RunSecurityScanAsync(request),
            "BoostPerformance" => Plugin.RunBoostPerformanceScanAsync(request),
            _ => Plugin.RunNetworkOptimizationScanAsync(request),
        };
        // Waiting on the start task does not mean the flow has finished; WaitUntilIdle covers
        // that.
        start.Wait();
        WaitUntilIdle();
    }

    public void WaitUntilIdle(int seconds = 20)
    {
        // Casts to the concrete types to read IsRunning and IsIdle; both must hold at the same
        // poll for the wait to succeed.
        Assert.True(WaitFor(() => !((FlowManager)Plugin.FlowManager).IsRunning && ((MessageRouterManager)Plugin.MessageRouter).IsIdle, seconds), "flow did not end");
    }

    /// <summary>
    /// Returns an empty array while the report folder has not yet been created.
    /// </summary>
    public string[] Reports(string folder) =>
        Directory.Exists(Path.Combine(ProgramDataDir, "Reports", folder)) ? Directory.GetFiles(Path.Combine(ProgramDataDir, "Reports", folder)) : [];

    public static JsonElement ReadReport(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

    /// <summary>
    /// Polls every 50 ms and returns false once more than the given seconds have passed, leaving
    /// the assertion to the caller.
    /// </summary>
    public static bool WaitFor(Func<bool> condition, int seconds)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds)
            {
                return false;
            }
            Thread.Sleep(50);
        }
        return true;
    }

    public void Dispose()
    {
        Plugin.OnStopPlugin();
        // Both wait results are ignored, so cleanup goes on even if the plug-in or SRE is slow to
        // stop.
        WaitFor(() => Plugin.PluginState == EPluginExecutionState.None, 10);
        WaitFor(() => Process.GetProcessesByName("SRE").Length == 0, 10);
        ResetContainer();
        File.Delete(_scenario);
        File.Delete(_transcript);
        // Removes the whole program data folder with its certificate and reports, so the next test
        // starts without them.
        Directory.Delete(ProgramDataDir, recursive: true);
    }

    /// <summary>The plug-in's container is static: each test builds its own, as a fresh agent process would.</summary>
    internal static void ResetContainer()
    {
        // Uses reflection to set the private static provider to null and clear the registrations,
        // so the next access finds neither.
        Type resolver = typeof(SoftwareDiagsDependencyResolver);
        resolver.GetField("serviceProvider", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        ((ServiceCollection)resolver.GetProperty("ServiceRegistryCollections", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
    }
}
