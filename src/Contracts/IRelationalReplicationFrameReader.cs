namespace Lorrovex.Nexus.Wire.Contracts;

/// <summary>Reads the relational replication log's frames from a sequence on, within a byte budget.</summary>
public interface IRelationalReplicationFrameReader;
