namespace Lorrovex.Nexus.Wire.Contracts;

/// <summary>A change to a document of a collection.</summary>
public sealed record DocumentChangeFeedEvent(
    ulong Sequence,
    string Operation,
    string DocumentId,
    DateTimeOffset TimestampUtc,
    string Summary);
