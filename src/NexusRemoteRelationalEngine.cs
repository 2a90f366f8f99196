/*
 * Owns a gRPC channel and a relational engine client over it, and hands out remote write and read
 * sessions that share that client. Connect builds the channel through the client factory and
 * returns a failed Result on error instead of throwing. The int32 row helpers each open a fresh
 * write session and stage under transaction id 1. If staging succeeds they commit and then
 * release; a failed stage returns at once without committing. Dispose closes the channel shared by
 * every session created from this engine.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using Lorrovex.Nexus.Abstractions;
using Lorrovex.Nexus.Wire.V1;
using LorrovexDb;
using LorrovexDb.Ram;
using Robotico.Result;
using Robotico.Result.Errors;

namespace Lorrovex.Nexus.Wire.Clients;

/// <summary>
///     gRPC client engine for <c>nxs://</c> pilot stack. Connect via
///     <see cref="NexusWireClientFactory.ConnectChannel" />.
/// </summary>
public sealed class NexusRemoteRelationalEngine : IDisposable
{
    /// <summary>
    /// Owned by this engine and disposed in Dispose; the client is built on it.
    /// </summary>
    private readonly GrpcChannel _channel;
    private readonly NexusRelationalEngineService.NexusRelationalEngineServiceClient _client;

    private NexusRemoteRelationalEngine(GrpcChannel channel,
        NexusRelationalEngineService.NexusRelationalEngineServiceClient client)
    {
        _channel = channel;
        _client = client;
    }

    /// <summary>Connects to a Kestrel <c>nxs://</c> host using the default <see cref="GrpcChannel" />.</summary>
    public static Result<NexusRemoteRelationalEngine> Connect(NexusConnectionUri.Parsed parsed)
    {
        // Passing null leaves TLS settings to what the parsed URI carries.
        return Connect(parsed, null);
    }

    /// <summary>
    ///     Connects to a Kestrel <c>nxs://</c> host. When <paramref name="material" /> is non-null it overrides
    ///     query pins.
    /// </summary>
    public static Result<NexusRemoteRelationalEngine> Connect(NexusConnectionUri.Parsed parsed,
        WireTlsMaterial? material)
    {
        var channelR = NexusWireClientFactory.ConnectChannel(parsed, material);
        // A channel failure is re-wrapped as a failed Result of this type; no engine is created.
        if (!channelR.IsSuccess(out var ch, out var err))
        {
            return NexusResult.Fail<NexusRemoteRelationalEngine>(err);
        }

        var client = new NexusRelationalEngineService.NexusRelationalEngineServiceClient(ch);
        return Result.Success(new NexusRemoteRelationalEngine(ch, client));
    }

    public ILorrovexEngineWriteSession CreateWriteSession()
    {
        // Each call returns a new session over the same client; the caller owns and disposes it.
        return new NexusRemoteLorrovexEngineWriteSession(_client);
    }

    public ILorrovexEngineReadSession CreateReadSession()
    {
        return new NexusRemoteLorrovexEngineReadSession(_client);
    }

    /// <summary>
    ///     Allocates a server-side WireRead pin and wraps a read session with shared lifecycle (for Lorrovex* helpers).
    /// </summary>
    public Result<LorrovexReadSnapshot> TryBeginReadSnapshot()
    {
        var read = new NexusRemoteLorrovexEngineReadSession(_client);
        // The server pin is allocated first; on failure its error is returned and no snapshot is
        // built.
        var beginR = read.BeginServerSnapshot();
        if (!beginR.IsSuccess(out var pin, out var err))
        {
            return Result.Error<LorrovexReadSnapshot>(err);
        }

        // On success the snapshot holds both the session and the pin, tagged as snapshot
        // isolation.
        return Result.Success(new LorrovexReadSnapshot(read, pin, LorrovexReadIsolationLevel.SnapshotIsolation));
    }

    /// <summary>
    ///     Opens a remote write transaction identifier (<c>1</c>) and returns a coordinator without re-acquiring
    ///     the stream's active-write guard (prefer remote staging APIs for batching).
    /// </summary>
    public Result<LorrovexWriteTransaction> TryBeginWriteTransaction()
    {
        var write = new NexusRemoteLorrovexEngineWriteSession(_client);
        // No remote call happens here, so this always succeeds; the id 1 matches the one the
        // helpers below stage under.
        return Result.Success(new LorrovexWriteTransaction(write, 1, default(LorrovexWriteTransactionOptions)));
    }

    /// <summary>Single-row insert convenience wrapper.</summary>
    public Result InsertInt32Row(string logicalTypeName, int primaryKey)
    {
        // The using disposes the session on every return path, including an early stage failure.
        using var w = CreateWriteSession();
        var stage = w.TryInsertInt32RowUnderWriteLock(1, logicalTypeName, [primaryKey]);
        if (!stage.IsSuccess())
        {
            return stage;
        }

        // The commit's out value is discarded; release runs whether or not the commit succeeded,
        // and the commit result is returned afterwards.
        var commit = w.TryCommitWriteTransactionUnderWriteLock(1, out _);
        w.ReleaseWriteTransaction(0);
        return commit;
    }

    /// <summary>Single-row tombstone helper.</summary>
    public Result DeleteInt32Row(string logicalTypeName, int primaryKey)
    {
        using var w = CreateWriteSession();
        // The row is located by its first cell equalling primaryKey.
        var stage = w.TryDeleteInt32RowByFirstCellUnderWriteLock(1, logicalTypeName, primaryKey);
        if (!stage.IsSuccess())
        {
            return stage;
        }

        var commit = w.TryCommitWriteTransactionUnderWriteLock(1, out _);
        w.ReleaseWriteTransaction(0);
        return commit;
    }

    public Result<int> InsertInt32Rows(string logicalTypeName, IReadOnlyList<int> primaryKeys)
    {
        // An empty list opens no session and makes no RPC; it reports 0 rows.
        if (primaryKeys.Count == 0)
        {
            return Result.Success(0);
        }

        using var w = CreateWriteSession();
        // Each key becomes a one-cell row, e.g. [5, 9] becomes [[5], [9]]; AsImmutableArray wraps
        // the array without copying it.
        var rows = ImmutableCollectionsMarshal.AsImmutableArray(
            primaryKeys.Select(key => ImmutableArray.Create(key)).ToArray());
        var stageResult = w.TryInsertInt32RowsUnderWriteLock(1, logicalTypeName, rows);
        // The affected count comes from staging and is returned only if the commit succeeds.
        if (!stageResult.IsSuccess(out var affected, out _))
        {
            return stageResult;
        }

        var commit = w.TryCommitWriteTransactionUnderWriteLock(1, out _);
        w.ReleaseWriteTransaction(0);
        if (!commit.IsSuccess())
        {
            // A commit failure is reported with a fixed code; the commit's own error is not passed
            // on.
            return NexusResult.Fail<int>("NXS_COMMIT_FAILED", "NXS_WIRE");
        }

        return Result.Success(affected);
    }

    public Result<long> GetVisibleRowCount(string logicalTypeName)
    {
        var r = CreateReadSession();
        // Reads under snapshot id 0 and releases that id before returning the count or error.
        var res = r.TryGetVisibleRowCountUnderReadLock(logicalTypeName, 0);
        r.ReleaseReadSnapshot(0);
        return res;
    }

    public void Dispose()
    {
        // Only the channel is disposed; the client and any sessions need no cleanup here.
        _channel.Dispose();
    }
}
