// Part of the stand-in for the Nexus server: the in-memory state of one document database.
namespace Lorrovex.Nexus.StandIn;

using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Lorrovex.Nexus.Wire.V1;
using Kind = Lorrovex.Nexus.Wire.V1.DocumentIndexedFieldQueryWire.KindOneofCase;

/// <summary>A write: <see cref="Apply"/> maps a document's bytes (null: absent) to its new bytes.</summary>
public sealed record DocumentWrite(string Operation, string Collection, string DocumentId, Func<byte[]?, byte[]?> Apply);

/// <summary>A document database, with the logs its streams serve. Each write call is one commit.</summary>
public sealed class DocumentStore
{
    readonly object _gate = new();
    readonly Dictionary<string, SortedDictionary<string, byte[]>> _documents = new(StringComparer.Ordinal);
    readonly Dictionary<string, SortedSet<string>> _indexes = new(StringComparer.Ordinal);
    readonly Dictionary<ulong, Dictionary<string, SortedDictionary<string, byte[]>>> _epochs = [];
    readonly List<(ulong Sequence, byte[] Line)> _journal = [];
    readonly List<double> _commitDurations = [];
    readonly Dictionary<string, List<DocumentChangeFeedEventWire>> _changes = new(StringComparer.Ordinal);
    ulong _sequence, _generation, _snapshotSequence, _lastEpoch;
    uint _schemaVersion;
    bool _quiesced;

    internal List<DocumentCommitNoticeWire> Commits { get; } = [];
    internal List<DocumentStorageCompactionNoticeWire> Compactions { get; } = [];
    internal List<DocumentPersistenceNoticeWire> PersistenceNotices { get; } = [];

    internal List<DocumentChangeFeedEventWire> Changes(string collection) =>
        _changes.TryGetValue(collection, out var changes) ? changes : _changes[collection] = [];

    public static DocumentWrite Put(string operation, string collection, string id, byte[] body) =>
        new(operation, collection, id, current => (operation, current) switch
        {
            ("insert", not null) => throw new WireFault("ALREADY_EXISTS", $"{collection}/{id} exists"),
            ("replace", null) => throw Missing(collection, id),
            _ => JsonObject(body),
        });

    public static DocumentWrite Delete(string collection, string id) =>
        new("delete", collection, id, current => current is not null ? null : throw Missing(collection, id));

    /// <summary>An absent field counts as 0.</summary>
    public static DocumentWrite Increment(string collection, string id, string field, long delta) =>
        Edit("increment", collection, id, document => document[field] = document[field] switch
        {
            null => delta,
            JsonValue value when value.TryGetValue<long>(out var number) => number + delta,
            _ => throw new WireFault("INVALID_ARGUMENT", $"{collection}/{id}.{field} is not an Int64"),
        });

    public static DocumentWrite Set(string collection, string id, string field, bool value) =>
        Edit("set", collection, id, document => document[field] = value);

    /// <summary>Applies <paramref name="writes"/> as one commit: all of them, or none when one is refused.</summary>
    public void Commit(IReadOnlyList<DocumentWrite> writes) => Locked(() =>
    {
        RequireWritable();
        if (writes.Count == 0)
        {
            return;
        }

        var clock = Stopwatch.StartNew();
        var staged = new Dictionary<(string, string), byte[]?>();
        foreach (var write in writes)
        {
            var key = (write.Collection, write.DocumentId);
            var current = staged.TryGetValue(key, out var written) ? written
                : _documents.GetValueOrDefault(write.Collection)?.GetValueOrDefault(write.DocumentId);
            staged[key] = write.Apply(current);
        }

        foreach (var ((collection, id), body) in staged)
        {
            _documents.TryAdd(collection, new(StringComparer.Ordinal));
            _documents[collection].Remove(id);
            if (body is not null)
            {
                _documents[collection][id] = body;
            }
        }

        var sequence = ++_sequence;
        _generation++;
        var line = JsonSerializer.SerializeToUtf8Bytes(new { sequence, ops = writes.Select(w => new { op = w.Operation, collection = w.Collection, id = w.DocumentId }) });
        _journal.Add((sequence, line));
        var timestamp = DateTimeOffset.UtcNow.ToString("O");
        foreach (var w in writes)
        {
            Changes(w.Collection).Add(new()
            {
                Sequence = sequence, Operation = w.Operation, DocumentId = w.DocumentId, TimestampUtc = timestamp,
                Summary = $"{w.Operation} {w.Collection}/{w.DocumentId}",
            });
        }

        _commitDurations.Add(clock.Elapsed.TotalMilliseconds);
        Commits.Add(new DocumentCommitNoticeWire
        {
            NewSequence = sequence,
            OperationCount = writes.Count,
            DurationMs = _commitDurations[^1],
            JournalLineLengthBytes = line.Length,
            SnapshotLengthBytes = DocumentBytes(),
        });
        PersistenceNotices.Add(new() { Code = "JOURNAL_APPENDED", Detail = $"sequence {sequence}, {line.Length} bytes" });
    });

