/*
 * Connects to a document engine over a gRPC channel and exposes document reads, writes, index
 * operations and catalog snapshots as Result values. Connect is the only way to get an instance.
 * It parses the connection URI, requires the nexus+document scheme, opens the channel and pings
 * the server before handing back a client that owns the channel. Each operation first checks the
 * caller's database name against the one bound at connect time through Bound. It then sends a
 * request that names only the collection, so the database is implied by the connection. Wire
 * statuses become Result failures, and Dispose releases the shared channel.
 */
using Grpc.Core;
using Grpc.Net.Client;
using Lorrovex.Nexus.Abstractions;
using Lorrovex.Nexus.Wire.V1;
using Google.Protobuf;
using Robotico.Result;

namespace Lorrovex.Nexus.Wire.Clients;

/// <summary>Wire-only Nexus document engine client (nexus+document via [transport]).</summary>
public sealed class NexusDocumentEngineWireClient : IDocumentEngineWirePort
{
    /// <summary>
    /// Owned by this client once Connect succeeds; Dispose is the only place it is released, and
    /// _client depends on it staying open.
    /// </summary>
    private readonly GrpcChannel _channel;
    private readonly NexusDocumentEngineService.NexusDocumentEngineServiceClient _client;
    /// <summary>
    /// Database name taken from the connection URI; no request message carries a database, so Bound
    /// compares every caller-supplied name against this value.
    /// </summary>
    private readonly string _boundDatabase;
    /// <summary>
    /// Makes Dispose idempotent, so a second call does not dispose the channel again.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Private so that instances come only from Connect, after the ping has returned a success
    /// status.
    /// </summary>
    private NexusDocumentEngineWireClient(GrpcChannel channel,
        NexusDocumentEngineService.NexusDocumentEngineServiceClient client, string boundDatabase,
        string wireEngineVersion)
    {
        _channel = channel;
        _client = client;
        _boundDatabase = boundDatabase;
        WireEngineVersion = wireEngineVersion;
        IsStarted = true;
    }

    /// <summary>
    /// Always true: the only constructor sets it, and that constructor is reached only after
    /// Connect's ping succeeds.
    /// </summary>
    public bool IsStarted { get; }

    /// <summary>
    /// Engine version reported by the ping, or "unknown" when the server sent an empty or
    /// whitespace-only value.
    /// </summary>
    public string WireEngineVersion { get; }

    /// <summary>
    /// Reports a bad URI, a wrong scheme, a channel setup error, a non-success ping status or an
    /// RpcException from the ping as a failed Result rather than throwing; material goes unchanged
    /// to the channel factory.
    /// </summary>
    public static Result<NexusDocumentEngineWireClient> Connect(string connectionUri,
        WireTlsMaterial? material = null)
    {
        var parsed = NexusConnectionUri.TryParse(connectionUri);
        if (!parsed.IsSuccess(out var uri, out var err))
            return NexusResult.Fail<NexusDocumentEngineWireClient>(err);
        // Ordinal comparison makes the scheme check case-sensitive, so "NEXUS+DOCUMENT" is
        // rejected with the NXS_VIEW code.
        if (!string.Equals(uri.Scheme, "nexus+document", StringComparison.Ordinal))
            return NexusResult.Fail<NexusDocumentEngineWireClient>(
                $"NXS_VIEW_SCHEME: expected nexus+document, got '{uri.Scheme}'", "NXS_VIEW");

        var channelResult = NexusWireClientFactory.ConnectChannel(uri, material);
        if (!channelResult.IsSuccess(out var channel, out var connectError))
            return NexusResult.Fail<NexusDocumentEngineWireClient>(connectError);

        // The generated client is built on the channel and kept alongside it; every later RPC goes
        // through this single channel.
        var client = new NexusDocumentEngineService.NexusDocumentEngineServiceClient(channel);
        try
        {
            // A synchronous ping both proves the server answers and fetches the engine version
            // before any client is handed out.
            var ping = client.Ping(new DocumentPingRequest());
            var st = NexusWireStatusResult.FromStatus(ping.Status);
            if (st.IsError(out var wireErr))
            {
                // On this path the channel is not yet owned by a client, so it must be disposed
                // here or it would stay open with nothing to close it.
                channel.Dispose();
                return NexusResult.Fail<NexusDocumentEngineWireClient>(wireErr);
            }
            var version = string.IsNullOrWhiteSpace(ping.EngineVersion) ? "unknown" : ping.EngineVersion;
            return Result.Success(new NexusDocumentEngineWireClient(channel, client, uri.Database, version));
        }
        catch (RpcException ex)
        {
            // As with a failed ping status, the channel is released before returning; only the RPC
            // status detail goes into the message.
            channel.Dispose();
            return NexusResult.Fail<NexusDocumentEngineWireClient>("NXS_WIRE: " + ex.Status.Detail, "NXS_WIRE");
        }
    }

