namespace Lorrovex.Nexus.Wire.Contracts;

/// <summary>Reads the journal commits of a document database.</summary>
public interface IDocumentReplicationCommitReader;
