namespace Lorrovex.Nexus.Wire.Clients;

/// <summary>Resolved [transport] planes and dial target for a Nexus service RPC.</summary>
public sealed record NexusMachineConnection(
    string DocumentUri,
    string RelationalUri,
    string GraphUri,
    string TimeUri,
    string VectorUri,
    string AdminUrl,
    string OperatorThumbprint,
    string? OperatorSpiffe,
    IReadOnlyDictionary<string, string> Planes);
