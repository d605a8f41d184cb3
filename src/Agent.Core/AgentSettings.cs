namespace Agent.Core;

/// <summary>
/// The service's data folder, and the <c>key=value</c> lines of agent.settings in it.
/// </summary>
public static class AgentSettings
{
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Symebex Connect");

    /// <summary>The value of <paramref name="key"/>; null when the file, the key or the value is missing.</summary>
    public static string? Read(string key)
    {
        var file = Path.Combine(Folder, "agent.settings");
        if (!File.Exists(file)) return null;
        foreach (var line in File.ReadAllLines(file))
        {
            int eq = line.IndexOf('=');
            if (eq > 0 && line[..eq].Trim() == key)
            {
                var value = line[(eq + 1)..].Trim();
                return value.Length == 0 ? null : value;
            }
        }
        return null;
    }
}
