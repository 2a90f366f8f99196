/*
 * Converts gRPC snapshot responses for document collections and relational schemas into the
 * read-only metadata types of the abstractions layer. Each method is a pure mapping with no shared
 * state, copying scalar fields directly and building nested lists with collection expressions.
 */
using System.Linq;
using Lorrovex.Nexus.Abstractions;
using Lorrovex.Nexus.Wire.V1;

namespace Lorrovex.Nexus.Wire.Clients;

/// <summary>Maps gRPC view / snapshot responses back to Nexus abstractions.</summary>
internal static class NexusViewWireClientMapper
{
    internal static DocumentCollectionDocumentsSnapshot ReadDocuments(DocumentGetCollectionDocumentsResponse response) =>
        new DocumentCollectionDocumentsSnapshot(
            response.DatabaseName,
            response.CollectionName,
            response.TotalDocumentCount,
            response.Skip,
            response.Limit,
            [.. response.Documents.Select(d => new DocumentCollectionDocumentMetadata(d.DocumentId, d.Preview))]);

    /// <summary>
    /// The database name comes from the argument, not from the response.
    /// </summary>
    internal static DocumentDatabaseCollectionsSnapshot ReadCatalog(string databaseName, DocumentGetCatalogSnapshotResponse response) =>
        new DocumentDatabaseCollectionsSnapshot(
            databaseName,
            response.SchemaVersion,
            [.. response.Collections.Select(c => new DocumentCollectionMetadata(
                c.CollectionName,
                (int)c.DocumentCount,
                [.. c.IndexFieldNames.Select(field => new DocumentIndexMetadata(field, "secondary", false, field))]))]);

    internal static RelationalDatabaseSchemasSnapshot ReadSchemas(RelationalGetDatabaseSchemasResponse response) =>
        new RelationalDatabaseSchemasSnapshot(
            response.DatabaseName,
            [.. response.Schemas.Select(g => new RelationalSchemaGroup(
                g.SchemaName,
                [.. g.Tables.Select(ReadTable)]))]);

    internal static RelationalTableRowsSnapshot ReadRows(RelationalGetTableRowsResponse response) =>
        new RelationalTableRowsSnapshot(
            response.DatabaseName,
            response.SchemaName,
            response.TableName,
            response.TotalRowCount,
            response.Skip,
            response.Limit,
            [.. response.Rows.Select(ReadRow)]);

    internal static RelationalTableRowMetadata ReadRow(RelationalExplorerRowWire row) =>
        new RelationalTableRowMetadata(
            row.RowIndex,
            [.. row.Cells.Select(c => new RelationalTableCellValue(c.Name, c.WireType, c.HasValue ? c.Value : null))]);

    private static RelationalTableMetadata ReadTable(RelationalTableWire table) =>
        new RelationalTableMetadata(
            table.LogicalTypeName,
            table.SchemaVersion,
            table.VisibleRowCount,
            [.. table.Columns.Select(c => new RelationalColumnMetadata(c.Name, c.WireType, c.Flags, (ushort)c.Ordinal))],
            [.. table.Indexes.Select(i => new RelationalIndexMetadata(
                i.IndexName,
                i.IsUnique,
                [.. i.Fields.Select(f => new RelationalIndexFieldMetadata((ushort)f.Ordinal, f.Direction))]))]);
}
