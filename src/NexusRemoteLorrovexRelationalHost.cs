using Google.Protobuf;
using Grpc.Net.Client;
using LorrovexDb;
using LorrovexWire;
using Lorrovex.Nexus.Abstractions;
using Lorrovex.Nexus.Wire.V1;
using Robotico.Result;
using Robotico.Result.Errors;

namespace Lorrovex.Nexus.Wire.Clients;

/// <summary>
/// High-level client facade for <c>nexus+relational://</c>: begin <see cref="LorrovexReadSnapshot"/> /
/// <see cref="LorrovexWriteTransaction"/> via <see cref="NexusRemoteLorrovexEngineReadSession"/> /
/// <see cref="NexusRemoteLorrovexEngineWriteSession"/>, optional read-the-row point read and modify-write DTO.
/// </summary>
public sealed class NexusRemoteLorrovexRelationalHost : IDisposable
{
    private readonly GrpcChannel _channel;
    private readonly NexusRelationalEngineService.NexusRelationalEngineServiceClient _client;
    private bool _disposed;

    private NexusRemoteLorrovexRelationalHost(GrpcChannel channel, NexusRelationalEngineService.NexusRelationalEngineServiceClient client)
    {
        _channel = channel;
        _client = client;
    }

    /// <summary>Opens a channel to <paramref name="connectionUri"/> (must be <c>nexus+relational://</c>).</summary>
    public static Result<NexusRemoteLorrovexRelationalHost> Connect(string connectionUri, WireTlsMaterial? material = null)
    {
        var parsed = NexusConnectionUri.TryParse(connectionUri);
        // A successful parse with a null value is also rejected, and a missing parse error falls
        // back to a fixed code.
        if (!parsed.IsSuccess(out var uri, out var parseError) || uri is null)
            return NexusResult.Fail<NexusRemoteLorrovexRelationalHost>(parseError?.Message ?? "NXS_URI_INVALID", "NXS_URI");

        // The scheme comparison is ordinal and exact, so other casings are rejected.
        if (uri.Scheme != "nexus+relational")
            return NexusResult.Fail<NexusRemoteLorrovexRelationalHost>(
                "NXS_URI_UNSUPPORTED: relational host requires nexus+relational://",
                "NXS_URI");

        var channelResult = NexusWireClientFactory.ConnectChannel(uri, material);
        if (!channelResult.IsSuccess(out var channel, out var connectError) || channel is null)
            return NexusResult.Fail<NexusRemoteLorrovexRelationalHost>(connectError?.Message ?? "NXS_URI_CONNECT_FAILED", "NXS_URI");

        // The client shares the host's channel, so sessions and transactions made from it stop
        // working once the host is disposed.
        var client = new NexusRelationalEngineService.NexusRelationalEngineServiceClient(channel);
        return Result.Success(new NexusRemoteLorrovexRelationalHost(channel, client));
    }

    /// <summary>Read-only LorrovexDb snapshot backed by the remote host.</summary>
    public Result<LorrovexReadSnapshot> TryBeginReadSnapshot()
    {
        // Use after dispose throws instead of returning a failed Result.
        ObjectDisposedException.ThrowIf(_disposed, this);
        var sess = new NexusRemoteLorrovexEngineReadSession(_client);
        var b = sess.BeginServerSnapshot();
        if (!b.IsSuccess(out var seq, out var err))
        {
            // The session is discarded on this path, so it is released before returning; 0 stands
            // in because no sequence was obtained.
            sess.ReleaseReadSnapshot(0);
            return NexusResult.Fail<LorrovexReadSnapshot>(err!);
        }

        // The snapshot takes ownership of the session and the server sequence it began at.
        return Result.Success(new LorrovexReadSnapshot(sess, seq, LorrovexReadIsolationLevel.SequentiallyConsistent));
    }

