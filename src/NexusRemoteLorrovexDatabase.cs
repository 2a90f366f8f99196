/*
 * Implements the database interface as a client of a remote document engine reached over gRPC.
 * Connect builds a channel through the wire client factory and wraps it in the generated service
 * client; every later member either makes one unary call, opens a server stream, or throws for
 * members this wire does not carry. Unary responses carry a status that is checked before any
 * result field is read, so a failed status becomes an exception rather than default values.
 * Properties backed by metadata each issue a fresh GetDatabaseMetadata call, and collections, read
 * epochs and write batches share this instance's client and therefore its channel.
 */
using Lorrovex.Nexus.Abstractions;
using Grpc.Core;
using Grpc.Net.Client;
using LorrovexDocs;
using Lorrovex.Nexus.Wire.Contracts;
using Lorrovex.Nexus.Wire.V1;
using Robotico.Result;

namespace Lorrovex.Nexus.Wire.Clients;

/// <summary>
/// Instances come only from Connect, because the constructor is private; one instance owns one
/// channel until Dispose.
/// </summary>
public sealed class NexusRemoteLorrovexDatabase : ILorrovexDatabase
{
    /// <summary>
    /// Owned by this instance and closed by Dispose; the client and the objects handed out by
    /// GetCollection, BeginReadEpoch and BeginWriteBatch all send their calls through this channel.
    /// </summary>
    private readonly GrpcChannel _channel;
    private readonly NexusDocumentEngineService.NexusDocumentEngineServiceClient _client;
    /// <summary>
    /// Makes Dispose idempotent, so a second call does not dispose the channel again.
    /// </summary>
    private bool _disposed;

    private NexusRemoteLorrovexDatabase(
        GrpcChannel channel,
        NexusDocumentEngineService.NexusDocumentEngineServiceClient client)
    {
        _channel = channel;
        _client = client;
    }

    /// <summary>
    /// Connects without TLS material by passing null to the full overload.
    /// </summary>
    public static Result<NexusRemoteLorrovexDatabase> Connect(NexusConnectionUri.Parsed parsed)
        => Connect(parsed, null);

    public static Result<NexusRemoteLorrovexDatabase> Connect(
        NexusConnectionUri.Parsed parsed,
        WireTlsMaterial? material)
    {
        // A failed channel result is passed on unchanged as a failed result, and in that case no
        // client or instance is created.
        Result<GrpcChannel> connect = NexusWireClientFactory.ConnectChannel(parsed, material);
        if (!connect.IsSuccess(out GrpcChannel channel, out var err))
        {
            return NexusResult.Fail<NexusRemoteLorrovexDatabase>(err);
        }

        return Result.Success(new NexusRemoteLorrovexDatabase(
            channel,
            new NexusDocumentEngineService.NexusDocumentEngineServiceClient(channel)));
    }

    /// <summary>
    /// The getter builds a new observable on each read; the subscribe call is made only when
    /// FromServerStream invokes the lambda with its call options, and each wire notice is mapped
    /// through the codec.
    /// </summary>
    public IObservable<LorrovexDocsCommitNotice> CommittedDurableWrites =>
        NexusWireGrpcObservable.FromServerStream<LorrovexDocsCommitNotice, DocumentCommitNoticeWire>(
            options => _client.SubscribeCommittedDurableWrites(new DocumentSubscribeObservablesRequest(), options),
            DocumentObservableWireCodec.FromWire);

    /// <summary>
    /// Same shape as CommittedDurableWrites, for storage compaction notices.
    /// </summary>
    public IObservable<LorrovexStorageCompactionNotice> StorageCompactionCompleted =>
        NexusWireGrpcObservable.FromServerStream<LorrovexStorageCompactionNotice, DocumentStorageCompactionNoticeWire>(
            options => _client.SubscribeStorageCompactionCompleted(new DocumentSubscribeObservablesRequest(), options),
            DocumentObservableWireCodec.FromWire);

    /// <summary>
    /// Same shape as CommittedDurableWrites, for persistence notices.
    /// </summary>
    public IObservable<LorrovexPersistenceNotice> PersistenceNotices =>
        NexusWireGrpcObservable.FromServerStream<LorrovexPersistenceNotice, DocumentPersistenceNoticeWire>(
            options => _client.SubscribePersistenceNotices(new DocumentSubscribeObservablesRequest(), options),
            DocumentObservableWireCodec.FromWire);

