/*
 * Reads journal commits from a remote replication service by opening a server-streaming call at a
 * start sequence and turning only the first streamed batch into commit records. Server status
 * codes other than "OK", and RpcException failures, come back as error results rather than
 * exceptions. A channel passed to the constructor is disposed with this object.
 */
namespace Lorrovex.Nexus.Wire.Clients;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Net.Client;
using Lorrovex.Nexus.Wire.Contracts;
using LorrovexDocs;
using Lorrovex.Nexus.Wire.V1;
using Robotico.Result;
using Robotico.Result.Errors;

/// <summary>Thin native journal replication tail client (gRPC server streaming).</summary>
public sealed class GrpcRemoteJournalReplicationLog : IDocumentReplicationCommitReader, IDisposable
{
    NexusDocumentReplicationService.NexusDocumentReplicationServiceClient _client;
    GrpcChannel? _channel;

    public GrpcRemoteJournalReplicationLog(NexusDocumentReplicationService.NexusDocumentReplicationServiceClient client, GrpcChannel? channel = null)
    {
        _client = client;
        _channel = channel;
    }

    public async Task<Result<IReadOnlyList<LorrovexJournalCommitRecord>>> ReadCommitsAsync(
        ulong fromSequenceInclusive,
        int maxEntries,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new DocumentReplicationStreamRequest
            {
                FromFrameSequenceInclusive = fromSequenceInclusive,
                MaxCommits = maxEntries > 0 ? maxEntries : 1000,
            };

            // Disposing the call on return releases it, so any batches after the first are left
            // unread.
            using var stream = _client.StreamCommits(request, cancellationToken: cancellationToken);

            await foreach (var batch in stream.ResponseStream.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                if (!string.Equals(batch.Status.Code, "OK", StringComparison.Ordinal))
                {
                    return Result.Error<IReadOnlyList<LorrovexJournalCommitRecord>>(
                        new SimpleError(batch.Status.Message, batch.Status.Code));
                }

                // Either count being zero is taken as no new commits and returns an empty list,
                // not an error.
                if (batch.CommitCount == 0 || batch.Commits.Count == 0)
                {
                    return Result.Success((IReadOnlyList<LorrovexJournalCommitRecord>)Array.Empty<LorrovexJournalCommitRecord>());
                }

                var commits = new List<LorrovexJournalCommitRecord>(batch.Commits.Count);
                foreach (var commit in batch.Commits)
                {
                    // ToByteArray copies each raw line, so the records don't share the response
                    // buffer.
                    commits.Add(new LorrovexJournalCommitRecord(commit.Sequence, commit.IsBinaryMjbl, commit.RawLineUtf8.ToByteArray()));
                }

                return Result.Success((IReadOnlyList<LorrovexJournalCommitRecord>)commits);
            }

            // A stream that ends without any batch also means no commits.
            return Result.Success((IReadOnlyList<LorrovexJournalCommitRecord>)Array.Empty<LorrovexJournalCommitRecord>());
        }
        catch (RpcException rx)
        {
            // Only the status detail is kept; the gRPC status code is replaced by NXS_REPL_RPC.
            return Result.Error<IReadOnlyList<LorrovexJournalCommitRecord>>(new SimpleError(rx.Status.Detail, "NXS_REPL_RPC"));
        }
    }

    /// <summary>
    /// Only a channel passed in is disposed; the client itself is left alone.
    /// </summary>
    public void Dispose() => _channel?.Dispose();
}