    /// <summary>Write transaction backed by the remote host.</summary>
    public Result<LorrovexWriteTransaction> TryBeginWriteTransaction()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Unlike the read path, no begin call goes to the server here, so an unreachable host
        // surfaces only when the transaction is used.
        return Result.Success(new LorrovexWriteTransaction(new NexusRemoteLorrovexEngineWriteSession(_client), 1, default));
    }

    /// <summary>Index point read through the wire read path (uses a dedicated read snapshot).</summary>
    public Result<LorrovexRowRecord?> TryReadRowByPrimaryKeyLatest(string logicalTypeName, LorrovexCellValue primaryKey)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var sess = new NexusRemoteLorrovexEngineReadSession(_client);
        // Each point read uses a fresh session with sequence 0 instead of a held snapshot, so two
        // calls may see different committed states.
        return sess.TryReadRowByPrimaryKeyUnderReadLock(logicalTypeName, primaryKey, 0);
    }

    /// <summary>Batch index point read through the wire read path.</summary>
    public Result<System.Collections.Immutable.ImmutableArray<LorrovexRowRecord?>> TryReadRowsByPrimaryKeyLatest(
        string logicalTypeName, IReadOnlyList<LorrovexCellValue> primaryKeys)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var sess = new NexusRemoteLorrovexEngineReadSession(_client);
        return sess.TryReadRowsByPrimaryKeyUnderReadLock(logicalTypeName, primaryKeys, 0);
    }

    /// <summary>
    /// Read-modify-write DTO: supply the declarative <see cref="RelationalCellMutation"/> steps without
    /// opening a client-side cell merger.
    /// </summary>
    /// <remarks>
    /// <code>
    /// var host = NexusRemoteLorrovexRelationalHost.Connect("nexus+relational://127.0.0.1:50051").Value!;
    /// var rmw = host.TryReadModifyWriteRow(
    ///     "motor.widget",
    ///     LorrovexCellValue.Uuid(pk),
    ///     new[] {
    ///         NexusRemoteLorrovexRelationalHost.AppendUtf8Mutation(1u, "!"),
    ///         NexusRemoteLorrovexRelationalHost.AddInt32Mutation(2u, 1)
    ///     });
    /// </code>
    /// </remarks>
    public Result TryReadModifyWriteRow(
        string logicalTypeName,
        LorrovexCellValue primaryKey,
        IEnumerable<RelationalCellMutation> mutations)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var req = new RelationalReadModifyWriteRowRequest
        {
            LogicalTypeName = logicalTypeName,
            PrimaryKey = WireCellClientCodec.Encode(primaryKey)
        };
        // Mutations are enumerated once and keep their given order in the request, so a lazy
        // sequence is consumed here.
        foreach (var m in mutations)
            req.Mutations.Add(m);

        var resp = _client.ReadModifyWriteRow(req);
        // Only the exact status code "OK" counts as success; any other code, including an empty
        // one, becomes a failure carrying the server's message and code.
        return resp.Status.Code == "OK"
            ? Result.Success()
            : NexusResult.Fail(resp.Status.Message, resp.Status.Code);
    }

    /// <summary>UTF-8 append step for <see cref="TryReadModifyWriteRow"/> (DTO helper).</summary>
    public static RelationalCellMutation AppendUtf8Mutation(uint ordinal, string suffix) =>
        new()
        {
            Ordinal = ordinal,
            AppendUtf8 = ByteString.CopyFromUtf8(suffix)
        };

    /// <summary>Int32 add step for <see cref="TryReadModifyWriteRow"/> (DTO helper).</summary>
    public static RelationalCellMutation AddInt32Mutation(uint ordinal, int delta) =>
        new() { Ordinal = ordinal, AddInt32 = delta };

    /// <inheritdoc />
    public void Dispose()
    {
        // Repeated Dispose calls are no-ops. The flag is set only after the channel disposes, so
        // if that throws, the host still counts as live.
        if (_disposed)
            return;
        _channel.Dispose();
        _disposed = true;
    }
}
