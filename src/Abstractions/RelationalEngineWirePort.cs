/*
 * Declares how a client reaches the relational engine: inserts, in-place updates and deletes of
 * Int32-keyed rows by logical type name, row counts, UTF-8 string inserts, and views of a
 * database's schemas and table rows. The views come back as nested records: a schemas snapshot
 * holds schema groups, which hold table metadata with columns and indexes, and a rows snapshot
 * holds rows whose cells are text. Every call except the two properties reports its outcome as a
 * Result, and the multi-row writes return a count.
 */
namespace Lorrovex.Nexus.Abstractions;

using System.Collections.Immutable;
using Robotico.Result;

/// <summary>The relational engine's view port: Int32 rows, UTF-8 rows and the explorer's view of a database.</summary>
public interface IRelationalEngineWirePort
{
    bool IsStarted { get; }

    string WireEngineVersion { get; }

    Result InsertInt32Row(string logicalTypeName, int primaryKey);

    Result<int> InsertInt32Rows(string logicalTypeName, IReadOnlyList<int> primaryKeys);

    /// <summary>
    /// The rows are packed into one int array, with colCount and rowCount giving its shape.
    /// </summary>
    Result<int> InsertInt32RowsFlat(string logicalTypeName, int[] flat, int colCount, int rowCount);

    Result<int> UpdateInt32RowsInPlace(string logicalTypeName, ImmutableArray<ImmutableArray<int>> rows);

    Result<int> UpdateInt32RowsInPlaceFlat(string logicalTypeName, int[] flat, int colCount);

    Result DeleteInt32Row(string logicalTypeName, int primaryKey);

    Result<int> DeleteInt32Rows(string logicalTypeName, IReadOnlyList<int> primaryKeys);

    /// <summary>
    /// The key range includes loInclusive and excludes hiExclusive, so 10 and 20 cover keys 10
    /// through 19, and equal bounds cover none.
    /// </summary>
    Result<int> DeleteInt32PrimaryKeyHalfOpenRange(string logicalTypeName, int loInclusive, int hiExclusive);

    Result<long> GetVisibleRowCount(string logicalTypeName);

    Result<long> GetCommittedPhysicalRowCount(string logicalTypeName);

    Result<RelationalDatabaseSchemasSnapshot> GetDatabaseSchemas(string databaseName);

    /// <summary>
    /// Skip and limit page through the table's rows, and a null filter applies none.
    /// </summary>
    Result<RelationalTableRowsSnapshot> GetTableRows(string databaseName, string schemaName, string tableName, int skip, int limit, string? filter);

    /// <summary>
    /// The ticks window includes its start and excludes its end, in the same way as the key range
    /// of the delete above.
    /// </summary>
    Result<RelationalTableRowsSnapshot> GetTableRowsByRaceUserSeason(
        string databaseName,
        string schemaName,
        string tableName,
        string userId,
        long fromRaceDateUtcTicksInclusive,
        long toRaceDateUtcTicksExclusive,
        int limit);

    /// <summary>
    /// Each inner list is one row given as strings.
    /// </summary>
    Result<int> InsertUtf8StringRows(string databaseName, string logicalTypeName, IReadOnlyList<IReadOnlyList<string>> rows);

    Result<RelationalTableRowMetadata> GetTableRowByPrimaryKey(string databaseName, string schemaName, string tableName, string primaryKey);

    Result DeleteTableRowByPrimaryKey(string databaseName, string schemaName, string tableName, string primaryKey);
}

public sealed record RelationalDatabaseSchemasSnapshot(string DatabaseName, IReadOnlyList<RelationalSchemaGroup> Schemas);

public sealed record RelationalSchemaGroup(string SchemaName, IReadOnlyList<RelationalTableMetadata> Tables);

public sealed record RelationalTableMetadata(
    string LogicalTypeName,
    int SchemaVersion,
    long VisibleRowCount,
    IReadOnlyList<RelationalColumnMetadata> Columns,
    IReadOnlyList<RelationalIndexMetadata> Indexes);

/// <summary>
/// Ordinal is the column's position within the table.
/// </summary>
public sealed record RelationalColumnMetadata(string Name, string WireType, uint Flags, ushort Ordinal);

public sealed record RelationalIndexMetadata(string IndexName, bool IsUnique, IReadOnlyList<RelationalIndexFieldMetadata> Fields);

public sealed record RelationalIndexFieldMetadata(ushort Ordinal, string Direction);

/// <summary>
/// TotalRowCount counts the whole table, while Rows holds only the page that Skip and Limit pick.
/// </summary>
public sealed record RelationalTableRowsSnapshot(
    string DatabaseName,
    string SchemaName,
    string TableName,
    long TotalRowCount,
    int Skip,
    int Limit,
    IReadOnlyList<RelationalTableRowMetadata> Rows);

/// <summary>A row as the explorer shows it: its index in the table and its cells as text.</summary>
public sealed record RelationalTableRowMetadata(long RowIndex, IReadOnlyList<RelationalTableCellValue> Cells);

/// <summary><see cref="Value"/> is null for a column that the row has no cell for.</summary>
public sealed record RelationalTableCellValue(string Name, string WireType, string? Value);
