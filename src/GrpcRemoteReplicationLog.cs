/*
 * Reads relational replication frames from a remote service over a server-streaming call and
 * returns the first streamed batch as one frame batch. Non-"OK" status codes and RpcException
 * failures become error results. A stream that ends without any batch yields an empty batch
 * positioned at the requested sequence. Disposing this object disposes the channel if one was
 * given.
 */
namespace Lorrovex.Nexus.Wire.Clients;

using System;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Net.Client;
using Lorrovex.Nexus.Wire.Contracts;
using LorrovexDb;
using Lorrovex.Nexus.Wire.V1;
using Robotico.Result;
using Robotico.Result.Errors;

/// <summary>
/// Thin native <see cref="IRelationalReplicationFrameReader"/> over server-streaming gRPC.
/// </summary>
public sealed class GrpcRemoteReplicationLog : IRelationalReplicationFrameReader, IDisposable
{
    NexusRelationalReplicationService.NexusRelationalReplicationServiceClient _client;
    GrpcChannel? _channel;

    public GrpcRemoteReplicationLog(
        NexusRelationalReplicationService.NexusRelationalReplicationServiceClient client,
        GrpcChannel? channel = null)
    {
        _client = client;
        _channel = channel;
    }

    public async Task<Result<LorrovexReplicationFrameBatch>> ReadFramesAsync(
        ulong fromFrameSequenceInclusive,
        int maxBytes,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new RelationalReplicationStreamRequest
            {
                FromFrameSequenceInclusive = fromFrameSequenceInclusive,
                MaxBatchBytes = maxBytes > 0 ? maxBytes : 8388608,
            };

            using var stream = _client.StreamFrames(request, cancellationToken: cancellationToken);

            await foreach (var batch in stream.ResponseStream.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                if (!string.Equals(batch.Status.Code, "OK", StringComparison.Ordinal))
                {
                    return Result.Error<LorrovexReplicationFrameBatch>(
                        new SimpleError(batch.Status.Message, batch.Status.Code));
                }

                // Sequences, count and encoded bytes pass through as received, and the frames are
                // handed over as the ByteString's memory rather than as a copy.
                return Result.Success(new LorrovexReplicationFrameBatch(
                    batch.FirstFrameSequenceInclusive,
                    batch.LastFrameSequenceInclusive,
                    batch.FrameCount,
                    batch.EncodedFrames.Memory));
            }

            return Result.Success(EmptyBatch(fromFrameSequenceInclusive));
        }
        catch (RpcException rx)
        {
            // RPC failures keep only the status detail, under the code NXS_REPL_RPC.
            return Result.Error<LorrovexReplicationFrameBatch>(new SimpleError(rx.Status.Detail, "NXS_REPL_RPC"));
        }
    }

    public void Dispose() => _channel?.Dispose();

    /// <summary>
    /// First is one past last to mark an empty range: a start of 10 gives first 11, last 10 and
    /// count 0.
    /// </summary>
    static LorrovexReplicationFrameBatch EmptyBatch(ulong fromFrameSequenceInclusive) =>
        new(fromFrameSequenceInclusive + 1UL, fromFrameSequenceInclusive, 0, ReadOnlyMemory<byte>.Empty);
}