    public Result UpsertDocument(string databaseName, string collectionName, string documentId,
        string jsonBody)
    {
        // The database check runs before any request is built; on a mismatch no RPC is sent and
        // the bind failure is returned as is.
        var bind = Bound(databaseName);
        if (bind.IsError(out var e)) return NexusResult.Fail(e);
        // Only the Status of the reply is handed back to NexusWireRpc.Invoke, which turns it into
        // the Result.
        return NexusWireRpc.Invoke(() => _client.UpsertDocument(new DocumentUpsertRequest
        {
            CollectionName = collectionName,
            DocumentId = documentId,
            JsonBody = jsonBody
        }).Status);
    }

    public Result InsertDocument(string databaseName, string collectionName, string documentId,
        string jsonBody)
    {
        var bind = Bound(databaseName);
        if (bind.IsError(out var e)) return NexusResult.Fail(e);
        // Uses the collection insert RPC rather than upsert; how an existing id is treated is
        // decided by the server.
        return NexusWireRpc.Invoke(() => _client.CollectionInsert(new DocumentCollectionInsertRequest
        {
            CollectionName = collectionName,
            DocumentId = documentId,
            JsonBody = jsonBody
        }).Status);
    }

    public Result ReplaceDocument(string databaseName, string collectionName, string documentId,
        string jsonBody)
    {
        var bind = Bound(databaseName);
        if (bind.IsError(out var e)) return NexusResult.Fail(e);
        // Uses the collection replace RPC; what happens when the id does not exist is decided by
        // the server.
        return NexusWireRpc.Invoke(() => _client.CollectionReplace(new DocumentCollectionReplaceRequest
        {
            CollectionName = collectionName,
            DocumentId = documentId,
            JsonBody = jsonBody
        }).Status);
    }

    public Result<IReadOnlyList<string>> ListDocumentIds(string databaseName, string collectionName,
        int skip, int limit)
    {
        var bind = Bound(databaseName);
        if (bind.IsError(out var e)) return NexusResult.Fail<IReadOnlyList<string>>(e);
        // The status is checked inside the delegate, so a server error returns a failure, and the
        // ids are copied out only on success.
        return NexusWireRpc.Invoke<IReadOnlyList<string>>(() =>
        {
            var resp = _client.EnumerateDocumentIds(new DocumentEnumerateDocumentIdsRequest
            {
                CollectionName = collectionName,
                Skip = skip,
                Limit = limit
            });
            var st = NexusWireStatusResult.FromStatus(resp.Status);
            if (st.IsError(out var err)) return NexusResult.Fail<IReadOnlyList<string>>(err);
            // The spread copies the repeated field into a new list, so the result shares no
            // storage with the response message.
            return Result.Success<IReadOnlyList<string>>([.. resp.DocumentIds]);
        });
    }

    public Result<string?> GetDocumentJson(string databaseName, string collectionName,
        string documentId)
    {
        var bind = Bound(databaseName);
        if (bind.IsError(out var e)) return NexusResult.Fail<string?>(e);
        return NexusWireRpc.Invoke<string?>(() =>
        {
            var resp = _client.GetDocument(new DocumentGetRequest
            {
                CollectionName = collectionName,
                DocumentId = documentId
            });
            var st = NexusWireStatusResult.FromStatus(resp.Status);
            if (st.IsError(out var err)) return NexusResult.Fail<string?>(err);
            // A missing document is a success carrying null, which callers must tell apart from a
            // failure.
            if (!resp.Found) return Result.Success<string?>(null);
            // The text body wins when it is non-empty; otherwise the UTF-8 bytes are decoded. If
            // both are empty, the result is an empty string, not null.
            if (!string.IsNullOrEmpty(resp.JsonBody)) return Result.Success<string?>(resp.JsonBody);
            return Result.Success<string?>(System.Text.Encoding.UTF8.GetString(resp.JsonUtf8.Span));
        });
    }

