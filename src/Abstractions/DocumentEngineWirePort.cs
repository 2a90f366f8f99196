/*
 * Declares the document engine's view port and the immutable records it reports: a page of a
 * collection's documents, chosen by skip and limit, and a database's collections with their
 * indexes.
 */
namespace Lorrovex.Nexus.Abstractions;

/// <summary>The document engine as a view port.</summary>
public interface IDocumentEngineWirePort : IDisposable;

/// <summary>A page of a collection's documents.</summary>
public sealed record DocumentCollectionDocumentsSnapshot(
    string DatabaseName,
    string CollectionName,
    long TotalDocumentCount,
    int Skip,
    int Limit,
    IReadOnlyList<DocumentCollectionDocumentMetadata> Documents);

/// <summary>
/// One entry of a page: a document's id and a text preview of it.
/// </summary>
public sealed record DocumentCollectionDocumentMetadata(string DocumentId, string Preview);

/// <summary>The collections of a database.</summary>
public sealed record DocumentDatabaseCollectionsSnapshot(
    string DatabaseName,
    uint SchemaVersion,
    IReadOnlyList<DocumentCollectionMetadata> Collections);

public sealed record DocumentCollectionMetadata(
    string CollectionName,
    int DocumentCount,
    IReadOnlyList<DocumentIndexMetadata> Indexes);

/// <summary>
/// An index over a single field; its Kind is plain text.
/// </summary>
public sealed record DocumentIndexMetadata(string IndexName, string Kind, bool IsUnique, string FieldName);
