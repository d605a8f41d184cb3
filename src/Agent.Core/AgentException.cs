namespace Agent.Core;

/// <summary>
/// A failure whose message is meant for the technician, as it stands.
/// </summary>
public sealed class AgentException : Exception
{
    public AgentException(string message) : base(message) { }
}
