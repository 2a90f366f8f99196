/*
 * Reads documents from a remote document engine inside one read epoch.
 * NexusRemoteLorrovexReadEpoch holds the epoch id and generation and hands out per-collection
 * readers that send that same id with every request. Isolation is reported as Snapshot. Dispose
 * sends the release request at most once, and IsCurrent turns false from then on.
 */
using Grpc.Core;

using Lorrovex.Nexus.Wire.V1;

using LorrovexDocs;

using System.Text;
using System.Text.Json;

namespace Lorrovex.Nexus.Wire.Clients;

/// <summary>
/// Remote <see cref="ILorrovexReadEpoch"/> wrapper that routes collection primitives through Nexus document RPCs.
/// </summary>
public sealed class NexusRemoteLorrovexReadEpoch : ILorrovexReadEpoch, IDisposable {
    /// <summary>
    /// Shared with every collection reader this epoch creates.
    /// </summary>
    private readonly NexusDocumentEngineService.NexusDocumentEngineServiceClient _client;
    /// <summary>
    /// Epoch id sent with each collection request and with the release request.
    /// </summary>
    private readonly ulong _epochId;
    private bool _disposed;

    internal NexusRemoteLorrovexReadEpoch(
        NexusDocumentEngineService.NexusDocumentEngineServiceClient client,
        ulong epochId,
        ulong generation) {
        _client = client;
        _epochId = epochId;
        Generation = generation;
    }

    /// <inheritdoc />
    public ulong Generation { get; }

    /// <inheritdoc />
    public LorrovexIsolationLevel Isolation => LorrovexIsolationLevel.Snapshot;

    /// <inheritdoc />
    public bool IsCurrent => !_disposed;

    /// <inheritdoc />
    public ILorrovexReadEpochCollection GetCollection(string collectionName) => new NexusRemoteLorrovexReadEpochCollection(_client, _epochId, collectionName);

    /// <inheritdoc />
    public void Dispose() {
        // A second Dispose returns here, so the release request goes out at most once.
        if (_disposed) {
            return;
        }

        // The flag is set before the call, so IsCurrent is already false and no retry happens even
        // if the release request throws.
        _disposed = true;
        try {
            var response = _client.ReleaseReadEpoch(new DocumentReleaseReadEpochRequest {
                EpochId = _epochId
            });
            // "OK" and "NXS_WIRE" both count as released; any other code throws
            // InvalidOperationException with the server message.
            if (!string.Equals(response.Status.Code, "OK", StringComparison.Ordinal)
                && !string.Equals(response.Status.Code, "NXS_WIRE", StringComparison.Ordinal)) {
                throw new InvalidOperationException(response.Status.Message);
            }
        }
        catch (RpcException) {
        }
    }
}

/// <summary>
/// Reader bound to one collection within one epoch; it keeps only the client, epoch id and
/// collection name.
/// </summary>
internal sealed class NexusRemoteLorrovexReadEpochCollection : ILorrovexReadEpochCollection {
    private NexusDocumentEngineService.NexusDocumentEngineServiceClient _client;
    private ulong _epochId;
    private string _collectionName;

    public NexusRemoteLorrovexReadEpochCollection(
        NexusDocumentEngineService.NexusDocumentEngineServiceClient client,
        ulong epochId,
        string collectionName) {
        _client = client;
        _epochId = epochId;
        _collectionName = collectionName;
    }

    public bool TryGetUtf8ById(string documentId, out ReadOnlyMemory<byte> utf8JsonObject) {
        var r = _client.GetDocumentInEpoch(new DocumentGetInEpochRequest {
            EpochId = _epochId,
            CollectionName = _collectionName,
            DocumentId = documentId
        });
        // A failed status throws through ThrowIfFailed; only a successful response reaches the
        // Found check.
        NexusWireStatusResult.ThrowIfFailed(r.Status);
        if (!r.Found) {
            utf8JsonObject = default;
            return false;
        }

        // Raw UTF-8 bytes are preferred when the server fills them; otherwise the JsonBody string
        // is encoded to UTF-8, so callers get bytes either way.
        if (r.JsonUtf8.Length > 0) {
            utf8JsonObject = r.JsonUtf8.ToByteArray();
            return true;
        }

        utf8JsonObject = Encoding.UTF8.GetBytes(r.JsonBody);
        return true;
    }

    public JsonElement? TryGetById(string documentId) {
        if (!TryGetUtf8ById(documentId, out var utf8)) {
            return null;
        }

        // The root element is cloned so it stays valid after the JsonDocument is disposed by the
        // using declaration.
        using var document = JsonDocument.Parse(utf8);
        return document.RootElement.Clone();
    }

    public IReadOnlyList<string> EnumerateDocumentIds() {
        var response = _client.EnumerateDocumentIds(new DocumentEnumerateDocumentIdsRequest {
            CollectionName = _collectionName,
            EpochId = _epochId
        });
        NexusWireStatusResult.ThrowIfFailed(response.Status);
        // The repeated field is copied into a new list, so the caller gets its own list of ids.
        return response.DocumentIds.ToList();
    }
}
