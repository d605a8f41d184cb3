using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json;
using Agent.Core;

// With one argument this is the client: the argument is one request's JSON, sent to the service.
if (args.Length == 1)
{
    var reply = await PipeClient.SendAsync(JsonSerializer.Deserialize<PipeRequest>(args[0])!);
    Console.WriteLine(JsonSerializer.Serialize(reply, new JsonSerializerOptions { WriteIndented = true }));
    return reply.Ok ? 0 : 1;
}

// With none it is the service: one SessionManager behind the named pipe, one request a connection.
Directory.CreateDirectory(AgentSettings.Folder);
var logFile = Path.Combine(AgentSettings.Folder, "agent.log");
void Log(string message)
{
    var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}";
    lock (logFile)
    {
        Console.WriteLine(line);
        File.AppendAllText(logFile, line + Environment.NewLine);
    }
}

var session = new SessionManager(Log, new SymebexClient(AgentSettings.Read("symebex-url")));
await session.RecoverAsync();

using var stop = new CancellationTokenSource();
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Cancel(); });
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });

Log($"serving the pipe {PipeClient.PipeName}");
// One server for the whole run: connections that wait while a request is answered stay queued.
await using var pipe = new NamedPipeServerStream(
    PipeClient.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
try
{
    while (true)
    {
        await pipe.WaitForConnectionAsync(stop.Token);

        // The request comes as raw UTF-8 JSON in one write, as PipeClient sends it.
        var buffer = new byte[16384];
        int read = await pipe.ReadAsync(buffer, stop.Token);
        PipeResponse response;
        try { response = await HandleAsync(JsonSerializer.Deserialize<PipeRequest>(buffer.AsSpan(0, read))!); }
        catch (Exception ex) { response = PipeResponse.Fail(ex.Message); }
        await pipe.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(response), stop.Token);
        await pipe.FlushAsync(stop.Token);
        pipe.Disconnect();
    }
}
catch (OperationCanceledException) { }

await session.DisposeAsync();
Log("stopped");
return 0;

async Task<PipeResponse> HandleAsync(PipeRequest request) => request.Action switch
{
    "connect" => Ok(await session.StartAsync(request.Code ?? "")),
    "state" => Ok(await session.StateAsync()),
    "adapters" => new PipeResponse { Ok = true, Adapters = NetworkInspector.EquipmentAdapters() },
    "set_address" => Ok(await session.SetEquipmentAddressAsync(
        request.InterfaceIndex ?? -1, request.DeviceIp ?? "", request.OurIp)),
    "remote" => Ok(await session.RemoteAsync(request.Command, request.Mode)),
    "console" => Ok(await session.ConsoleAsync(request.Command, request.PortName, request.Baud ?? 9600)),
    "disconnect" => await DisconnectAsync(),
    _ => PipeResponse.Fail($"Unknown action: {request.Action}."),
};

async Task<PipeResponse> DisconnectAsync()
{
    await session.StopAsync();
    return Ok(await session.StateAsync());
}

static PipeResponse Ok(AgentState state) => new() { Ok = true, State = state };
