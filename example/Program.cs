// The host's part, as the DordeTor Client agent would do it: loads the SreDiagnostics plug-in through the
// stand-in agent, runs the jobs named on the command line in one plug-in session, prints each message the
// plug-in raises for the UI as one JSON line and the report files written, then stops the plug-in.
// Usage: dotnet run --project example -- [--settings FILE] JOB [JOB...]   (with SRE_SCENARIO set)
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Torritix.Client.Framework;
using Torritix.Client.Framework.Common;
using Torritix.DordeTor.Client.Diagnostics;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.MessageRouter;
using Torritix.DordeTor.Client.Plugin.SoftwareRemediation;

// Drives one plug-in session in a fixed order: parse an optional leading settings pair, start the
// plug-in, wait for it to report Started, tell the plug-in manager, run the jobs one after
// another, then stop it. After every job, the loop waits until the flow manager has stopped
// running and the message router is idle, for up to 300 seconds. It then prints notifications and
// report files that appeared since the last check. notificationsSeen and reportsSeen carry that
// progress between PrintNewReports calls. The exit code is 2 with no jobs, 1 if start times out,
// otherwise 0.
var json = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() }, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
var jobs = args.ToList();
string settingsPath = null;
// The option is honoured only when a value follows it; a lone "--settings" stays in the list as a
// job.
if (jobs.Count > 1 && jobs[0] == "--settings")
{
    settingsPath = jobs[1];
    jobs.RemoveRange(0, 2);
}
if (jobs.Count == 0)
{
    Console.Error.WriteLine("usage: example [--settings FILE] JOB [JOB...]   (JOB: a ScanID, a remediation id, Cancel or Terminate)");
    return 2;
}

var agent = new StandInAgent(HostSettings.Load(settingsPath));
var plugin = new SreDiagnostics(agent);
plugin.ProgressEvent += (_, message) => Console.WriteLine(JsonSerializer.Serialize(message, json));
plugin.OnStartPlugin();
if (!WaitFor(() => plugin.PluginState == EPluginExecutionState.Started, 30))
{
    Console.Error.WriteLine("The plug-in did not start");
    return 1;
}
// Raised only after Started is confirmed, so anything reacting to it sees a started plug-in.
agent.PluginManager.RaisePluginsStarted(plugin);

string reportDir = agent.Settings.InstallDetails.ProgramDataDir;
var reportsSeen = new HashSet<string>();
int notificationsSeen = 0;
for (int i = 0; i < jobs.Count; i++)
{
    string job = jobs[i];
    Console.WriteLine($"# {job}");
    if (job == "Terminate")
    {
        // Prints every entry RaisedEvents holds at this point, then gives the SRE processes up to
        // 10 seconds to exit; a timeout is ignored and the loop goes on.
        await plugin.TerminateSoftwareDiagsProcessAsync();
        agent.RaisedEvents.ForEach(raised => Console.WriteLine($"# agent event {raised.EventName} ({raised.Tag})"));
        WaitFor(() => Process.GetProcessesByName("SRE").Length == 0, 10);
    }
    else if (Enum.TryParse(job, out EApiMessageId remediationId))
    {
        SreResponseData result = await plugin.RunSoftwareOptimizationScanAsync(remediationId);
        Console.WriteLine($"# {job} returned {JsonSerializer.Serialize(result, json)}");
    }
    else if (job != "Cancel")
    {
        SoftwareScanRequest request = NewRequest(job);
        await Run(request);
        // A following Cancel is consumed here: for "CleanFiles Cancel", i=0 runs the scan, cancels
        // with a fresh request carrying the same ScanID and a new RequestId, and i++ makes the
        // loop end.
        if (i + 1 < jobs.Count && jobs[i + 1] == "Cancel")
        {
            Thread.Sleep(1000);
            Console.WriteLine("# Cancel");
            await plugin.CancelScanAsync(NewRequest(job));
            i++;
            WaitFor(() => Process.GetProcessesByName("SRE").Length == 0, 10);
        }
    }
    // The casts require FlowManager and MessageRouter to be these concrete types, or they throw.
    WaitFor(() => !((FlowManager)plugin.FlowManager).IsRunning && ((MessageRouterManager)plugin.MessageRouter).IsIdle, 300);
    PrintNewReports();
}

plugin.OnStopPlugin();
WaitFor(() => plugin.PluginState == EPluginExecutionState.None, 30);
return 0;

// Any ScanID not matched above, including unknown ones, goes to network optimization.
Task Run(SoftwareScanRequest request) => request.ScanID switch
{
    "CleanFiles" or "DIY13" => plugin.RunCleanFileScanAsync(request),
    "TunePerformance" or "DIY15" => plugin.RunTunePerformanceScanAsync(request),
    "Security" or "FixPup" or "DIY6" => plugin.RunSecurityScanAsync(request),
    "BoostPerformance" => plugin.RunBoostPerformanceScanAsync(request),
    _ => plugin.RunNetworkOptimizationScanAsync(request),
};

// Type is set only for DIY-prefixed ids: "DIY13" gives Type "DIY13", "CleanFiles" gives null.
SoftwareScanRequest NewRequest(string scanId) => new()
{
    ScanID = scanId,
    Type = scanId.StartsWith("DIY") ? scanId : null,
    RequestDetails = new RequestDetails { RequestId = Guid.NewGuid().ToString(), ScanSource = EScanSource.App, LaunchContext = ELaunchContext.Manual },
    // As the UI would: fix the PUP groups the last security scan found, keep ignoring the safe-listed ones.
    FixParam = scanId == "FixPup" ? agent.CentralDataStore.GetAntiVirusPupDetailsAsync(true).Result.Select(pup => pup.Name).ToList() : null,
    Ignore = scanId == "FixPup" ? agent.Settings.SafeListedAvGroups.ToList() : null,
};

void PrintNewReports()
{
    agent.NotificationManager.Shown.Skip(notificationsSeen).ToList().ForEach(shown => Console.WriteLine($"# notification {shown.Name} {shown.ExtendedProperties}"));
    notificationsSeen = agent.NotificationManager.Shown.Count;
    // A missing report directory yields no files rather than throwing; sorting keeps the print
    // order stable between runs.
    foreach (string report in Directory.Exists(reportDir) ? Directory.GetFiles(reportDir, "*.json", SearchOption.AllDirectories).Order() : Enumerable.Empty<string>())
    {
        if (reportsSeen.Add(report))
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(report));
            // Stripping newlines and spaces keeps Result on one line, though spaces inside string
            // values go too; GetProperty throws if Result is absent.
            Console.WriteLine($"# report {report} Result={document.RootElement.GetProperty("Result").GetRawText().Replace("\n", "").Replace(" ", "")}");
        }
    }
}

// Checks before sleeping, so a condition that is already true returns at once; otherwise it polls
// every 100 ms and returns false once the deadline passes.
static bool WaitFor(Func<bool> condition, int seconds)
{
    DateTime until = DateTime.UtcNow.AddSeconds(seconds);
    while (!condition())
    {
        if (DateTime.UtcNow > until)
        {
            return false;
        }
        Thread.Sleep(100);
    }
    return true;
}
