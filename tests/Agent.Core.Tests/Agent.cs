using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace Agent.Core.Tests;

[CollectionDefinition("agent")]
public sealed class AgentCollection : ICollectionFixture<Agent> { }

/// <summary>
/// The agent as its users run it: stubs/start sets up the stand-ins and the equipment and runs the
/// service, and the tests send their requests over the pipe with PipeClient.
/// </summary>
public sealed class Agent : IDisposable
{
    public static readonly string Stubs = FindStubs(AppContext.BaseDirectory);
    public readonly HttpClient Backend = new() { BaseAddress = new Uri("http://127.0.0.1:5080/") };
    private Process? _start;

    public Agent()
    {
        Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        Start();
    }

    private static string FindStubs(string dir) =>
        File.Exists(Path.Combine(dir, "stubs", "start")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    /// <summary>Runs stubs/start until the service serves the pipe.</summary>
    public void Start()
    {
        _start = Process.Start(new ProcessStartInfo("bash", [Path.Combine(Stubs, "start")]) { RedirectStandardOutput = true })!;
        string? line;
        while ((line = _start.StandardOutput.ReadLine()) is not null && !line.Contains("serving the pipe")) { }
        Assert.NotNull(line);
        _ = _start.StandardOutput.ReadToEndAsync();
    }

    /// <summary>Waits for stubs/start to end, after stopping it unless the service died.</summary>
    public void Stop(bool ask = true)
    {
        if (ask) Sh($"kill -TERM {_start!.Id}");
        _start!.WaitForExit();
    }

    public void Dispose() => Stop();

    public static string Log => File.ReadAllText(Path.Combine(AgentSettings.Folder, "agent.log"));

    public static string Sh(string command)
    {
        using var p = Process.Start(new ProcessStartInfo("bash", ["-c", command]) { RedirectStandardOutput = true })!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    public static Task<PipeResponse> Send(PipeRequest request) => PipeClient.SendAsync(request);

    public static async Task<AgentState> State() => (await Send(new() { Action = "state" })).State!;

    /// <summary>Polls until <paramref name="done"/> holds (a heartbeat is 15 s apart), and returns the last value read.</summary>
    public static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(35);
        T value;
        while (!done(value = await read()) && DateTime.UtcNow < end) await Task.Delay(500);
        return value;
    }

    /// <summary>A visit made on the support side, redeemed by the agent; returns its tracking code.</summary>
    public async Task<string> Connect()
    {
        var visit = await (await Backend.PostAsJsonAsync("support/visits", new { visit_title = "Packing line 3", site_name = "Plant 2" }))
            .Content.ReadFromJsonAsync<JsonElement>();
        var reply = await Send(new() { Action = "connect", Code = visit.GetProperty("code").GetString() });
        Assert.True(reply.Ok, reply.Message);
        return visit.GetProperty("tracking_code").GetString()!;
    }

    public static async Task<PipeResponse> SetAddress(string deviceIp)
    {
        var eq0 = (await Send(new() { Action = "adapters" })).Adapters!.Single(a => a.Name == "eq0");
        return await Send(new() { Action = "set_address", InterfaceIndex = eq0.Index, DeviceIp = deviceIp });
    }

    public Task Disconnect() => Send(new() { Action = "disconnect" });

    public Task<JsonElement> Visit(string trackingCode) => Backend.GetFromJsonAsync<JsonElement>($"support/visits/{trackingCode}");

    public Task Support(string trackingCode, string what, object body) =>
        Backend.PostAsJsonAsync($"support/visits/{trackingCode}/{what}", body);

    public static string Kept(string name) => File.ReadAllText(Path.Combine("/tmp/agent-stubs", name));
}