    public IAsyncEnumerable<DocumentChangeFeedEvent> SubscribeChangeFeedAsync(
        string collectionName,
        string? databaseName = null,
        TimeSpan? pollInterval = null,
        int tailLimit = 50,
        CancellationToken cancellationToken = default)
    {
        // A null database name goes on the wire as an empty string, and a null poll interval
        // becomes 250 ms; the cast truncates fractional milliseconds, so 1.9 ms is sent as 1. The
        // tail limit is sent unchanged.
        DocumentSubscribeChangeFeedRequest request = new()
        {
            DatabaseName = databaseName ?? string.Empty,
            CollectionName = collectionName,
            PollIntervalMs = (int)(pollInterval ?? TimeSpan.FromMilliseconds(250)).TotalMilliseconds,
            TailLimit = tailLimit
        };

        // The call starts at the first enumeration and is disposed when the enumeration ends, also
        // on an early break. The caller's token cancels both the gRPC call and the read loop.
        return ProjectChangeFeedAsync(_client, request, cancellationToken);
    }

    /// <summary>
    /// Kept as a separate iterator so the request is built eagerly while the call is opened lazily;
    /// EnumeratorCancellation also merges a token supplied through WithCancellation with the one
    /// passed here.
    /// </summary>
    private static async IAsyncEnumerable<DocumentChangeFeedEvent> ProjectChangeFeedAsync(
        NexusDocumentEngineService.NexusDocumentEngineServiceClient client,
        DocumentSubscribeChangeFeedRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using Grpc.Core.AsyncServerStreamingCall<DocumentChangeFeedEventWire> call = client.SubscribeChangeFeed(
            request,
            cancellationToken: cancellationToken);
        // The same token is passed to the read loop, so cancellation stops reading even between
        // messages.
        await foreach (DocumentChangeFeedEventWire evt in call.ResponseStream.ReadAllAsync(cancellationToken))
        {
            // The timestamp is parsed with the invariant culture and round-trip kind; an empty or
            // unparseable string yields DateTimeOffset.MinValue instead of throwing, so one bad
            // event does not end the feed.
            yield return new DocumentChangeFeedEvent(
                evt.Sequence,
                evt.Operation,
                evt.DocumentId,
                DateTimeOffset.TryParse(evt.TimestampUtc, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out DateTimeOffset parsed)
                    ? parsed
                    : DateTimeOffset.MinValue,
                evt.Summary);
        }
    }

    /// <summary>
    /// No call is made here; the returned collection sends its own requests with the shared client
    /// and the given name.
    /// </summary>
    public ILorrovexCollection GetCollection(string collectionName)
        => new NexusRemoteLorrovexCollection(_client, collectionName);

    /// <summary>
    /// Fixed value; no call is made.
    /// </summary>
    public LorrovexIsolationLevel ReadIsolation => LorrovexIsolationLevel.Snapshot;

    /// <summary>
    /// Opens the epoch on the server first, and only after a successful status wraps its id and
    /// generation in a local epoch object.
    /// </summary>
    public ILorrovexReadEpoch BeginReadEpoch()
    {
        DocumentBeginReadEpochResponse response = _client.BeginReadEpoch(new DocumentBeginReadEpochRequest());
        NexusWireStatusResult.ThrowIfFailed(response.Status);
        return new NexusRemoteLorrovexReadEpoch(_client, response.EpochId, response.Generation);
    }

    /// <summary>
    /// Alias of BeginReadEpoch; both open the same kind of remote epoch.
    /// </summary>
    public ILorrovexReadEpoch BeginSnapshotIsolation() => BeginReadEpoch();

    /// <summary>
    /// Each read makes a metadata call, so two reads in a row can return different generations.
    /// </summary>
    public ulong StateGeneration => Metadata().StateGeneration;

    /// <summary>
    /// Created locally with no call; the batch holds the shared client for its later requests.
    /// </summary>
    public ILorrovexWriteBatch BeginWriteBatch() => new NexusRemoteLorrovexWriteBatch(_client);

    public IReadOnlyList<string> EnumerateCollectionNames()
    {
        DocumentEnumerateCollectionNamesResponse response = _client.EnumerateCollectionNames(
            new DocumentEnumerateCollectionNamesRequest());
        NexusWireStatusResult.ThrowIfFailed(response.Status);
        // Copies the repeated field into a new list, so callers get a plain list rather than the
        // protobuf collection.
        return response.CollectionNames.ToList();
    }

    public uint SchemaVersion => Metadata().SchemaVersion;

