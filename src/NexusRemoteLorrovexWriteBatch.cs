/*
 * Buffers document writes in memory as wire operations and sends them all in one
 * ApplyWriteOperations call on commit. The writes can be upserts from a JsonElement or raw UTF-8,
 * deletes, or field increments. Every add and both commit methods first check the disposed flag,
 * so the batch is single-use: after a commit or Dispose, further calls throw
 * ObjectDisposedException. A commit with nothing queued skips the remote call but still closes the
 * batch.
 */
using Google.Protobuf;
using Lorrovex.Nexus.Abstractions;
using Lorrovex.Nexus.Wire.V1;
using LorrovexDocs;

namespace Lorrovex.Nexus.Wire.Clients;

/// <summary>Collects document ops locally, then applies a single gRPC batch on <see cref="Commit" />.</summary>
public sealed class NexusRemoteLorrovexWriteBatch : ILorrovexWriteBatch
{
    private readonly NexusDocumentEngineService.NexusDocumentEngineServiceClient _client;
    /// <summary>
    /// Operations in the order they were added; all are sent together in one request.
    /// </summary>
    private readonly List<DocumentWriteOperationWire> _ops = [];
    /// <summary>
    /// Set by a finished commit or by Dispose; EnsureActive turns it into ObjectDisposedException.
    /// </summary>
    private bool _disposed;

    internal NexusRemoteLorrovexWriteBatch(NexusDocumentEngineService.NexusDocumentEngineServiceClient client)
    {
        _client = client;
    }

    public void Upsert(string collectionName, string documentId, System.Text.Json.JsonElement document)
    {
        EnsureActive();
        _ops.Add(new DocumentWriteOperationWire
        {
            CollectionName = collectionName,
            DocumentId = documentId,
            UpsertUtf8 = ByteString.CopyFromUtf8(document.GetRawText())
        });
    }

    public void UpsertUtf8(string collectionName, string documentId, ReadOnlyMemory<byte> utf8JsonObject)
    {
        EnsureActive();
        _ops.Add(new DocumentWriteOperationWire
        {
            CollectionName = collectionName, DocumentId = documentId,
            UpsertUtf8 = ByteString.CopyFrom(utf8JsonObject.Span)
        });
    }

    public void Delete(string collectionName, string documentId)
    {
        EnsureActive();
        _ops.Add(new DocumentWriteOperationWire
        {
            CollectionName = collectionName, DocumentId = documentId, Delete = true
        });
    }

    /// <summary>
    /// With the default delta, IncrementField(c, id, "n") queues a +1 for field "n".
    /// </summary>
    public void IncrementField(string collectionName, string documentId, string fieldName, long delta = 1)
    {
        EnsureActive();
        _ops.Add(new DocumentWriteOperationWire
        {
            CollectionName = collectionName,
            DocumentId = documentId,
            Increment = new DocumentIncrementFieldOpWire { FieldName = fieldName, Delta = delta }
        });
    }

    public void Commit()
    {
        EnsureActive();
        // Empty batch: no RPC is made, but the batch still becomes unusable.
        if (_ops.Count == 0)
        {
            _disposed = true;
            return;
        }

        var req = new DocumentApplyWriteOperationsRequest();
        req.Operations.AddRange(_ops);
        // ThrowIfFailed throws on a failed status before the flag is set, so the ops stay queued
        // and the batch stays active.
        NexusWireStatusResult.ThrowIfFailed(_client.ApplyWriteOperations(req).Status);
        _disposed = true;
        _ops.Clear();
    }

    public async Task CommitAsync(CancellationToken cancellationToken = default)
    {
        EnsureActive();
        if (_ops.Count == 0)
        {
            _disposed = true;
            return;
        }

        var req = new DocumentApplyWriteOperationsRequest();
        req.Operations.AddRange(_ops);
        // The token is passed to the call; a failed status throws here, leaving the flag unset and
        // the ops queued.
        NexusWireStatusResult.ThrowIfFailed((await _client.ApplyWriteOperationsAsync(req,
            cancellationToken: cancellationToken).ConfigureAwait(false)).Status);
        _disposed = true;
        _ops.Clear();
    }

    public void Dispose()
    {
        // Repeated Dispose, or Dispose after a commit, returns quietly instead of throwing;
        // otherwise queued ops are dropped without being sent.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _ops.Clear();
    }

    private void EnsureActive()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(NexusRemoteLorrovexWriteBatch));
        }
    }
}
