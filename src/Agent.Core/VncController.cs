using System.Diagnostics;
using System.Security.Cryptography;

namespace Agent.Core;

/// <summary>
/// Drives the VNC server program that opens this computer's screen to the support team.
/// </summary>
public sealed class VncController
{
    private const string PasswordChars = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly Action<string> _log;
    private Process? _server;

    public VncController(Action<string> log) => _log = log;

    public static string ExePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VNC", "vncserver.exe");

    public static bool Installed => File.Exists(ExePath);

    /// <summary>
    /// Start the server on port 5900 with a fresh password, view only when <paramref name="mode"/>
    /// is "view". Returns the password, or null when screen sharing could not be opened.
    /// </summary>
    public string? Grant(string mode)
    {
        if (!Installed) { _log($"cannot open screen sharing: {ExePath} not found"); return null; }

        var password = RandomNumberGenerator.GetString(PasswordChars, 8);
        var psi = new ProcessStartInfo(ExePath)
        {
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add("-rfbport");
        psi.ArgumentList.Add("5900");
        if (mode == "view") psi.ArgumentList.Add("-viewonly");

        try
        {
            _server = Process.Start(psi) ?? throw new AgentException("the server did not start");
            // On standard input rather than argv, which the process listing shows to anyone.
            _server.StandardInput.WriteLine(password);
            _server.StandardInput.Flush();
        }
        catch (Exception ex)
        {
            _log($"could not open screen sharing: {ex.Message}");
            Revoke();
            return null;
        }

        if (_server.WaitForExit(1000))
        {
            _log($"screen sharing closed at once (exit code {_server.ExitCode})");
            Revoke();
            return null;
        }
        return password;
    }

    /// <summary>Stop the server this instance started.</summary>
    public void Revoke()
    {
        if (_server is null) return;
        try { if (!_server.HasExited) _server.Kill(); } catch { }
        _server.Dispose();
        _server = null;
    }

    /// <summary>Stop any server left running by an earlier run.</summary>
    public void EnsureClosed()
    {
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExePath)))
        {
            try { p.Kill(); } catch { }
            p.Dispose();
        }
    }
}