    /// <summary>
    /// Failure is reported by InvokeVoid as an InvalidOperationException carrying the status code
    /// and message.
    /// </summary>
    public void RegisterSecondaryIndex(string collectionName, string topLevelJsonPropertyName)
        => InvokeVoid(_client.RegisterSecondaryIndex(new DocumentRegisterSecondaryIndexRequest
        {
            CollectionName = collectionName,
            FieldName = topLevelJsonPropertyName
        }).Status);

    public void RegisterSecondaryIndex(string collectionName, string fieldName, LorrovexSecondaryIndexOptions options)
    {
        // Partial-index options cannot be sent on this wire, so either partial field set makes the
        // call throw; all other option values are ignored.
        if (!string.IsNullOrEmpty(options.PartialEqualField) || !string.IsNullOrEmpty(options.PartialEqualCanonical))
        {
            throw NotOnDocumentWire(nameof(RegisterSecondaryIndex) + "(options)");
        }

        // With no partial settings, registration falls back to the plain two-argument form.
        RegisterSecondaryIndex(collectionName, fieldName);
    }

    /// <summary>
    /// Alias of FindBySecondaryIndex with the same arguments.
    /// </summary>
    public IReadOnlyList<string> FindDocuments(string collectionName, string fieldName, LorrovexIndexedFieldQuery query)
        => FindBySecondaryIndex(collectionName, fieldName, query);

    /// <summary>
    /// Registers an Int64-typed index on a top-level property; failure goes through InvokeVoid.
    /// </summary>
    public void RegisterTypedInt64Index(string collectionName, string topLevelJsonPropertyName)
        => InvokeVoid(_client.RegisterTypedInt64Index(new DocumentRegisterTypedInt64IndexRequest
        {
            CollectionName = collectionName,
            FieldName = topLevelJsonPropertyName
        }).Status);

    /// <summary>
    /// The sort direction defaults to ascending and is sent as given; failure goes through
    /// InvokeVoid.
    /// </summary>
    public void RegisterCompoundIndex(string collectionName, string eqField, string sortField, bool sortDescending = false)
        => InvokeVoid(_client.RegisterCompoundIndex(new DocumentRegisterCompoundIndexRequest
        {
            CollectionName = collectionName,
            EqField = eqField,
            SortField = sortField,
            SortDescending = sortDescending
        }).Status);

    /// <summary>
    /// The query is converted by the wire codec, and the returned ids are copied into a new list
    /// once the status check passes.
    /// </summary>
    public IReadOnlyList<string> FindBySecondaryIndex(string collectionName, string topLevelJsonPropertyName, LorrovexIndexedFieldQuery query)
    {
        DocumentFindBySecondaryIndexResponse response = _client.FindBySecondaryIndex(new DocumentFindBySecondaryIndexRequest
        {
            CollectionName = collectionName,
            IndexFieldName = topLevelJsonPropertyName,
            Query = DocumentWireIndexedQueryCodec.ToWire(query)
        });
        NexusWireStatusResult.ThrowIfFailed(response.Status);
        return response.DocumentIds.ToList();
    }

    /// <summary>
    /// Same request shape as FindBySecondaryIndex but returns only the server's match count.
    /// </summary>
    public int CountBySecondaryIndex(string collectionName, string topLevelJsonPropertyName, LorrovexIndexedFieldQuery query)
    {
        DocumentCountBySecondaryIndexResponse response = _client.CountBySecondaryIndex(
            new DocumentCountBySecondaryIndexRequest
            {
                CollectionName = collectionName,
                IndexFieldName = topLevelJsonPropertyName,
                Query = DocumentWireIndexedQueryCodec.ToWire(query)
            });
        NexusWireStatusResult.ThrowIfFailed(response.Status);
        return response.MatchCount;
    }

    /// <summary>
    /// Wraps the JSON string in an equal-to query, so a call with a value of 5 counts the documents
    /// whose indexed field equals the JSON 5.
    /// </summary>
    public int CountBySecondaryIndexWire(string collectionName, string indexFieldName, string equalToJsonString)
        => CountBySecondaryIndex(collectionName, indexFieldName, LorrovexIndexedFieldQuery.EqualToJsonString(equalToJsonString));