    /// <summary>
    /// Creates the collection, adds indexes (a field, or <c>eq,sort</c> / <c>eq,-sort</c>) and inserts an
    /// absent sample. Queries scan: an index only makes its (first) field queryable.
    /// </summary>
    public void EnsureCollection(string collection, IEnumerable<string> indexNames, DocumentWrite? sample = null) => Locked(() =>
    {
        RequireWritable();
        _documents.TryAdd(collection, new(StringComparer.Ordinal));
        _indexes.TryAdd(collection, new(StringComparer.Ordinal));
        _indexes[collection].UnionWith(indexNames);
        _generation++;
        if (sample is not null && !_documents[collection].ContainsKey(sample.DocumentId))
        {
            Commit([sample]);
        }
    });

    public void AdvanceSchemaVersion(uint version) => Locked(() =>
    {
        RequireWritable();
        _schemaVersion = version > _schemaVersion ? version
            : throw new WireFault("FAILED_PRECONDITION", $"schema version is already {_schemaVersion}");
        _generation++;
    });

    /// <summary>Reads a collection as it is, or as read epoch <paramref name="epochId"/> (when not 0) saw it.</summary>
    public T Read<T>(ulong epochId, string collection, Func<SortedDictionary<string, byte[]>, T> read) => Locked(() =>
    {
        var documents = epochId == 0 ? _documents
            : _epochs.GetValueOrDefault(epochId) ?? throw new WireFault("NOT_FOUND", $"no read epoch {epochId}");
        return read(documents.GetValueOrDefault(collection) ?? []);
    });

    public List<(string Id, JsonElement Document)> Matching(string collection, string field, DocumentIndexedFieldQueryWire? query) => Locked(() =>
    {
        if (!_indexes.GetValueOrDefault(collection, []).Any(name => name == field || name.StartsWith(field + ",", StringComparison.Ordinal)))
        {
            throw new WireFault("NOT_FOUND", $"no index on {collection}.{field}");
        }

        RequireCondition(query);
        return Read(0, collection, documents => documents
            .Select(d => (d.Key, JsonSerializer.Deserialize<JsonElement>(d.Value)))
            .Where(d => Matches(d.Item2, field, query!))
            .ToList());
    });

    public static DocumentIndexedFieldQueryWire RequireCondition(DocumentIndexedFieldQueryWire? query) =>
        query is { KindCase: not Kind.None } ? query
            : throw new WireFault("INVALID_ARGUMENT", "the query names no condition");

    public static bool Matches(JsonElement document, string field, DocumentIndexedFieldQueryWire query) =>
        document.TryGetProperty(field, out var value) && query.KindCase switch
        {
            Kind.EqualToJsonString => value.ValueKind == JsonValueKind.String && value.GetString() == query.EqualToJsonString,
            Kind.EqualToInt64 => Int64(document, field) == query.EqualToInt64,
            _ => Int64(document, field) is { } number && number >= query.RangeInt64.MinInclusive && number < query.RangeInt64.MaxExclusive,
        };

    public static long? Int64(JsonElement document, string field) =>
        document.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : null;

    public DocumentGetCatalogSnapshotResponse Catalog() => Locked(() => new DocumentGetCatalogSnapshotResponse
    {
        SchemaVersion = _schemaVersion,
        Collections =
        {
            _documents.OrderBy(c => c.Key, StringComparer.Ordinal).Select(c => new DocumentCollectionCatalogEntryWire
            {
                CollectionName = c.Key,
                DocumentCount = c.Value.Count,
                IndexFieldNames = { _indexes.GetValueOrDefault(c.Key, []) },
            }),
        },
    });

    /// <summary>A read epoch keeps a copy of every collection as it stands.</summary>
    public DocumentBeginReadEpochResponse BeginReadEpoch() => Locked(() =>
    {
        _epochs[++_lastEpoch] = _documents.ToDictionary(c => c.Key, c => new SortedDictionary<string, byte[]>(c.Value, StringComparer.Ordinal));
        return new DocumentBeginReadEpochResponse { EpochId = _lastEpoch, Generation = _generation };
    });

    public void ReleaseReadEpoch(ulong epochId) => Locked(() =>
    {
        if (!_epochs.Remove(epochId))
        {
            throw new WireFault("NOT_FOUND", $"no read epoch {epochId}");
        }
    });