    public Result<ReadOnlyMemory<byte>?> GetDocumentUtf8(string databaseName, string collectionName,
        string documentId)
    {
        var bind = Bound(databaseName);
        if (bind.IsError(out var e)) return NexusResult.Fail<ReadOnlyMemory<byte>?>(e);
        return NexusWireRpc.Invoke<ReadOnlyMemory<byte>?>(() =>
        {
            var resp = _client.GetDocument(new DocumentGetRequest
            {
                CollectionName = collectionName,
                DocumentId = documentId
            });
            var st = NexusWireStatusResult.FromStatus(resp.Status);
            if (st.IsError(out var err)) return NexusResult.Fail<ReadOnlyMemory<byte>?>(err);
            if (!resp.Found) return Result.Success<ReadOnlyMemory<byte>?>(null);
            // The order is reversed from GetDocumentJson: raw bytes first, copied out by
            // ToByteArray, then the text body encoded as UTF-8. If both are empty, the result is
            // an empty byte array.
            if (resp.JsonUtf8.Length > 0)
                return Result.Success<ReadOnlyMemory<byte>?>(resp.JsonUtf8.ToByteArray());
            return Result.Success<ReadOnlyMemory<byte>?>(
                System.Text.Encoding.UTF8.GetBytes(resp.JsonBody));
        });
    }

    public Result<int> CountBySecondaryIndex(string databaseName, string collectionName,
        string indexFieldName, string equalToJsonString)
    {
        var bind = Bound(databaseName);
        if (bind.IsError(out var e)) return NexusResult.Fail<int>(e);
        return NexusWireRpc.Invoke<int>(() =>
        {
            var resp = _client.CountBySecondaryIndex(new DocumentCountBySecondaryIndexRequest
            {
                CollectionName = collectionName,
                IndexFieldName = indexFieldName,
                EqualToJsonString = equalToJsonString
            });
            // NexusWireRpc.FromStatus receives both the reply status and MatchCount to build the
            // Result<int>.
            return NexusWireRpc.FromStatus(resp.Status, resp.MatchCount);
        });
    }

    public Result<IReadOnlyList<string>> FindDocumentIdsBySecondaryIndexEquality(string databaseName,
        string collectionName, string indexFieldName, string equalToJsonString)
    {
        var bind = Bound(databaseName);
        if (bind.IsError(out var e)) return NexusResult.Fail<IReadOnlyList<string>>(e);
        return NexusWireRpc.Invoke<IReadOnlyList<string>>(() =>
        {
            var resp = _client.FindBySecondaryIndex(new DocumentFindBySecondaryIndexRequest
            {
                CollectionName = collectionName,
                IndexFieldName = indexFieldName,
                EqualToJsonString = equalToJsonString
            });
            var st = NexusWireStatusResult.FromStatus(resp.Status);
            if (st.IsError(out var err)) return NexusResult.Fail<IReadOnlyList<string>>(err);
            return Result.Success<IReadOnlyList<string>>([.. resp.DocumentIds]);
        });
    }

    public Result<DocumentDatabaseCollectionsSnapshot> GetDatabaseCollections(string databaseName)
    {
        var bind = Bound(databaseName);
        if (bind.IsError(out var e)) return NexusResult.Fail<DocumentDatabaseCollectionsSnapshot>(e);
        return NexusWireRpc.Invoke<DocumentDatabaseCollectionsSnapshot>(() =>
        {
            // The catalog request names no database; databaseName reaches only the mapper,
            // together with the reply.
            var resp = _client.GetCatalogSnapshot(new DocumentGetCatalogSnapshotRequest());
            var st = NexusWireStatusResult.FromStatus(resp.Status);
            if (st.IsError(out var err))
                return NexusResult.Fail<DocumentDatabaseCollectionsSnapshot>(err);
            return Result.Success(NexusViewWireClientMapper.ReadCatalog(databaseName, resp));
        });
    }

    public Result<DocumentCollectionDocumentsSnapshot> GetCollectionDocuments(string databaseName,
        string collectionName, int skip, int limit, string? filter)
    {
        var bind = Bound(databaseName);
        if (bind.IsError(out var e))
            return NexusResult.Fail<DocumentCollectionDocumentsSnapshot>(e);
        return NexusWireRpc.Invoke<DocumentCollectionDocumentsSnapshot>(() =>
        {
            var rq = new DocumentGetCollectionDocumentsRequest
            {
                CollectionName = collectionName,
                Skip = skip,
                Limit = limit
            };
            // Protobuf string setters reject null, so the optional filter is assigned only when
            // given. Otherwise the field keeps its protobuf default.
            if (filter is not null) rq.Filter = filter;
            var resp = _client.GetCollectionDocuments(rq);
            var st = NexusWireStatusResult.FromStatus(resp.Status);
            if (st.IsError(out var err))
                return NexusResult.Fail<DocumentCollectionDocumentsSnapshot>(err);
            return Result.Success(NexusViewWireClientMapper.ReadDocuments(resp));
        });
    }