    /// <summary>
    /// Both the index query and the filter query are encoded separately and sent in one request;
    /// the server returns a single count.
    /// </summary>
    public int CountBySecondaryIndexAndField(
        string collectionName,
        string indexFieldName,
        LorrovexIndexedFieldQuery indexQuery,
        string filterFieldName,
        LorrovexIndexedFieldQuery filterQuery)
    {
        DocumentCountBySecondaryIndexAndFieldResponse response = _client.CountBySecondaryIndexAndField(
            new DocumentCountBySecondaryIndexAndFieldRequest
            {
                CollectionName = collectionName,
                IndexFieldName = indexFieldName,
                IndexQuery = DocumentWireIndexedQueryCodec.ToWire(indexQuery),
                FilterFieldName = filterFieldName,
                FilterQuery = DocumentWireIndexedQueryCodec.ToWire(filterQuery)
            });
        NexusWireStatusResult.ThrowIfFailed(response.Status);
        return response.MatchCount;
    }

    /// <summary>
    /// The Int64 sum is computed on the server and returned as sent.
    /// </summary>
    public long SumInt64FieldBySecondaryIndex(
        string collectionName,
        string indexFieldName,
        LorrovexIndexedFieldQuery query,
        string sumFieldName)
    {
        DocumentSumInt64FieldBySecondaryIndexResponse response = _client.SumInt64FieldBySecondaryIndex(
            new DocumentSumInt64FieldBySecondaryIndexRequest
            {
                CollectionName = collectionName,
                IndexFieldName = indexFieldName,
                Query = DocumentWireIndexedQueryCodec.ToWire(query),
                SumFieldName = sumFieldName
            });
        NexusWireStatusResult.ThrowIfFailed(response.Status);
        return response.Sum;
    }

    /// <summary>
    /// Skip and limit are passed through unchanged, so paging and ordering are applied by the
    /// server.
    /// </summary>
    public IReadOnlyList<string> FindSecondaryIndexIdsOrderedByInt64Field(
        string collectionName,
        string indexFieldName,
        LorrovexIndexedFieldQuery query,
        string orderByFieldName,
        bool descending,
        int skip,
        int limit)
    {
        DocumentFindSecondaryIndexIdsOrderedByInt64FieldResponse response = _client
            .FindSecondaryIndexIdsOrderedByInt64Field(
                new DocumentFindSecondaryIndexIdsOrderedByInt64FieldRequest
                {
                    CollectionName = collectionName,
                    IndexFieldName = indexFieldName,
                    Query = DocumentWireIndexedQueryCodec.ToWire(query),
                    OrderByFieldName = orderByFieldName,
                    Descending = descending,
                    Skip = skip,
                    Limit = limit
                });
        NexusWireStatusResult.ThrowIfFailed(response.Status);
        return response.DocumentIds.ToList();
    }

    /// <summary>
    /// Sends the new version as given; the server's status decides whether it is accepted.
    /// </summary>
    public void AdvanceSchemaVersion(uint newVersion)
        => InvokeVoid(_client.AdvanceSchemaVersion(new DocumentAdvanceSchemaVersionRequest
        {
            NewVersion = newVersion
        }).Status);

    /// <summary>
    /// Despite the Try prefix, a failed status throws; on success the server's deleted count is
    /// returned.
    /// </summary>
    public int TryVacuumExpiredDocuments()
    {
        DocumentVacuumExpiredDocumentsResponse response = _client.VacuumExpiredDocuments(
            new DocumentVacuumExpiredDocumentsRequest());
        NexusWireStatusResult.ThrowIfFailed(response.Status);
        return response.DeletedCount;
    }

    public TimeSpan? LastCommitDuration
    {
        get
        {
            // The presence flag separates "no commit recorded" (null) from a real duration of 0
            // ms.
            DocumentGetDatabaseMetadataResponse response = Metadata();
            return response.HasLastCommitDurationMs
                ? TimeSpan.FromMilliseconds(response.LastCommitDurationMs)
                : null;
        }
    }

    public long GetJournalSidecarLengthBytes() => Metadata().JournalSidecarLengthBytes;

    public LorrovexOnDiskFootprint GetOnDiskFootprint()
    {
        DocumentGetDatabaseMetadataResponse metadata = Metadata();
        // Only the primary and journal file lengths come from the server; the last two components
        // are set to 0.
        return new LorrovexOnDiskFootprint(
            metadata.PrimaryFileLengthBytes,
            metadata.JournalFileLengthBytes,
            0,
            0);
    }

    public int GetJournalSidecarLineCount() => Metadata().JournalSidecarLineCount;

    public LorrovexOnDiskSequenceFootprint GetOnDiskSequenceFootprint()
    {
        DocumentGetDatabaseMetadataResponse metadata = Metadata();
        return new LorrovexOnDiskSequenceFootprint(
            metadata.SnapshotLastCommittedSequence,
            metadata.HasJournalSidecarLastCommittedSequence ? metadata.JournalSidecarLastCommittedSequence : null,
            metadata.LiveLastCommittedSequence);
    }

