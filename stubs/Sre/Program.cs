// Stand-in for the SRE (Software Remediation Engine), which is not to be had here: it connects to the plug-in's WebSocket, sends Init/SRE and answers each command from the scenario file named by SRE_SCENARIO (a reply's Progress is sent as given, null when absent).
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

if (args.Length < 3)
{
    Console.Error.WriteLine("usage: SRE <locale> <pfx-path> <host:port> [session] [flag]");
    return 2;
}
string session = args.Length > 3 ? args[3] : "";
Log($"locale={args[0]} pfx={args[1]} endpoint={args[2]} session={session} flag={(args.Length > 4 ? args[4] : "")}");

JsonObject scenario = new JsonObject();
string scenarioPath = Environment.GetEnvironmentVariable("SRE_SCENARIO");
if (!string.IsNullOrEmpty(scenarioPath))
{
    scenario = JsonNode.Parse(File.ReadAllText(scenarioPath))!.AsObject();
    Log($"scenario {scenarioPath}: {scenario.Count} entries");
}

// With SRE_TRANSCRIPT set, every message received is appended to that file, one JSON per line.
string transcript = Environment.GetEnvironmentVariable("SRE_TRANSCRIPT");
var socket = new ClientWebSocket();
var sendLock = new SemaphoreSlim(1, 1);
try
{
    await socket.ConnectAsync(new Uri($"ws://{args[2]}/"), CancellationToken.None);
    Log($"connected to ws://{args[2]}/");
}
catch (Exception ex)
{
    Log($"connect failed: {ex.Message}");
    return 1;
}

await Send("Init", "SRE", null, null, null, null);

var buffer = new byte[16 * 1024];
while (true)
{
    string text;
    try
    {
        using var frame = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                Log("connection closed by peer");
                await Close();
                return 0;
            }
            frame.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        text = Encoding.UTF8.GetString(frame.ToArray());
    }
    catch (Exception ex)
    {
        Log($"connection lost: {ex.Message}");
        return 0;
    }

    JsonNode message;
    try { message = JsonNode.Parse(text); }
    catch (Exception ex) { Log($"unreadable message ignored: {ex.Message}"); continue; }
    string type = message?["MetaData"]?["MessageType"]?.ToString();
    string id = message?["MessageHeader"]?["MessageID"]?.ToString() ?? "";
    string command = message?["MessageHeader"]?["Command"]?.ToString() ?? "";
    Log($"<- {id}/{command} ({type})");
    if (transcript != null) File.AppendAllText(transcript, text + "\n");
    if (type == "Response") continue;

    if (command == "ShutDownSRE")
    {
        await Close();
        Log("exit on ShutDownSRE");
        return 0;
    }

    var replies = scenario[$"{id}/{command}"] as JsonArray;
    Task answering = Task.Run(async () =>
    {
        try
        {
            if (replies == null)
            {
                await Send(id, command, null, null, null, null);
                return;
            }
            foreach (JsonNode reply in replies)
            {
                int delay = reply?["DelayMs"]?.GetValue<int>() ?? 0;
                if (delay > 0) await Task.Delay(delay);
                await Send(id, reply?["Command"]?.ToString() ?? command, reply?["Message"], reply?["Progress"],
                    reply?["ErrorDetails"], reply?["MessageDetails"]);
            }
        }
        catch (Exception ex) { Log($"reply to {id}/{command} failed: {ex.Message}"); }
    });

    if (command == "StopSRE")
    {
        await answering;
        await Close();
        Log("exit on StopSRE");
        return 0;
    }
}

async Task Send(string id, string command, JsonNode message, JsonNode progress, JsonNode errorDetails, JsonNode details)
{
    var model = new JsonObject
    {
        ["MetaData"] = new JsonObject
        {
            ["Source"] = "External", ["Target"] = "SoftwareRemediation", ["SequenceNumber"] = 0, ["Version"] = "1.0.0",
            ["MessageType"] = "Command", ["AckRequired"] = true, ["SessionSignature"] = session
        },
        ["MessageHeader"] = new JsonObject
        {
            ["MessageID"] = id, ["Command"] = command, ["Status"] = true,
            ["Message"] = message?.DeepClone() ?? new JsonObject(), ["Progress"] = progress?.DeepClone(),
            ["ErrorDetails"] = errorDetails?.DeepClone()
        },
        ["MessageDetails"] = details?.DeepClone() ?? new JsonArray()
    };
    byte[] bytes = Encoding.UTF8.GetBytes(model.ToJsonString());
    await sendLock.WaitAsync();
    try
    {
        await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        Log($"-> {id}/{command}");
    }
    finally { sendLock.Release(); }
}

async Task Close()
{
    try
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await sendLock.WaitAsync(cts.Token); // no close frame in the middle of a reply; never released: we exit next
        if (socket.State == WebSocketState.Open)
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", cts.Token);
        else if (socket.State == WebSocketState.CloseReceived)
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", cts.Token);
    }
    catch (Exception ex) { Log($"close: {ex.Message}"); }
}

static void Log(string line) => Console.Error.WriteLine($"[SRE] {line}");
