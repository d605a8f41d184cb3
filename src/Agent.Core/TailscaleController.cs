using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Agent.Core;

/// <summary>
/// Drives the official tailscale.exe CLI.
/// </summary>
public sealed class TailscaleController
{
    public static string ExePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Tailscale", "tailscale.exe");

    public static bool IsInstalled => File.Exists(ExePath);

    /// <summary>
    /// Make sure the Tailscale service is running, starting it if it is not.
    /// Returns an empty string when it runs, otherwise the reason it does not.
    /// </summary>
    public string EnsureService()
    {
        var (ok, output) = RunTool("sc", "query Tailscale");
        // sc returns success for an installed service even when it is stopped, so the state text
        // must be checked.
        if (ok && output.Contains("RUNNING", StringComparison.OrdinalIgnoreCase)) return "";
        // A failed query is taken to mean the service is missing, since a stopped service would
        // still answer.
        if (!ok) return "the Tailscale service is not installed on this computer";

        // The result is ignored; the second query decides.
        RunTool("net", "start Tailscale");
        var (okAfter, outputAfter) = RunTool("sc", "query Tailscale");
        if (okAfter && outputAfter.Contains("RUNNING", StringComparison.OrdinalIgnoreCase)) return "";
        return "the Tailscale service would not start";
    }

    internal static (bool Ok, string Output) RunTool(string exe, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc is null) return (false, "");

            // Stderr is drained alongside but not returned, so only stdout is returned.
            _ = proc.StandardError.ReadToEndAsync();
            var output = proc.StandardOutput.ReadToEnd();
            // Waits up to 20 seconds; a timeout counts as failure.
            return (proc.WaitForExit(20000) && proc.ExitCode == 0, output);
        }
        catch (Exception) { return (false, ""); }
    }

    /// <summary>
    /// Join the support tailnet advertising <paramref name="advertiseRoutes"/>.
    ///
    /// <para>The key is handed over in a file rather than argv, because argv is
    /// readable through the process listing for as long as the child lives.</para>
    /// </summary>
    public async Task<(bool Ok, string Output)> UpAsync(
        string loginServer, string? authKey, IEnumerable<string>? advertiseRoutes, CancellationToken ct = default)
    {
        var fault = EnsureService();
        if (fault.Length > 0) return (false, fault);

        // A random name per call keeps concurrent joins from sharing a key file.
        var keyFile = Path.Combine(Path.GetTempPath(), $"nrj-{Guid.NewGuid():N}.key");
        try
        {
            await File.WriteAllTextAsync(keyFile, authKey, ct);
            // Best effort: if the permissions cannot be set, the file keeps the temp folder's
            // default ones.
            RestrictToAdministrators(keyFile);

            var args = new List<string>
            {
                "up", "--login-server", loginServer, "--auth-key", "file:" + keyFile,
                "--accept-dns=false", "--reset", "--unattended",
            };

            var routes = advertiseRoutes?.Where(r => !string.IsNullOrWhiteSpace(r)).ToList() ?? new List<string>();
            // The flag is left out when there are no routes, rather than passed with an empty
            // value.
            if (routes.Count > 0) args.Add($"--advertise-routes={string.Join(",", routes)}");

            return await RunAsync(args, ct);
        }
        finally
        {
            // Deleted in every case, including failure and cancellation, once the CLI has
            // returned.
            try { File.Delete(keyFile); } catch { }
        }
    }

    public Task<(bool Ok, string Output)> SetRoutesAsync(
        IEnumerable<string> routes, CancellationToken ct = default) =>
        RunAsync(["set", $"--advertise-routes={string.Join(",", routes)}"], ct);

    public Task<(bool Ok, string Output)> DownAsync(CancellationToken ct = default) =>
        RunAsync(["down"], ct);

    public Task<(bool Ok, string Output)> LogoutAsync(CancellationToken ct = default) =>
        RunAsync(["logout"], ct);

    public async Task<List<string>> AddressesAsync(CancellationToken ct = default)
    {
        var (ok, output) = await RunAsync(["ip", "-4"], ct);
        if (!ok) return new List<string>();
        // Each non-empty line is one address; the first line is what callers use as the tailnet
        // address.
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                     .Select(l => l.Trim())
                     .Where(l => l.Length > 0)
                     .ToList();
    }

    /// <summary>The node's registered hostname, or null if unreadable.</summary>
    public async Task<string?> RegisteredHostNameAsync(CancellationToken ct = default)
    {
        var (ok, output) = await RunAsync(["status", "--json"], ct);
        if (!ok) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(output);
            if (doc.RootElement.TryGetProperty("Self", out var self) &&
                self.TryGetProperty("HostName", out var host))
                return host.GetString();
        }
        catch (System.Text.Json.JsonException) { }
        return null;
    }

    private static async Task<(bool Ok, string Output)> RunAsync(List<string> args, CancellationToken ct)
    {
        if (!IsInstalled) throw new AgentException("The connection software is not installed on this computer.");

        var psi = new ProcessStartInfo(ExePath)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var proc = Process.Start(psi) ?? throw new AgentException("Could not start the connection software.");
        // A caller that gives up takes the CLI down with it, rather than leave it running unmanaged.
        using var kill = ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });

        // Both streams are read at once, so a child that fills the stderr buffer first cannot stall
        // the run.
        var stdoutRead = proc.StandardOutput.ReadToEndAsync(ct);
        var stderr = await proc.StandardError.ReadToEndAsync(ct);
        var stdout = await stdoutRead;
        await proc.WaitForExitAsync(ct);
        return (proc.ExitCode == 0, (stdout + stderr).Trim());
    }

    private static void RestrictToAdministrators(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            var ac = fi.GetAccessControl();
            // Inherited rules are dropped, so only Administrators and SYSTEM can open the key
            // file.
            ac.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
                ac.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(sid, null), FileSystemRights.FullControl, AccessControlType.Allow));
            fi.SetAccessControl(ac);
        }
        catch { /* Best effort only. */ }
    }
}