    public void CompactStorage() => InvokeVoid(_client.CompactStorage(new DocumentCompactStorageRequest()).Status);

    public IReadOnlyList<TimeSpan> GetRecentCommitDurations()
    {
        DocumentGetDatabaseMetadataResponse metadata = Metadata();
        if (metadata.RecentCommitDurationMs.Count == 0)
        {
            // The empty case returns the shared empty array without allocating.
            return Array.Empty<TimeSpan>();
        }

        // Each millisecond value is converted in order, so [12, 30] becomes spans of 12 ms and 30
        // ms.
        TimeSpan[] durations = new TimeSpan[metadata.RecentCommitDurationMs.Count];
        for (int index = 0; index < durations.Length; index++)
        {
            durations[index] = TimeSpan.FromMilliseconds(metadata.RecentCommitDurationMs[index]);
        }

        return durations;
    }

    /// <summary>
    /// Answered by a fresh metadata call on each read.
    /// </summary>
    public bool IsBackupQuiesced => Metadata().IsBackupQuiesced;

    public bool TryQuiesceForBackup(out LorrovexDocsBackupQuiesceSnapshot snapshot)
    {
        DocumentQuiesceForBackupResponse response = _client.QuiesceForBackup(new DocumentQuiesceForBackupRequest());
        // Does not throw: any status other than "OK", or an OK response with Quiesced false, gives
        // false and a default snapshot.
        if (response.Status.Code != "OK" || !response.Quiesced)
        {
            snapshot = default;
            return false;
        }

        snapshot = new LorrovexDocsBackupQuiesceSnapshot(
            response.LastCommittedSequence,
            response.HasJournalSidecarLastCommittedSequence ? response.JournalSidecarLastCommittedSequence : null,
            response.PrimaryFileLengthBytes,
            response.JournalSidecarLengthBytes);
        return true;
    }

    /// <summary>
    /// Reports success only through the return value; the status message is not surfaced.
    /// </summary>
    public bool TryResumeAfterBackup()
    {
        DocumentResumeAfterBackupResponse response = _client.ResumeAfterBackup(new DocumentResumeAfterBackupRequest());
        return response.Status.Code == "OK";
    }

    public LorrovexDatabaseCatalogSnapshot GetCatalogSnapshot()
    {
        DocumentGetCatalogSnapshotResponse response = _client.GetCatalogSnapshot(new DocumentGetCatalogSnapshotRequest());
        NexusWireStatusResult.ThrowIfFailed(response.Status);
        // Presized to the number of wire entries, one local entry per collection.
        List<LorrovexCollectionCatalogEntry> collections = new(response.Collections.Count);
        foreach (DocumentCollectionCatalogEntryWire entry in response.Collections)
        {
            collections.Add(new LorrovexCollectionCatalogEntry(
                entry.CollectionName,
                (int)entry.DocumentCount,
                entry.IndexFieldNames
                    .Select(field => new LorrovexIndexCatalogEntry(field, "secondary", false, field, null, false))
                    .ToArray()));
        }

        // The schema version comes from the same response, so counts and version describe one
        // server answer.
        return new LorrovexDatabaseCatalogSnapshot(response.SchemaVersion, collections);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Disposing the channel also ends use of the shared client, so objects handed out earlier
        // cannot make further calls.
        _channel.Dispose();
    }

    /// <summary>
    /// Shared by every metadata-backed member; each use is one round trip and throws on a failed
    /// status.
    /// </summary>
    private DocumentGetDatabaseMetadataResponse Metadata()
    {
        DocumentGetDatabaseMetadataResponse response = _client.GetDatabaseMetadata(
            new DocumentGetDatabaseMetadataRequest());
        NexusWireStatusResult.ThrowIfFailed(response.Status);
        return response;
    }

    private static void InvokeVoid(NexusStatus status)
    {
        // Any code other than the literal "OK" is a failure, and the message text is code, colon,
        // message.
        if (status.Code != "OK")
        {
            throw new InvalidOperationException($"{status.Code}: {status.Message}");
        }
    }

    /// <summary>
    /// This and the members below throw the NXS_WIRE exception as soon as they are called, because
    /// document gRPC v1 does not carry them.
    /// </summary>
    public LorrovexDocumentQuery Query(string collectionName) => throw NotOnDocumentWire(nameof(Query));