    /// <summary>
    /// Byte lengths are those of what the store holds: the primary file is its documents, the
    /// journal file every journal line, the sidecar the lines after the last compaction; the last
    /// 16 commits are recent.
    /// </summary>
    public DocumentGetDatabaseMetadataResponse Metadata() => Locked(() =>
    {
        var sidecar = _journal.Where(c => c.Sequence > _snapshotSequence).ToList();
        var metadata = new DocumentGetDatabaseMetadataResponse
        {
            StateGeneration = _generation,
            SchemaVersion = _schemaVersion,
            JournalSidecarLengthBytes = sidecar.Sum(c => (long)c.Line.Length),
            PrimaryFileLengthBytes = DocumentBytes(),
            JournalFileLengthBytes = _journal.Sum(c => (long)c.Line.Length),
            JournalSidecarLineCount = sidecar.Count,
            SnapshotLastCommittedSequence = _snapshotSequence,
            LiveLastCommittedSequence = _sequence,
            IsBackupQuiesced = _quiesced,
            RecentCommitDurationMs = { _commitDurations.TakeLast(16) },
        };
        if (_commitDurations.Count > 0)
        {
            metadata.LastCommitDurationMs = _commitDurations[^1];
        }

        if (sidecar.Count > 0)
        {
            metadata.JournalSidecarLastCommittedSequence = sidecar[^1].Sequence;
        }

        return metadata;
    });

    /// <summary>Compaction folds the journal lines since the last compaction into the documents held.</summary>
    public void Compact() => Locked(() =>
    {
        RequireWritable();
        _snapshotSequence = _sequence;
        Compactions.Add(new() { LastCommittedSequence = _sequence, SnapshotLengthBytes = DocumentBytes() });
        PersistenceNotices.Add(new() { Code = "SNAPSHOT_WRITTEN", Detail = $"sequence {_sequence}, {DocumentBytes()} bytes" });
    });

    /// <summary>Quiescing refuses every write until resumed.</summary>
    public DocumentQuiesceForBackupResponse QuiesceForBackup() => Locked(() =>
    {
        RequireWritable();
        _quiesced = true;
        var metadata = Metadata();
        var snapshot = new DocumentQuiesceForBackupResponse
        {
            Quiesced = true, LastCommittedSequence = _sequence,
            PrimaryFileLengthBytes = metadata.PrimaryFileLengthBytes, JournalSidecarLengthBytes = metadata.JournalSidecarLengthBytes,
        };
        if (metadata.HasJournalSidecarLastCommittedSequence)
        {
            snapshot.JournalSidecarLastCommittedSequence = metadata.JournalSidecarLastCommittedSequence;
        }

        return snapshot;
    });

    public DocumentResumeAfterBackupResponse ResumeAfterBackup() => Locked(() =>
    {
        if (!_quiesced)
        {
            throw new WireFault("FAILED_PRECONDITION", "the database is not quiesced");
        }

        _quiesced = false;
        return new DocumentResumeAfterBackupResponse();
    });

    public List<(ulong Sequence, byte[] Line)> JournalFrom(ulong fromSequence, int max) => Locked(() =>
    {
        var commits = _journal.Where(c => c.Sequence >= fromSequence);
        return (max > 0 ? commits.Take(max) : commits).ToList();
    });

    /// <summary>A log's entries from <paramref name="next"/> (null: the last <paramref name="back"/>) on.</summary>
    internal List<T> Since<T>(Func<DocumentStore, List<T>> log, ref int? next, int back)
    {
        lock (_gate)
        {
            var entries = log(this);
            var start = next ?? Math.Max(0, entries.Count - Math.Max(0, back));
            next = entries.Count;
            return entries.GetRange(start, entries.Count - start);
        }
    }

    static DocumentWrite Edit(string operation, string collection, string id, Action<JsonObject> edit) =>
        new(operation, collection, id, current =>
        {
            var document = JsonNode.Parse(current ?? throw Missing(collection, id))!.AsObject();
            edit(document);
            return JsonSerializer.SerializeToUtf8Bytes(document);
        });

    static byte[] JsonObject(byte[] body)
    {
        try
        {
            return JsonSerializer.Deserialize<JsonElement>(body).ValueKind == JsonValueKind.Object ? body : throw new JsonException();
        }
        catch (JsonException)
        {
            throw new WireFault("INVALID_ARGUMENT", "a document is a JSON object");
        }
    }

    static WireFault Missing(string collection, string id) => new("NOT_FOUND", $"no document {collection}/{id}");

    T Locked<T>(Func<T> body)
    {
        lock (_gate)
        {
            return body();
        }
    }

    void Locked(Action body) => Locked(() =>
    {
        body();
        return 0;
    });

    void RequireWritable()
    {
        if (_quiesced)
        {
            throw new WireFault("FAILED_PRECONDITION", "the database is quiesced for backup");
        }
    }

    long DocumentBytes() => _documents.Values.Sum(c => c.Values.Sum(d => (long)d.Length));
}
