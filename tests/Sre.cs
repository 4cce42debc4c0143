/*
 * Builds the scenario dictionaries that PluginHarness serializes to JSON. Each key is
 * "MessageID/Command", as in "CleanFiles/Scan", and each value is the ordered list of replies for
 * that command. Reply turns a null message into an empty object, while null progress and error
 * details are written as null and DelayMs defaults to 0. ScanAndFix builds scan replies 0/10, 5/10
 * and 10/10 and fix replies 0/2, 1/2 and 2/2. The found and fixed items go into PathJson and
 * FixPathJson.
 */
namespace SreDiagnostics.Tests;

/// <summary>Builds the SRE stand-in's scenario: the replies to each command it receives.</summary>
internal static class Sre
{
    /// <summary>
    /// Every reply carries all five keys, so the serialized JSON always has the same shape
    /// whichever arguments were left out.
    /// </summary>
    public static Dictionary<string, object> Reply(string command, object message = null, object progress = null, object errorDetails = null, int delayMs = 0) => new()
    {
        ["Command"] = command,
        ["Message"] = message ?? new { },
        ["Progress"] = progress,
        ["ErrorDetails"] = errorDetails,
        ["DelayMs"] = delayMs,
    };

    /// <summary>
    /// Serialized as an object with CurrentValue and MaximumValue; for example Progress(5, 10) is
    /// halfway through a step.
    /// </summary>
    public static object Progress(int current, int maximum) => new { CurrentValue = current, MaximumValue = maximum };

    /// <summary>
    /// Description repeats the id, and size is 0 unless given, as in the network and tuning
    /// scenarios.
    /// </summary>
    public static object Item(string id, int count, long size = 0) => new { ID = id, Description = id, Count = count, Size = size };

    /// <summary>Scan, status and complete replies to "{id}/Scan", fix and fix complete replies to "{id}/Fix".</summary>
    public static Dictionary<string, object> ScanAndFix(string id, object[] found, object[] fixedItems) => new()
    {
        [$"{id}/Scan"] = new[]
        {
            Reply("Scan", new { JobID = "JOB-1" }, Progress(0, 10)),
            Reply("ScanStatus", new { JobID = "JOB-1", CurrentTask = "Looking" }, Progress(5, 10)),
            Reply("ScanComplete", new { JobID = "JOB-1", ElapsedTime = "12", PathJson = found }, Progress(10, 10)),
        },
        [$"{id}/Fix"] = new[]
        {
            Reply("Fix", new { JobID = "JOB-2" }, Progress(0, 2)),
            Reply("FixStatus", new { JobID = "JOB-2" }, Progress(1, 2)),
            Reply("FixComplete", new { JobID = "JOB-2", ElapsedTime = "5", FixPathJson = fixedItems }, Progress(2, 2)),
        },
    };
}
