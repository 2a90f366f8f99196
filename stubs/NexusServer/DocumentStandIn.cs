// Part of the stand-in for the Nexus server: the document engine and its journal tail.
namespace Lorrovex.Nexus.StandIn;

using System.Text;
using System.Text.Json;
using Google.Protobuf;
using Grpc.Core;
using Lorrovex.Nexus.Wire.V1;
using static DocumentStore;
using Op = Lorrovex.Nexus.Wire.V1.DocumentWriteOperationWire.OpOneofCase;
using static WireStatus;

public sealed class DocumentEngineStandIn(PerDatabase<DocumentStore> databases)
    : NexusDocumentEngineService.NexusDocumentEngineServiceBase
{
    public override Task<DocumentPingResponse> Ping(DocumentPingRequest r, ServerCallContext c) =>
        Answer(() => new DocumentPingResponse { EngineVersion = "stand-in" });

    public override Task<DocumentStatusResponse> UpsertDocument(DocumentUpsertRequest r, ServerCallContext c) =>
        Write(c, Put("upsert", r.CollectionName, r.DocumentId, Encoding.UTF8.GetBytes(r.JsonBody)));

    public override Task<DocumentStatusResponse> CollectionInsert(DocumentCollectionInsertRequest r, ServerCallContext c) =>
        Write(c, Put("insert", r.CollectionName, r.DocumentId, Body(r.JsonUtf8, r.JsonBody)));

    public override Task<DocumentStatusResponse> CollectionReplace(DocumentCollectionReplaceRequest r, ServerCallContext c) =>
        Write(c, Put("replace", r.CollectionName, r.DocumentId, Body(r.JsonUtf8, r.JsonBody)));

    public override Task<DocumentStatusResponse> DeleteDocument(DocumentDeleteRequest r, ServerCallContext c) =>
        Write(c, Delete(r.CollectionName, r.DocumentId));

    public override Task<DocumentStatusResponse> CollectionDelete(DocumentCollectionDeleteRequest r, ServerCallContext c) =>
        Write(c, Delete(r.CollectionName, r.DocumentId));

    public override Task<DocumentStatusResponse> CollectionIncrementField(DocumentCollectionIncrementFieldRequest r, ServerCallContext c) =>
        Write(c, Increment(r.CollectionName, r.DocumentId, r.FieldName, r.Delta));

    public override Task<DocumentStatusResponse> CollectionSetScalarField(DocumentCollectionSetScalarFieldRequest r, ServerCallContext c) =>
        Write(c, Set(r.CollectionName, r.DocumentId, r.FieldName, r.Value));

    public override Task<DocumentStatusResponse> CollectionInsertMany(DocumentCollectionInsertManyRequest r, ServerCallContext c) =>
        Write(c, [.. r.Documents.Select(d => Put("insert", r.CollectionName, d.DocumentId, Body(d.JsonUtf8, d.JsonBody)))]);

    public override Task<DocumentCollectionInsertNewResponse> CollectionInsertNew(DocumentCollectionInsertNewRequest r, ServerCallContext c) =>
        Answer(() =>
        {
            var id = Guid.NewGuid().ToString("N");
            Db(c).Commit([Put("insert", r.CollectionName, id, Encoding.UTF8.GetBytes(r.JsonBody))]);
            return new DocumentCollectionInsertNewResponse { DocumentId = id };
        });

    public override Task<DocumentStatusResponse> ApplyWriteOperations(DocumentApplyWriteOperationsRequest r, ServerCallContext c) =>
        Write(c, [.. r.Operations.Select(o => o.OpCase switch
        {
            Op.UpsertUtf8 => Put("upsert", o.CollectionName, o.DocumentId, o.UpsertUtf8.ToByteArray()),
            Op.Delete => Delete(o.CollectionName, o.DocumentId),
            Op.Increment => Increment(o.CollectionName, o.DocumentId, o.Increment.FieldName, o.Increment.Delta),
            _ => throw new WireFault("INVALID_ARGUMENT", "an operation names no change"),
        })]);

    public override Task<DocumentStatusResponse> EnsureCollection(DocumentEnsureCollectionRequest r, ServerCallContext c) =>
        Done(() => Db(c).EnsureCollection(r.CollectionName, r.IndexFieldNames,
            r.SampleDocumentId.Length > 0 ? Put("insert", r.CollectionName, r.SampleDocumentId, Encoding.UTF8.GetBytes(r.SampleJsonBody)) : null));

    public override Task<DocumentStatusResponse> RegisterSecondaryIndex(DocumentRegisterSecondaryIndexRequest r, ServerCallContext c) =>
        Done(() => Db(c).EnsureCollection(r.CollectionName, [r.FieldName]));

    /// <summary>The stand-in keeps no typed index: the field becomes queryable as with a secondary index.</summary>
    public override Task<DocumentStatusResponse> RegisterTypedInt64Index(DocumentRegisterTypedInt64IndexRequest r, ServerCallContext c) =>
        Done(() => Db(c).EnsureCollection(r.CollectionName, [r.FieldName]));

    public override Task<DocumentStatusResponse> RegisterCompoundIndex(DocumentRegisterCompoundIndexRequest r, ServerCallContext c) =>
        Done(() => Db(c).EnsureCollection(r.CollectionName,
            [$"{r.EqField},{(r.SortDescending ? "-" : "")}{r.SortField}"]));

    public override Task<DocumentStatusResponse> AdvanceSchemaVersion(DocumentAdvanceSchemaVersionRequest r, ServerCallContext c) =>
        Done(() => Db(c).AdvanceSchemaVersion(r.NewVersion));

    public override Task<DocumentGetResponse> GetDocument(DocumentGetRequest r, ServerCallContext c) =>
        GetDocumentInEpoch(new() { CollectionName = r.CollectionName, DocumentId = r.DocumentId }, c);

    public override Task<DocumentGetResponse> GetDocumentInEpoch(DocumentGetInEpochRequest r, ServerCallContext c) =>
        Answer(() => Db(c).Read(r.EpochId, r.CollectionName, d => d.GetValueOrDefault(r.DocumentId)) is { } document
            ? new DocumentGetResponse { Found = true, JsonUtf8 = ByteString.CopyFrom(document) }
            : new DocumentGetResponse());

    public override Task<DocumentCollectionExistsResponse> CollectionExists(DocumentCollectionExistsRequest r, ServerCallContext c) =>
        Answer(() => new DocumentCollectionExistsResponse { Exists = Db(c).Read(0, r.CollectionName, d => d.ContainsKey(r.DocumentId)) });

    public override Task<DocumentCollectionGetManyResponse> CollectionGetMany(DocumentCollectionGetManyRequest r, ServerCallContext c) =>
        Answer(() => new DocumentCollectionGetManyResponse
        {
            Documents =
            {
                Db(c).Read(0, r.CollectionName, d => r.DocumentIds.Where(d.ContainsKey)
                    .Select(id => new DocumentCollectionDocumentWire { DocumentId = id, JsonUtf8 = ByteString.CopyFrom(d[id]) }).ToList()),
            },
        });

    public override Task<DocumentEnumerateDocumentIdsResponse> EnumerateDocumentIds(DocumentEnumerateDocumentIdsRequest r, ServerCallContext c) =>
        Answer(() =>
        {
            var ids = Db(c).Read(r.EpochId, r.CollectionName, d => d.Keys
                .Where(id => InRange(id, r.MinInclusive, r.MaxExclusive.Length > 0 ? r.MaxExclusive : null) && id.StartsWith(r.Prefix, StringComparison.Ordinal))
                .ToList());
            return new DocumentEnumerateDocumentIdsResponse { DocumentIds = { Page(ids, r.Descending, r.Skip, r.Limit) } };
        });

    public override Task<DocumentCountDocumentIdsInKeyRangeResponse> CountDocumentIdsInKeyRange(DocumentCountDocumentIdsInKeyRangeRequest r, ServerCallContext c) =>
        Answer(() => new DocumentCountDocumentIdsInKeyRangeResponse
        {
            Count = Db(c).Read(0, r.CollectionName, d => d.Keys.Count(id =>
                InRange(id, r.HasMinInclusive ? r.MinInclusive : null, r.HasMaxExclusive ? r.MaxExclusive : null))),
        });

    public override Task<DocumentCollectionProjectInt64FieldsResponse> CollectionProjectInt64Fields(DocumentCollectionProjectInt64FieldsRequest r, ServerCallContext c) =>
        Answer(() => Project(c, r.CollectionName, r.DocumentId, r.FieldNames) is { } fields
            ? new DocumentCollectionProjectInt64FieldsResponse
            {
                Found = true,
                Fields = { fields.Where(f => f.HasInt64Value).Select(f => new DocumentProjectedInt64FieldWire { FieldName = f.FieldName, Value = f.Int64Value }) },
            }
            : new DocumentCollectionProjectInt64FieldsResponse());

    public override Task<DocumentCollectionProjectFieldsResponse> CollectionProjectFields(DocumentCollectionProjectFieldsRequest r, ServerCallContext c) =>
        Answer(() => Project(c, r.CollectionName, r.DocumentId, r.FieldNames) is { } fields
            ? new DocumentCollectionProjectFieldsResponse { Found = true, Fields = { fields } }
            : new DocumentCollectionProjectFieldsResponse());

    /// <summary>Without a query, the view port's equality on a JSON string.</summary>
    public override Task<DocumentCountBySecondaryIndexResponse> CountBySecondaryIndex(DocumentCountBySecondaryIndexRequest r, ServerCallContext c) =>
        Answer(() => new DocumentCountBySecondaryIndexResponse
        {
            MatchCount = Db(c).Matching(r.CollectionName, r.IndexFieldName, r.Query ?? new() { EqualToJsonString = r.EqualToJsonString }).Count,
        });

    public override Task<DocumentFindBySecondaryIndexResponse> FindBySecondaryIndex(DocumentFindBySecondaryIndexRequest r, ServerCallContext c) =>
        Answer(() => new DocumentFindBySecondaryIndexResponse
        {
            DocumentIds = { Db(c).Matching(r.CollectionName, r.IndexFieldName, r.Query ?? new() { EqualToJsonString = r.EqualToJsonString }).Select(d => d.Id) },
        });

    public override Task<DocumentCountBySecondaryIndexAndFieldResponse> CountBySecondaryIndexAndField(DocumentCountBySecondaryIndexAndFieldRequest r, ServerCallContext c) =>
        Answer(() => new DocumentCountBySecondaryIndexAndFieldResponse
        {
            MatchCount = Db(c).Matching(r.CollectionName, r.IndexFieldName, r.IndexQuery)
                .Count(d => Matches(d.Document, r.FilterFieldName, RequireCondition(r.FilterQuery))),
        });

    public override Task<DocumentSumInt64FieldBySecondaryIndexResponse> SumInt64FieldBySecondaryIndex(DocumentSumInt64FieldBySecondaryIndexRequest r, ServerCallContext c) =>
        Answer(() => new DocumentSumInt64FieldBySecondaryIndexResponse
        {
            Sum = Db(c).Matching(r.CollectionName, r.IndexFieldName, r.Query)
                .Sum(d => Int64(d.Document, r.SumFieldName) ?? 0),
        });

    public override Task<DocumentFindSecondaryIndexIdsOrderedByInt64FieldResponse> FindSecondaryIndexIdsOrderedByInt64Field(DocumentFindSecondaryIndexIdsOrderedByInt64FieldRequest r, ServerCallContext c) =>
        Answer(() => new DocumentFindSecondaryIndexIdsOrderedByInt64FieldResponse
        {
            DocumentIds =
            {
                Page(Db(c).Matching(r.CollectionName, r.IndexFieldName, r.Query)
                    .Select(d => (d.Id, Key: Int64(d.Document, r.OrderByFieldName)))
                    .Where(d => d.Key is not null)
                    .OrderBy(d => d.Key).ThenBy(d => d.Id, StringComparer.Ordinal)
                    .Select(d => d.Id), r.Descending, r.Skip, r.Limit),
            },
        });

    public override Task<DocumentGetCollectionDocumentsResponse> GetCollectionDocuments(DocumentGetCollectionDocumentsRequest r, ServerCallContext c) =>
        QueryCollectionDocuments(new() { CollectionName = r.CollectionName, Skip = r.Skip, Limit = r.Limit, Filter = r.Filter }, c);

    /// <summary>
    /// A page of a collection's documents: a filter keeps those whose JSON text holds it, an index
    /// value those whose indexed field holds it as a string.
    /// </summary>
    public override Task<DocumentGetCollectionDocumentsResponse> QueryCollectionDocuments(DocumentQueryCollectionDocumentsRequest r, ServerCallContext c) =>
        Answer(() =>
        {
            var indexed = r.IndexFieldName.Length == 0 ? null
                : Db(c).Matching(r.CollectionName, r.IndexFieldName, new() { EqualToJsonString = r.IndexValue }).Select(d => d.Id).ToHashSet();
            var documents = Db(c).Read(0, r.CollectionName, d => d
                .Where(p => indexed?.Contains(p.Key) ?? true)
                .Select(p => (Id: p.Key, Json: Encoding.UTF8.GetString(p.Value)))
                .Where(p => p.Json.Contains(r.Filter, StringComparison.Ordinal))
                .ToList());
            return new DocumentGetCollectionDocumentsResponse
            {
                DatabaseName = c.Database(),
                CollectionName = r.CollectionName,
                TotalDocumentCount = documents.Count,
                Skip = r.Skip,
                Limit = r.Limit,
                Documents =
                {
                    Page(documents, false, r.Skip, r.Limit)
                        .Select(d => new DocumentCollectionDocumentPreviewWire { DocumentId = d.Id, Preview = d.Json.Length > 200 ? d.Json[..200] : d.Json }),
                },
            };
        });

    public override Task<DocumentGetCatalogSnapshotResponse> GetCatalogSnapshot(DocumentGetCatalogSnapshotRequest r, ServerCallContext c) =>
        Answer(() => Db(c).Catalog());

    public override Task<DocumentEnumerateCollectionNamesResponse> EnumerateCollectionNames(DocumentEnumerateCollectionNamesRequest r, ServerCallContext c) =>
        Answer(() => new DocumentEnumerateCollectionNamesResponse { CollectionNames = { Db(c).Catalog().Collections.Select(entry => entry.CollectionName) } });

    public override Task<DocumentGetDatabaseMetadataResponse> GetDatabaseMetadata(DocumentGetDatabaseMetadataRequest r, ServerCallContext c) =>
        Answer(() => Db(c).Metadata());

    public override Task<DocumentBeginReadEpochResponse> BeginReadEpoch(DocumentBeginReadEpochRequest r, ServerCallContext c) =>
        Answer(() => Db(c).BeginReadEpoch());

    public override Task<DocumentStatusResponse> ReleaseReadEpoch(DocumentReleaseReadEpochRequest r, ServerCallContext c) =>
        Done(() => Db(c).ReleaseReadEpoch(r.EpochId));

    /// <summary>Documents carry no expiry in the stand-in: none is deleted.</summary>
    public override Task<DocumentVacuumExpiredDocumentsResponse> VacuumExpiredDocuments(DocumentVacuumExpiredDocumentsRequest r, ServerCallContext c) =>
        Answer(() => new DocumentVacuumExpiredDocumentsResponse { DeletedCount = 0 });

    public override Task<DocumentStatusResponse> CompactStorage(DocumentCompactStorageRequest r, ServerCallContext c) =>
        Done(() => Db(c).Compact());

    public override Task<DocumentQuiesceForBackupResponse> QuiesceForBackup(DocumentQuiesceForBackupRequest r, ServerCallContext c) =>
        Answer(() => Db(c).QuiesceForBackup());

    public override Task<DocumentResumeAfterBackupResponse> ResumeAfterBackup(DocumentResumeAfterBackupRequest r, ServerCallContext c) =>
        Answer(() => Db(c).ResumeAfterBackup());

    public override Task SubscribeCommittedDurableWrites(DocumentSubscribeObservablesRequest r, IServerStreamWriter<DocumentCommitNoticeWire> stream, ServerCallContext c) =>
        Tail(Db(c), s => s.Commits, 0, stream, c);

    public override Task SubscribeStorageCompactionCompleted(DocumentSubscribeObservablesRequest r, IServerStreamWriter<DocumentStorageCompactionNoticeWire> stream, ServerCallContext c) =>
        Tail(Db(c), s => s.Compactions, 0, stream, c);

    public override Task SubscribePersistenceNotices(DocumentSubscribeObservablesRequest r, IServerStreamWriter<DocumentPersistenceNoticeWire> stream, ServerCallContext c) =>
        Tail(Db(c), s => s.PersistenceNotices, 0, stream, c);

    /// <summary>A collection's changes in the named database (else the call's): the last tail_limit, then each new one.</summary>
    public override Task SubscribeChangeFeed(DocumentSubscribeChangeFeedRequest r, IServerStreamWriter<DocumentChangeFeedEventWire> stream, ServerCallContext c) =>
        Tail(r.DatabaseName.Length > 0 ? databases.For(r.DatabaseName) : Db(c), s => s.Changes(r.CollectionName), r.TailLimit,
            stream, c, pollMs: r.PollIntervalMs > 0 ? r.PollIntervalMs : 250);

    /// <summary>Writes a log's last <paramref name="back"/> entries, then polls for new ones until the call ends.</summary>
    static async Task Tail<T>(DocumentStore store, Func<DocumentStore, List<T>> log, int back, IServerStreamWriter<T> stream, ServerCallContext c, int pollMs = 20)
    {
        int? next = null;
        try
        {
            while (true)
            {
                foreach (var entry in store.Since(log, ref next, back))
                {
                    await stream.WriteAsync(entry);
                }

                await Task.Delay(pollMs, c.CancellationToken);
            }
        }
        catch (Exception) when (c.CancellationToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>The fields holding an Int64, a Boolean or a string; null without the document.</summary>
    List<DocumentProjectedFieldWire>? Project(ServerCallContext c, string collection, string id, IEnumerable<string> fields) =>
        Db(c).Read(0, collection, d => d.GetValueOrDefault(id)) is { } bytes && JsonSerializer.Deserialize<JsonElement>(bytes) is var document
            ? [.. fields.Select(field => Projected(field, document)).OfType<DocumentProjectedFieldWire>()]
            : null;

    static DocumentProjectedFieldWire? Projected(string field, JsonElement document) =>
        (document.TryGetProperty(field, out var value) ? value.ValueKind : default) switch
        {
            JsonValueKind.Number when Int64(document, field) is { } number => new() { FieldName = field, Int64Value = number },
            JsonValueKind.True or JsonValueKind.False => new() { FieldName = field, BoolValue = value.GetBoolean() },
            JsonValueKind.String => new() { FieldName = field, StringValue = value.GetString() },
            _ => null,
        };

    static bool InRange(string id, string? minInclusive, string? maxExclusive) =>
        string.CompareOrdinal(id, minInclusive) >= 0 && (maxExclusive is null || string.CompareOrdinal(id, maxExclusive) < 0);

    static IEnumerable<T> Page<T>(IEnumerable<T> items, bool descending, int skip, int limit)
    {
        var page = (descending ? items.Reverse() : items).Skip(skip);
        return limit > 0 ? page.Take(limit) : page;
    }

    static byte[] Body(ByteString utf8, string text) => utf8.Length > 0 ? utf8.ToByteArray() : Encoding.UTF8.GetBytes(text);

    DocumentStore Db(ServerCallContext c) => databases.For(c);

    Task<DocumentStatusResponse> Write(ServerCallContext c, params DocumentWrite[] writes) =>
        Done(() => Db(c).Commit(writes));

    static Task<DocumentStatusResponse> Done(Action action) =>
        Answer(() =>
        {
            action();
            return new DocumentStatusResponse();
        });
}

/// <summary>The journal tail: one batch of the database's commits from a sequence on.</summary>
public sealed class DocumentReplicationStandIn(PerDatabase<DocumentStore> databases)
    : NexusDocumentReplicationService.NexusDocumentReplicationServiceBase
{
    public override Task StreamCommits(DocumentReplicationStreamRequest r, IServerStreamWriter<DocumentReplicationCommitBatch> stream, ServerCallContext c)
    {
        var commits = databases.For(c).JournalFrom(r.FromFrameSequenceInclusive, r.MaxCommits);
        return stream.WriteAsync(new DocumentReplicationCommitBatch
        {
            Status = Ok(),
            CommitCount = commits.Count,
            Commits = { commits.Select(commit => new DocumentJournalCommitWire { Sequence = commit.Sequence, RawLineUtf8 = ByteString.CopyFrom(commit.Line) }) },
        });
    }
}
