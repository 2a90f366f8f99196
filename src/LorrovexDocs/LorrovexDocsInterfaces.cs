/*
 * Declares the contract of a JSON document database, split by how callers reach the data.
 * ILorrovexCollection builds on ILorrovexDocumentCollection, adding whole-document inserts,
 * replaces and field projections to its deletes, field edits, UTF-8 reads and id enumeration.
 * ILorrovexKeyValueCollection offers put, get and scan by key. Pinned reads go through
 * ILorrovexReadEpoch, which hands out an ILorrovexReadEpochCollection by collection name. In
 * ILorrovexWriteBatch every operation names its own collection, so one batch can touch several.
 */
using System.Text.Json;

namespace LorrovexDocs;

/// <summary>A document database.</summary>
public interface ILorrovexDatabase : IDisposable;

/// <summary>The document primitives of a collection.</summary>
public interface ILorrovexDocumentCollection
{
    void Delete(string documentId);

    /// <summary>
    /// When delta is left out, a call adds 1; the long type also admits negative deltas, so a
    /// decrement uses the same method.
    /// </summary>
    void IncrementField(string documentId, string fieldName, long delta = 1);

    /// <summary>
    /// Despite the name, this setter takes only a bool; Int64 and string values have their own
    /// setters below.
    /// </summary>
    void SetScalarField(string documentId, string fieldName, bool value);

    void SetInt64Field(string documentId, string fieldName, long value);

    void SetStringField(string documentId, string fieldName, string value);

    void UnsetField(string documentId, string fieldName);

    IReadOnlyList<string> PrefixScan(string prefix);

    IReadOnlyList<LorrovexCollectionUtf8Entry> TryGetManyUtf8ById(IReadOnlyList<string> documentIds);

    Task<IReadOnlyList<LorrovexCollectionUtf8Entry>> TryGetManyUtf8ByIdAsync(
        IReadOnlyList<string> documentIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The bool reports whether the document was found, and the document's UTF-8 JSON comes back
    /// through the out argument.
    /// </summary>
    bool TryGetUtf8ById(string documentId, out ReadOnlyMemory<byte> utf8JsonObject);

    /// <summary>
    /// Returns a finished list, whereas the streaming variant below yields ids as an IEnumerable.
    /// </summary>
    IReadOnlyList<string> EnumerateDocumentIds();

    IEnumerable<string> EnumerateDocumentIdsStreaming();

    int CountDocumentIdsInKeyRange(string? minInclusive, string? maxExclusive);

    IReadOnlyList<string> EnumerateDocumentIdsWithPrefix(string prefix);

    /// <summary>
    /// Takes the same nullable bounds as CountDocumentIdsInKeyRange, then skip and limit pick one
    /// page of the descending order.
    /// </summary>
    IReadOnlyList<string> EnumerateDocumentIdsInKeyRangeDescending(
        string? minInclusive,
        string? maxExclusive,
        int skip,
        int limit);
}

/// <summary>A collection of JSON documents.</summary>
public interface ILorrovexCollection : ILorrovexDocumentCollection
{
    void Insert(string documentId, JsonElement document);

    void InsertUtf8(string documentId, ReadOnlyMemory<byte> utf8JsonObject);

    void InsertMany(IReadOnlyList<LorrovexCollectionUtf8Entry> entries);

    /// <summary>
    /// Unlike Insert, the caller passes no id: the id used is returned.
    /// </summary>
    string InsertNew(JsonElement document);

    void Replace(string documentId, JsonElement document);

    void ReplaceUtf8(string documentId, ReadOnlyMemory<byte> utf8JsonObject);

    /// <summary>
    /// Values come back keyed by field name and hold only Int64s; TryGetFieldsById below carries
    /// Int64, Boolean or string values in LorrovexProjectedFieldValue.
    /// </summary>
    bool TryGetInt64FieldsById(
        string documentId,
        IReadOnlyList<string> fieldNames,
        out IReadOnlyDictionary<string, long> values);

    bool TryGetFieldsById(
        string documentId,
        IReadOnlyList<string> fieldNames,
        out IReadOnlyDictionary<string, LorrovexProjectedFieldValue> values);
}

/// <summary>A collection read as a key-value store.</summary>
public interface ILorrovexKeyValueCollection
{
    void Put(string key, JsonElement value);

    JsonElement? Get(string key);

    IReadOnlyList<string> Scan(string startInclusive, string endExclusive);

    JsonElement? TryGetById(string documentId);

    Task<JsonElement?> TryGetByIdAsync(string documentId, CancellationToken cancellationToken = default);

    bool Exists(string documentId);

    IReadOnlyList<string> EnumerateDocumentIdsInKeyRange(string? minInclusive, string? maxExclusive);
}

/// <summary>A read view of the database as it stood when the epoch began.</summary>
public interface ILorrovexReadEpoch : IDisposable
{
    ulong Generation { get; }

    LorrovexIsolationLevel Isolation { get; }

    bool IsCurrent { get; }

    ILorrovexReadEpochCollection GetCollection(string collectionName);
}

/// <summary>A collection as a read epoch sees it.</summary>
public interface ILorrovexReadEpochCollection
{
    JsonElement? TryGetById(string documentId);

    IReadOnlyList<string> EnumerateDocumentIds();
}

/// <summary>Writes gathered and committed together.</summary>
public interface ILorrovexWriteBatch : IDisposable
{
    void Upsert(string collectionName, string documentId, JsonElement document);

    void UpsertUtf8(string collectionName, string documentId, ReadOnlyMemory<byte> utf8JsonObject);

    void Delete(string collectionName, string documentId);

    /// <summary>
    /// delta defaults to 1, as in ILorrovexDocumentCollection.IncrementField.
    /// </summary>
    void IncrementField(string collectionName, string documentId, string fieldName, long delta = 1);

    void Commit();

    Task CommitAsync(CancellationToken cancellationToken = default);
}

public interface ILorrovexTransaction : IDisposable
{
    bool IsCommitted { get; }

    void Commit();
}
