using LorrovexDb;
using Robotico.Result;

namespace Lorrovex.Nexus.Wire.Contracts;

/// <summary>Reads the relational replication log's frames from a sequence on, within a byte budget.</summary>
public interface IRelationalReplicationFrameReader
{
    Task<Result<LorrovexReplicationFrameBatch>> ReadFramesAsync(
        ulong fromFrameSequenceInclusive,
        int maxBytes,
        CancellationToken cancellationToken = default);
}
