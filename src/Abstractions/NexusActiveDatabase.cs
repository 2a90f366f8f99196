namespace Lorrovex.Nexus.Abstractions;

/// <summary>
/// The database that a graph or time call is for, ambient per async flow. A channel from
/// <see cref="WireGrpcChannelFactory"/> sends it in the <c>nexus-database</c> header.
/// </summary>
public static class NexusActiveDatabase
{
    static readonly AsyncLocal<string?> Graph = new();
    static readonly AsyncLocal<string?> Time = new();

    /// <summary>Empty when no graph call is in progress.</summary>
    public static string CurrentGraph
    {
        get => Graph.Value ?? string.Empty;
        set => Graph.Value = value;
    }

    public static string? CurrentTime
    {
        get => Time.Value;
        set => Time.Value = value;
    }
}
