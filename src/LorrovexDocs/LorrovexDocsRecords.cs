/*
 * Value records that the document database passes around: notices for commit, compaction and
 * persistence events, projected field values, on-disk size and sequence footprints, backup quiesce
 * state, catalog snapshots and raw journal commits. Most are plain positional records. The catalog
 * nests index entries inside collection entries inside the database snapshot, and the replication
 * watermark is derived from a sequence footprint.
 */
namespace LorrovexDocs;

/// <summary>A commit made durable.</summary>
public readonly record struct LorrovexDocsCommitNotice(
    ulong NewSequence,
    int OperationCount,
    TimeSpan Duration,
    long JournalLineLengthBytes,
    long SnapshotLengthBytes);

public readonly record struct LorrovexStorageCompactionNotice(ulong LastCommittedSequence, long SnapshotLengthBytes);

public readonly record struct LorrovexPersistenceNotice(string Code, string? Detail);

/// <summary>A commit as the journal replication tail sees it.</summary>
public readonly record struct LorrovexJournalReplicationCommitNotice(
    ulong NewSequence,
    int OperationCount,
    long JournalLineLengthBytes);

/// <summary>
/// One id with its raw UTF-8 JSON bytes; this is the element type of the batch reads and of
/// InsertMany.
/// </summary>
public readonly record struct LorrovexCollectionUtf8Entry(string DocumentId, ReadOnlyMemory<byte> Utf8JsonObject);

/// <summary>A projected field: an Int64, a Boolean or a string.</summary>
public readonly record struct LorrovexProjectedFieldValue
{
    /// <summary>
    /// Holds a boxed long, bool or string set by one of the three constructors; a default instance
    /// such as default(LorrovexProjectedFieldValue) bypasses them and leaves this null, so Value
    /// then returns null.
    /// </summary>
    private readonly object _value;

    public LorrovexProjectedFieldValue(long value) => _value = value;

    public LorrovexProjectedFieldValue(bool value) => _value = value;

    public LorrovexProjectedFieldValue(string value) => _value = value;

    /// <summary>The Int64, Boolean or string the value holds.</summary>
    public object Value => _value;
}

public enum LorrovexIsolationLevel
{
    Snapshot
}

public sealed record LorrovexSecondaryIndexOptions(string? PartialEqualField, string? PartialEqualCanonical);

public readonly record struct LorrovexOnDiskFootprint(
    long PrimaryFileLengthBytes,
    long JournalFileLengthBytes,
    long IndexFileLengthBytes,
    long BlobFileLengthBytes);

/// <summary>
/// The sidecar sequence is nullable, unlike the snapshot and live sequences.
/// </summary>
public readonly record struct LorrovexOnDiskSequenceFootprint(
    ulong SnapshotLastCommittedSequence,
    ulong? JournalSidecarLastCommittedSequence,
    ulong LiveLastCommittedSequence);

/// <summary>How far the journal has committed.</summary>
public readonly record struct LorrovexJournalReplicationWatermark(ulong LastCommittedSequence)
{
    /// <summary>
    /// Takes the live sequence and ignores the snapshot and sidecar ones: a footprint of 10, 12 and
    /// 15 gives a watermark of 15.
    /// </summary>
    public static LorrovexJournalReplicationWatermark From(LorrovexOnDiskSequenceFootprint footprint) =>
        new(footprint.LiveLastCommittedSequence);
}

public readonly record struct LorrovexDocsBackupQuiesceSnapshot(
    ulong LastCommittedSequence,
    ulong? JournalSidecarLastCommittedSequence,
    long PrimaryFileLengthBytes,
    long JournalSidecarLengthBytes);

public sealed record LorrovexDatabaseCatalogSnapshot(
    uint SchemaVersion,
    IReadOnlyList<LorrovexCollectionCatalogEntry> Collections);

public sealed record LorrovexCollectionCatalogEntry(
    string CollectionName,
    int DocumentCount,
    IReadOnlyList<LorrovexIndexCatalogEntry> Indexes);

public sealed record LorrovexIndexCatalogEntry(
    string IndexName,
    string Kind,
    bool IsUnique,
    string FieldName,
    string? PartialFilter,
    bool IsPartial);

/// <summary>A journal commit: its sequence and its raw line.</summary>
public sealed record LorrovexJournalCommitRecord(ulong Sequence, bool IsBinaryMjbl, byte[] RawLineUtf8);