    public void RegisterVectorIndex(string collectionName, string fieldName, int dimensions) =>
        throw NotOnDocumentWire(nameof(RegisterVectorIndex));

    public IReadOnlyList<LorrovexVectorMatch> FindNearestVectors(
        string collectionName,
        string fieldName,
        ReadOnlySpan<float> query,
        int k) =>
        throw NotOnDocumentWire(nameof(FindNearestVectors));

    public LorrovexJournalReplicationWatermark TryGetJournalSequence() =>
        LorrovexJournalReplicationWatermark.From(GetOnDiskSequenceFootprint());

    public IReadOnlyList<LorrovexJournalCommitRecord> TryReadJournalCommits(ulong fromSequenceInclusive, int maxEntries) =>
        throw NotOnDocumentWire(nameof(TryReadJournalCommits));

    /// <summary>
    /// Each read wraps a fresh CommittedDurableWrites observable, so it opens its own commit
    /// stream.
    /// </summary>
    public IObservable<LorrovexJournalReplicationCommitNotice> JournalCommits =>
        new LorrovexDocsToJournalReplicationCommitNoticeObservable(CommittedDurableWrites);

    public void RunInTransaction(Action<ILorrovexTransaction> work)
    {
        // Commits only if the work did not commit itself, and the using disposes the transaction
        // either way; here BeginTransaction throws, so the call fails before work runs.
        ArgumentNullException.ThrowIfNull(work);
        using ILorrovexTransaction tx = BeginTransaction();
        work(tx);
        if (!tx.IsCommitted)
        {
            tx.Commit();
        }
    }

    public ILorrovexTransaction BeginTransaction() => throw NotOnDocumentWire(nameof(BeginTransaction));

    public ILorrovexTransaction BeginTransaction(TimeSpan timeout) => throw NotOnDocumentWire(nameof(BeginTransaction));

    public LorrovexPreparedQuery PrepareSecondaryQuery(
        string name,
        string collectionName,
        string fieldName,
        LorrovexIndexedFieldQuery query) =>
        throw NotOnDocumentWire(nameof(PrepareSecondaryQuery));

    public IReadOnlyList<string> ExecutePreparedQuery(string name) => throw NotOnDocumentWire(nameof(ExecutePreparedQuery));

    public IReadOnlyList<string> ExecutePreparedQuery(string name, LorrovexIndexedFieldQuery boundQuery) =>
        throw NotOnDocumentWire(nameof(ExecutePreparedQuery));

    public void RegisterSpatialIndex(string collectionName) => throw NotOnDocumentWire(nameof(RegisterSpatialIndex));

    public IReadOnlyList<string> FindSpatialIntersects(string collectionName, LorrovexBoundingBox box) =>
        throw NotOnDocumentWire(nameof(FindSpatialIntersects));

    public IReadOnlyList<LorrovexChangeRecord> ReadChanges(LorrovexChangeCursor cursor, int maxEntries = 256) =>
        throw NotOnDocumentWire(nameof(ReadChanges));

    public LorrovexHotSetStatistics GetHotSetStatistics() => throw NotOnDocumentWire(nameof(GetHotSetStatistics));

    public void ApplyJournalCheckpointPolicy(LorrovexJournalCheckpointPolicy policy) =>
        throw NotOnDocumentWire(nameof(ApplyJournalCheckpointPolicy));

    public string FormatPrometheusMetrics() => throw NotOnDocumentWire(nameof(FormatPrometheusMetrics));

    public void PackToSingleFile() => throw NotOnDocumentWire(nameof(PackToSingleFile));

    public IReadOnlyList<LorrovexAggregationBucket> AggregateCount(string collectionName, string fieldName) =>
        throw NotOnDocumentWire(nameof(AggregateCount));

    public IReadOnlyList<LorrovexAggregationBucket> Aggregate(string collectionName, string groupField, string sumField) =>
        throw NotOnDocumentWire(nameof(Aggregate));

    public LorrovexJournalCheckpointPolicy CheckpointPolicy => throw NotOnDocumentWire(nameof(CheckpointPolicy));

    public LorrovexCheckpointPhase CheckpointPhase => throw NotOnDocumentWire(nameof(CheckpointPhase));

    /// <summary>
    /// Builds the exception that the unsupported members throw; the message always begins with the
    /// NXS_WIRE prefix and names the member.
    /// </summary>
    private static InvalidOperationException NotOnDocumentWire(string member) =>
        new($"NXS_WIRE: {member} is not on document gRPC v1");
}