    public Result<DocumentCollectionDocumentsSnapshot> QueryCollectionDocuments(string databaseName,
        string collectionName, int skip, int limit, string? filter,
        string? indexFieldName, string? indexValue)
    {
        var bind = Bound(databaseName);
        if (bind.IsError(out var e))
            return NexusResult.Fail<DocumentCollectionDocumentsSnapshot>(e);
        return NexusWireRpc.Invoke<DocumentCollectionDocumentsSnapshot>(() =>
        {
            var rq = new DocumentQueryCollectionDocumentsRequest
            {
                CollectionName = collectionName,
                Skip = skip,
                Limit = limit
            };
            // Each optional field is set only when non-null, for the same reason as the filter;
            // any subset of the three may be sent.
            if (filter is not null) rq.Filter = filter;
            if (indexFieldName is not null) rq.IndexFieldName = indexFieldName;
            if (indexValue is not null) rq.IndexValue = indexValue;
            var resp = _client.QueryCollectionDocuments(rq);
            var st = NexusWireStatusResult.FromStatus(resp.Status);
            if (st.IsError(out var err))
                return NexusResult.Fail<DocumentCollectionDocumentsSnapshot>(err);
            return Result.Success(NexusViewWireClientMapper.ReadDocuments(resp));
        });
    }

    public Result<DocumentCollectionDocumentsSnapshot> QueryCollectionDocumentsByChannelTimeRange(
        string databaseName, string collectionName, string? channel, string equalityFieldName,
        string orderByInt64FieldName, long fromTimestampMsInclusive, long toTimestampMsExclusive,
        int limit)
    {
        // Returns a failure through NexusWireRpc.FailClosed without checking the database or
        // contacting the server, whatever arguments are passed.
        return NexusWireRpc.FailClosed<DocumentCollectionDocumentsSnapshot>(
            "NXS_WIRE: channel time-range export is not on the Welnezo view client");
    }

    public Result DeleteDocument(string databaseName, string collectionName, string documentId)
    {
        var bind = Bound(databaseName);
        if (bind.IsError(out var e)) return NexusResult.Fail(e);
        return NexusWireRpc.Invoke(() => _client.DeleteDocument(new DocumentDeleteRequest
        {
            CollectionName = collectionName,
            DocumentId = documentId
        }).Status);
    }

    public Result<int> DeleteDocumentsBySecondaryIndexEquality(string databaseName, string collectionName,
        string indexFieldName, string equalToJsonString)
    {
        // Like the channel time-range query, this fails through FailClosed without a database
        // check or an RPC, so no documents are touched.
        return NexusWireRpc.FailClosed<int>(
            "NXS_WIRE: bulk index delete is not on the Welnezo view client");
    }

    public Result RegisterSecondaryIndex(string databaseName, string collectionName,
        string fieldName)
    {
        var bind = Bound(databaseName);
        if (bind.IsError(out var e)) return NexusResult.Fail(e);
        return NexusWireRpc.Invoke(() => _client.RegisterSecondaryIndex(new DocumentRegisterSecondaryIndexRequest
        {
            CollectionName = collectionName,
            FieldName = fieldName
        }).Status);
    }

    public Result EnsureCollection(string databaseName, string collectionName,
        IReadOnlyList<string>? initialIndexFields, string? sampleDocumentId,
        string? sampleJsonBody)
    {
        var bind = Bound(databaseName);
        if (bind.IsError(out var e)) return NexusResult.Fail(e);
        return NexusWireRpc.Invoke(() =>
        {
            var rq = new DocumentEnsureCollectionRequest { CollectionName = collectionName };
            // Index names and sample fields are added only when supplied, because the protobuf
            // repeated field and string setters do not take null.
            if (initialIndexFields is not null)
                rq.IndexFieldNames.AddRange(initialIndexFields);
            if (sampleDocumentId is not null) rq.SampleDocumentId = sampleDocumentId;
            if (sampleJsonBody is not null) rq.SampleJsonBody = sampleJsonBody;
            return _client.EnsureCollection(rq).Status;
        });
    }

    public void Dispose()
    {
        // Repeated calls return early, so the channel is disposed at most once.
        if (_disposed) return;
        _disposed = true;
        _channel.Dispose();
    }

    /// <summary>
    /// Passes the bound name, the requested name and the IsPrimaryDocumentAlias predicate to
    /// NexusWireRpc.RequireBoundDatabase; the rule for accepting a name is in that helper.
    /// </summary>
    private Result Bound(string databaseName)
        => NexusWireRpc.RequireBoundDatabase(_boundDatabase, databaseName,
            ClientDatabaseNaming.IsPrimaryDocumentAlias);
}
