/*
 * Adapts a remote document engine, reached through a generated gRPC client, to the local
 * collection and key-value interfaces, so that each call targets the one collection named at
 * construction. Writes send the JSON as UTF-8 bytes with an empty text body. Reads take the byte
 * field when it is non-empty and otherwise encode the text body. Several single-document calls
 * reuse request objects kept in fields, so one instance carries mutable state between calls and
 * its calls must not overlap. Batch reads split the ids into chunks. If the server reports a batch
 * method as unimplemented, they fall back to one unary read per id.
 */
using System.Text;
using System.Text.Json;
using Lorrovex.Nexus.Wire.V1;
using LorrovexDocs;
using NexusDocumentEngineServiceClient = Lorrovex.Nexus.Wire.V1.NexusDocumentEngineService.NexusDocumentEngineServiceClient;

namespace Lorrovex.Nexus.Wire.Clients;

/// <summary>
/// Both primary-constructor parameters are captured for the instance's lifetime. Every request
/// built below copies collectionName into its CollectionName field, so one instance never reaches
/// another collection.
/// </summary>
public sealed class NexusRemoteLorrovexCollection(NexusDocumentEngineServiceClient client, string collectionName)
    : ILorrovexCollection, ILorrovexKeyValueCollection
{
    /// <summary>
    /// These requests are created lazily on first use, and each later call overwrites their
    /// per-call fields before sending. The collection name is set once in the initializer and never
    /// changes, which is why it is safe to keep across calls.
    /// </summary>
    private DocumentCollectionInsertRequest? _insertRequest;
    private DocumentCollectionReplaceRequest? _replaceRequest;
    private DocumentCollectionInsertManyRequest? _insertManyRequest;

    /// <summary>
    /// This pool of wire documents only grows and is reused by InsertMany. Its length is the
    /// largest batch size seen so far, not the current batch size.
    /// </summary>
    private readonly List<DocumentCollectionDocumentWire> _insertManyDocs = new();
    private DocumentCountDocumentIdsInKeyRangeRequest? _countKeyRangeRequest;
    private DocumentCollectionDeleteRequest? _deleteRequest;
    private DocumentCollectionIncrementFieldRequest? _incrementRequest;
    private DocumentCollectionSetScalarFieldRequest? _setScalarRequest;
    private DocumentCollectionExistsRequest? _existsRequest;

    /// <summary>
    /// This is the most ids placed in one CollectionGetMany request. For example, 1300 distinct ids
    /// are sent as chunks at offsets 0, 512 and 1024, with sizes 512, 512 and 276.
    /// </summary>
    private const int GetManyChunkSize = 512;

    /// <inheritdoc cref="ILorrovexCollection.Insert"/>
    public void Insert(string documentId, JsonElement document)
    {
        // The raw JSON text is re-encoded to UTF-8 so that both overloads share one wire path.
        InsertUtf8(documentId, Encoding.UTF8.GetBytes(document.GetRawText()));
    }

    /// <inheritdoc cref="ILorrovexCollection.InsertUtf8"/>
    public void InsertUtf8(string documentId, ReadOnlyMemory<byte> utf8JsonObject)
    {
        // The reused request still holds the previous call's id and body, so the assignments below
        // must cover every per-call field.
        var request = _insertRequest ??= new DocumentCollectionInsertRequest { CollectionName = collectionName };
        request.DocumentId = documentId;
        request.JsonUtf8 = DocumentWireByteString.FromUtf8(utf8JsonObject);
        // The text body is blanked so a value left from an earlier use cannot travel alongside the
        // byte payload.
        request.JsonBody = string.Empty;
        NexusWireStatusResult.ThrowIfFailed(client.CollectionInsert(request).Status);
    }

    /// <inheritdoc cref="ILorrovexCollection.InsertMany"/>
    public void InsertMany(IReadOnlyList<LorrovexCollectionUtf8Entry> entries)
    {
        var request = _insertManyRequest ??= new DocumentCollectionInsertManyRequest { CollectionName = collectionName };
        // Clearing first drops the wire objects added by the previous batch. Without it, documents
        // from the last call would be sent again.
        request.Documents.Clear();
        // The pool is grown to at least the batch size. A first call with 3 entries creates 3
        // objects, and a later call with 5 adds only 2.
        while (_insertManyDocs.Count < entries.Count)
            _insertManyDocs.Add(new DocumentCollectionDocumentWire());

        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // Only the first entries.Count pooled objects are overwritten and attached. Any extra
            // pooled objects stay unused for this call. An empty list sends a request with no
            // documents.
            var wire = _insertManyDocs[i];
            wire.DocumentId = entry.DocumentId;
            wire.JsonBody = string.Empty;
            wire.JsonUtf8 = DocumentWireByteString.FromUtf8(entry.Utf8JsonObject);
            request.Documents.Add(wire);
        }

        NexusWireStatusResult.ThrowIfFailed(client.CollectionInsertMany(request).Status);
    }

    /// <inheritdoc cref="ILorrovexCollection.InsertNew"/>
    public string InsertNew(JsonElement document)
    {
        // Unlike the other writes, this sends the JSON as text in JsonBody on a fresh request. It
        // returns the document id carried by the response.
        var response = client.CollectionInsertNew(new DocumentCollectionInsertNewRequest
        {
            CollectionName = collectionName,
            JsonBody = document.GetRawText()
        });
        NexusWireStatusResult.ThrowIfFailed(response.Status);
        return response.DocumentId;
    }

    /// <inheritdoc cref="ILorrovexCollection.Replace"/>
    public void Replace(string documentId, JsonElement document)
    {
        ReplaceUtf8(documentId, Encoding.UTF8.GetBytes(document.GetRawText()));
    }

    /// <inheritdoc cref="ILorrovexCollection.ReplaceUtf8"/>
    public void ReplaceUtf8(string documentId, ReadOnlyMemory<byte> utf8JsonObject)
    {
        // This follows the same reuse pattern as InsertUtf8, but on a separate request object, so
        // an insert and a replace never share a request.
        var request = _replaceRequest ??= new DocumentCollectionReplaceRequest { CollectionName = collectionName };
        request.DocumentId = documentId;
        request.JsonUtf8 = DocumentWireByteString.FromUtf8(utf8JsonObject);
        request.JsonBody = string.Empty;
        NexusWireStatusResult.ThrowIfFailed(client.CollectionReplace(request).Status);
    }

    /// <inheritdoc cref="ILorrovexDocumentCollection.Delete"/>
    public void Delete(string documentId)
    {
        var request = _deleteRequest ??= new DocumentCollectionDeleteRequest { CollectionName = collectionName };
        request.DocumentId = documentId;
        NexusWireStatusResult.ThrowIfFailed(client.CollectionDelete(request).Status);
    }

    /// <inheritdoc cref="ILorrovexDocumentCollection.IncrementField"/>
    public void IncrementField(string documentId, string fieldName, long delta = 1)
    {
        // The field name and delta are both overwritten on each call. The default delta of 1 makes
        // a bare call an increment by one.
        var request = _incrementRequest ??= new DocumentCollectionIncrementFieldRequest { CollectionName = collectionName };
        request.DocumentId = documentId;
        request.FieldName = fieldName;
        request.Delta = delta;
        NexusWireStatusResult.ThrowIfFailed(client.CollectionIncrementField(request).Status);
    }

    /// <inheritdoc cref="ILorrovexDocumentCollection.SetScalarField"/>
    public void SetScalarField(string documentId, string fieldName, bool value)
    {
        // The scalar sent here is always a bool. The other typed setters below have no call on
        // this client and throw.
        var request = _setScalarRequest ??= new DocumentCollectionSetScalarFieldRequest { CollectionName = collectionName };
        request.DocumentId = documentId;
        request.FieldName = fieldName;
        request.Value = value;
        NexusWireStatusResult.ThrowIfFailed(client.CollectionSetScalarField(request).Status);
    }

    /// <inheritdoc cref="ILorrovexDocumentCollection.SetInt64Field"/>
    public void SetInt64Field(string documentId, string fieldName, long value) => throw NotOnDocumentWire(nameof(SetInt64Field));

    /// <inheritdoc cref="ILorrovexDocumentCollection.SetStringField"/>
    public void SetStringField(string documentId, string fieldName, string value) => throw NotOnDocumentWire(nameof(SetStringField));

    /// <inheritdoc cref="ILorrovexDocumentCollection.UnsetField"/>
    public void UnsetField(string documentId, string fieldName) => throw NotOnDocumentWire(nameof(UnsetField));

    /// <inheritdoc cref="ILorrovexKeyValueCollection.Put"/>
    public void Put(string key, JsonElement value)
    {
        // This takes two round trips: an existence check, then a replace when the key is present
        // or an insert when it is absent.
        if (Exists(key))
            Replace(key, value);
        else
            Insert(key, value);
    }

    /// <inheritdoc cref="ILorrovexKeyValueCollection.Get"/>
    public JsonElement? Get(string key) => TryGetById(key);

    /// <inheritdoc cref="ILorrovexKeyValueCollection.Scan"/>
    public IReadOnlyList<string> Scan(string startInclusive, string endExclusive)
        => EnumerateDocumentIdsInKeyRange(startInclusive, endExclusive);

    /// <inheritdoc cref="ILorrovexDocumentCollection.PrefixScan"/>
    public IReadOnlyList<string> PrefixScan(string prefix)
        => EnumerateDocumentIdsWithPrefix(prefix);

    /// <inheritdoc cref="ILorrovexKeyValueCollection.TryGetById"/>
    public JsonElement? TryGetById(string documentId)
    {
        // A new request is built per call rather than reused. Not-found and non-OK responses both
        // come back as null through DecodeGetDocument.
        var response = client.GetDocument(new DocumentGetRequest
        {
            CollectionName = collectionName,
            DocumentId = documentId
        });
        return DecodeGetDocument(response);
    }

    /// <inheritdoc cref="ILorrovexKeyValueCollection.TryGetByIdAsync"/>
    public async Task<JsonElement?> TryGetByIdAsync(string documentId, CancellationToken cancellationToken = default)
    {
        // Unlike the synchronous TryGetById, this checks for a null id and for cancellation before
        // any network call is made.
        ArgumentNullException.ThrowIfNull(documentId);
        cancellationToken.ThrowIfCancellationRequested();

        var response = await client.GetDocumentAsync(
            new DocumentGetRequest { CollectionName = collectionName, DocumentId = documentId },
            cancellationToken: cancellationToken).ConfigureAwait(false);
        return DecodeGetDocument(response);
    }

    /// <inheritdoc cref="ILorrovexDocumentCollection.TryGetManyUtf8ById"/>
    public IReadOnlyList<LorrovexCollectionUtf8Entry> TryGetManyUtf8ById(IReadOnlyList<string> documentIds)
    {
        ArgumentNullException.ThrowIfNull(documentIds);
        // Null and empty ids and repeated ids are removed before chunking, so the server never
        // sees duplicates. The result count can be lower than the input count.
        var ids = DistinctIds(documentIds);
        if (ids.Count == 0)
            return Array.Empty<LorrovexCollectionUtf8Entry>();

        var results = new List<LorrovexCollectionUtf8Entry>(ids.Count);
        // Results are appended chunk by chunk in the order of the deduplicated ids. Ids the server
        // does not return are simply absent from the list.
        for (var offset = 0; offset < ids.Count; offset += GetManyChunkSize)
        {
            var request = BuildGetManyRequest(ids, offset);
            DocumentCollectionGetManyResponse response;
            try
            {
                response = client.CollectionGetMany(request);
            }
            catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.Unimplemented)
            {
                // An Unimplemented error restarts the whole lookup through per-id reads over the
                // full id list. It returns immediately, so entries gathered from earlier chunks
                // are not combined with the fallback's result.
                return GetManyViaUnary(ids);
            }

            // Any other failure status is handed to ThrowIfFailed before this chunk's documents
            // are read.
            NexusWireStatusResult.ThrowIfFailed(response.Status);
            AppendGetMany(results, response);
        }

        return results;
    }

    /// <inheritdoc cref="ILorrovexDocumentCollection.TryGetManyUtf8ByIdAsync"/>
    public async Task<IReadOnlyList<LorrovexCollectionUtf8Entry>> TryGetManyUtf8ByIdAsync(
        IReadOnlyList<string> documentIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(documentIds);
        cancellationToken.ThrowIfCancellationRequested();

        var ids = DistinctIds(documentIds);
        if (ids.Count == 0)
            return Array.Empty<LorrovexCollectionUtf8Entry>();

        var results = new List<LorrovexCollectionUtf8Entry>(ids.Count);
        for (var offset = 0; offset < ids.Count; offset += GetManyChunkSize)
        {
            // Cancellation is checked between chunks as well as being passed to each call, so a
            // long batch stops before sending the next chunk.
            cancellationToken.ThrowIfCancellationRequested();
            var request = BuildGetManyRequest(ids, offset);
            DocumentCollectionGetManyResponse response;
            try
            {
                response = await client.CollectionGetManyAsync(request, cancellationToken: cancellationToken).ConfigureAwait(false);
            }
            catch (Grpc.Core.RpcException ex) when (ex.StatusCode == Grpc.Core.StatusCode.Unimplemented)
            {
                // This mirrors the synchronous fallback, using the async per-id reader with the
                // same cancellation token.
                return await GetManyViaUnaryAsync(ids, cancellationToken).ConfigureAwait(false);
            }

            NexusWireStatusResult.ThrowIfFailed(response.Status);
            AppendGetMany(results, response);
        }

        return results;
    }

    private DocumentCollectionGetManyRequest BuildGetManyRequest(List<string> ids, int offset)
    {
        // The last chunk is clipped to the ids that remain. With 1300 ids and offset 1024, count
        // is min(512, 276) = 276.
        var count = Math.Min(GetManyChunkSize, ids.Count - offset);
        var request = new DocumentCollectionGetManyRequest { CollectionName = collectionName };
        for (var i = 0; i < count; i++)
            request.DocumentIds.Add(ids[offset + i]);

        return request;
    }

    /// <summary>
    /// Keeps first-seen order using ordinal comparison and skips null or empty ids. For example,
    /// ["a", "", "a", "b"] becomes ["a", "b"].
    /// </summary>
    private static List<string> DistinctIds(IReadOnlyList<string> documentIds)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var ids = new List<string>();
        foreach (var id in documentIds)
        {
            if (string.IsNullOrEmpty(id) || !seen.Add(id))
                continue;

            ids.Add(id);
        }

        return ids;
    }

    /// <summary>
    /// Each lookup goes through TryGetUtf8ById, which returns false for non-OK or not-found
    /// responses. Those ids are skipped rather than raising an error.
    /// </summary>
    private IReadOnlyList<LorrovexCollectionUtf8Entry> GetManyViaUnary(List<string> ids)
    {
        var results = new List<LorrovexCollectionUtf8Entry>(ids.Count);
        foreach (var id in ids)
        {
            if (TryGetUtf8ById(id, out var utf8Json))
                results.Add(new LorrovexCollectionUtf8Entry(id, utf8Json));
        }

        return results;
    }

    private async Task<IReadOnlyList<LorrovexCollectionUtf8Entry>> GetManyViaUnaryAsync(
        List<string> ids,
        CancellationToken cancellationToken)
    {
        var results = new List<LorrovexCollectionUtf8Entry>(ids.Count);
        foreach (var id in ids)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var response = await client.GetDocumentAsync(
                new DocumentGetRequest { CollectionName = collectionName, DocumentId = id },
                cancellationToken: cancellationToken).ConfigureAwait(false);
            // This applies the same skip rule as TryGetUtf8ById. A failing status on one id drops
            // that id and does not stop the loop.
            if (response.Status.Code != "OK" || !response.Found)
                continue;

            // The UTF-8 bytes are preferred when present, and otherwise the text body is encoded.
            // This is the same choice AppendGetMany and TryGetUtf8ById make.
            var utf8Json = response.JsonUtf8.Length > 0
                ? response.JsonUtf8.ToByteArray()
                : Encoding.UTF8.GetBytes(response.JsonBody);
            results.Add(new LorrovexCollectionUtf8Entry(id, utf8Json));
        }

        return results;
    }

    private static void AppendGetMany(
        List<LorrovexCollectionUtf8Entry> results,
        DocumentCollectionGetManyResponse response)
    {
        foreach (var doc in response.Documents)
        {
            // The bytes are copied out of the response so each returned entry owns its own array.
            var utf8Json = doc.JsonUtf8.Length > 0
                ? doc.JsonUtf8.ToByteArray()
                : Encoding.UTF8.GetBytes(doc.JsonBody);
            // The id comes from the server's document and not from the request, so the entries
            // follow whatever order the response uses.
            results.Add(new LorrovexCollectionUtf8Entry(doc.DocumentId, utf8Json));
        }
    }

    /// <inheritdoc cref="ILorrovexKeyValueCollection.Exists"/>
    public bool Exists(string documentId)
    {
        var request = _existsRequest ??= new DocumentCollectionExistsRequest { CollectionName = collectionName };
        request.DocumentId = documentId;
        var response = client.CollectionExists(request);
        // ThrowIfFailed is only reached for a non-OK code. On an OK status the Exists flag is
        // returned directly.
        if (response.Status.Code != "OK")
            NexusWireStatusResult.ThrowIfFailed(response.Status);
        return response.Exists;
    }

    /// <inheritdoc cref="ILorrovexDocumentCollection.TryGetUtf8ById"/>
    public bool TryGetUtf8ById(string documentId, out ReadOnlyMemory<byte> utf8JsonObject)
    {
        var response = client.GetDocument(new DocumentGetRequest
        {
            CollectionName = collectionName,
            DocumentId = documentId
        });
        // A failing status and a missing document both return false with an empty memory, so
        // callers cannot tell the two apart from this result.
        if (response.Status.Code != "OK" || !response.Found)
        {
            utf8JsonObject = default;
            return false;
        }

        if (response.JsonUtf8.Length > 0)
        {
            utf8JsonObject = response.JsonUtf8.ToByteArray();
            return true;
        }

        utf8JsonObject = Encoding.UTF8.GetBytes(response.JsonBody);
        return true;
    }

    /// <inheritdoc cref="ILorrovexDocumentCollection.EnumerateDocumentIds"/>
    public IReadOnlyList<string> EnumerateDocumentIds()
    {
        // Enumeration uses a fresh request each call, so no range or prefix from a previous call
        // can carry over.
        var request = new DocumentEnumerateDocumentIdsRequest { CollectionName = collectionName };
        return EnumerateDocumentIds(request);
    }

    /// <inheritdoc cref="ILorrovexDocumentCollection.EnumerateDocumentIdsStreaming"/>
    public IEnumerable<string> EnumerateDocumentIdsStreaming() => EnumerateDocumentIds();

    /// <inheritdoc cref="ILorrovexKeyValueCollection.EnumerateDocumentIdsInKeyRange"/>
    public IReadOnlyList<string> EnumerateDocumentIdsInKeyRange(string? minInclusive, string? maxExclusive)
    {
        var request = new DocumentEnumerateDocumentIdsRequest { CollectionName = collectionName };
        // A null bound is left unset on the fresh request, which leaves that end of the range
        // open.
        if (minInclusive is not null)
            request.MinInclusive = minInclusive;
        if (maxExclusive is not null)
            request.MaxExclusive = maxExclusive;

        return EnumerateDocumentIds(request);
    }

    /// <inheritdoc cref="ILorrovexDocumentCollection.CountDocumentIdsInKeyRange"/>
    public int CountDocumentIdsInKeyRange(string? minInclusive, string? maxExclusive)
    {
        // Because this request is reused, a null bound must clear the field explicitly. Otherwise
        // a bound sent by an earlier call would silently stay in effect.
        var request = _countKeyRangeRequest ??= new DocumentCountDocumentIdsInKeyRangeRequest { CollectionName = collectionName };
        if (minInclusive is not null)
            request.MinInclusive = minInclusive;
        else
            request.ClearMinInclusive();

        if (maxExclusive is not null)
            request.MaxExclusive = maxExclusive;
        else
            request.ClearMaxExclusive();

        var response = client.CountDocumentIdsInKeyRange(request);
        NexusWireStatusResult.ThrowIfFailed(response.Status);
        return response.Count;
    }

    /// <inheritdoc cref="ILorrovexDocumentCollection.EnumerateDocumentIdsWithPrefix"/>
    public IReadOnlyList<string> EnumerateDocumentIdsWithPrefix(string prefix)
    {
        // The prefix is always assigned, even when it is an empty string.
        var request = new DocumentEnumerateDocumentIdsRequest { CollectionName = collectionName, Prefix = prefix };
        return EnumerateDocumentIds(request);
    }

    /// <inheritdoc cref="ILorrovexDocumentCollection.EnumerateDocumentIdsInKeyRangeDescending"/>
    public IReadOnlyList<string> EnumerateDocumentIdsInKeyRangeDescending(
        string? minInclusive,
        string? maxExclusive,
        int skip,
        int limit)
    {
        // Descending order, skip and limit are passed through unchanged. Their interpretation,
        // including zero or negative values, is left to the server.
        var request = new DocumentEnumerateDocumentIdsRequest
        {
            CollectionName = collectionName,
            Descending = true,
            Skip = skip,
            Limit = limit
        };
        if (minInclusive is not null)
            request.MinInclusive = minInclusive;
        if (maxExclusive is not null)
            request.MaxExclusive = maxExclusive;

        return EnumerateDocumentIds(request);
    }

    /// <inheritdoc cref="ILorrovexCollection.TryGetInt64FieldsById"/>
    public bool TryGetInt64FieldsById(
        string documentId,
        IReadOnlyList<string> fieldNames,
        out IReadOnlyDictionary<string, long> values)
    {
        var request = new DocumentCollectionProjectInt64FieldsRequest
        {
            CollectionName = collectionName,
            DocumentId = documentId
        };
        // Requested names go over as given, including duplicates. The reply determines which names
        // end up in the dictionary.
        request.FieldNames.AddRange(fieldNames);
        var response = client.CollectionProjectInt64Fields(request);
        if (response.Status.Code != "OK" || !response.Found)
        {
            // On failure or not-found, an empty ordinal dictionary is still returned, so the out
            // value is never null.
            values = new Dictionary<string, long>(StringComparer.Ordinal);
            return false;
        }

        var projected = new Dictionary<string, long>(StringComparer.Ordinal);
        // If the response repeats a field name, the later value overwrites the earlier one.
        foreach (var field in response.Fields)
            projected[field.FieldName] = field.Value;

        values = projected;
        // A document that is found but has none of the requested fields gives an empty dictionary
        // and false, the same result as not-found.
        return projected.Count > 0;
    }

    /// <inheritdoc cref="ILorrovexCollection.TryGetFieldsById"/>
    public bool TryGetFieldsById(
        string documentId,
        IReadOnlyList<string> fieldNames,
        out IReadOnlyDictionary<string, LorrovexProjectedFieldValue> values)
    {
        var request = new DocumentCollectionProjectFieldsRequest
        {
            CollectionName = collectionName,
            DocumentId = documentId
        };
        request.FieldNames.AddRange(fieldNames);
        var response = client.CollectionProjectFields(request);
        if (response.Status.Code != "OK" || !response.Found)
        {
            values = new Dictionary<string, LorrovexProjectedFieldValue>(StringComparer.Ordinal);
            return false;
        }

        var projected = new Dictionary<string, LorrovexProjectedFieldValue>(StringComparer.Ordinal);
        foreach (var field in response.Fields)
        {
            // Each wire value is mapped by its oneof case into int64, bool or string. Any other
            // case, including an unset value, throws InvalidOperationException and discards the
            // fields already mapped.
            var value = field.ValueCase switch
            {
                DocumentProjectedFieldWire.ValueOneofCase.Int64Value => new LorrovexProjectedFieldValue(field.Int64Value),
                DocumentProjectedFieldWire.ValueOneofCase.BoolValue => new LorrovexProjectedFieldValue(field.BoolValue),
                DocumentProjectedFieldWire.ValueOneofCase.StringValue => new LorrovexProjectedFieldValue(field.StringValue),
                _ => throw new InvalidOperationException("NXS_WIRE: unsupported projected field kind")
            };
            projected[field.FieldName] = value;
        }

        values = projected;
        return projected.Count > 0;
    }

    private IReadOnlyList<string> EnumerateDocumentIds(DocumentEnumerateDocumentIdsRequest request)
    {
        var response = client.EnumerateDocumentIds(request);
        NexusWireStatusResult.ThrowIfFailed(response.Status);
        // The repeated field is copied into a List so the caller gets a snapshot independent of
        // the response object.
        return response.DocumentIds.ToList();
    }

    private static JsonElement? DecodeGetDocument(DocumentGetResponse response)
    {
        if (response.Status.Code != "OK" || !response.Found)
            return null;

        // Both branches become a read-only byte span. The byte field is viewed directly, while the
        // text body is first encoded.
        var json = response.JsonUtf8.Length > 0
            ? response.JsonUtf8.Span
            : Encoding.UTF8.GetBytes(response.JsonBody);
        // The span is copied to an array for parsing. Malformed JSON would surface as an exception
        // from JsonDocument.Parse.
        using var doc = JsonDocument.Parse(json.ToArray());
        // Clone detaches the root element from the pooled document, so the returned value stays
        // valid after the using block disposes it.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// The exception is built here and thrown by the members that have no wire call, which are
    /// SetInt64Field, SetStringField and UnsetField. The member name is placed in the message.
    /// </summary>
    private static System.InvalidOperationException NotOnDocumentWire(string member) =>
        new($"NXS_WIRE: {member} is not on document gRPC v1");
}
