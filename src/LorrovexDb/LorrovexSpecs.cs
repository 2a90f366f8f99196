namespace LorrovexDb;

/// <summary>Keeps the rows whose Int32 cell at <see cref="FieldOrdinal"/> lies in [min, max].</summary>
public readonly record struct LorrovexRowFilterSpec(ushort FieldOrdinal, int MinInclusive, int MaxInclusive);

/// <summary>Counts the rows that <see cref="Where"/> keeps.</summary>
public readonly record struct LorrovexRowCountSpec(LorrovexRowFilterSpec Where);

/// <summary>Rows per batch; zero or less puts every row in one batch.</summary>
public readonly record struct LorrovexRowStreamOptions(int BatchSize);

/// <summary>Seeks the rows whose cell at <see cref="FieldOrdinal"/> equals <see cref="Key"/>.</summary>
public readonly record struct LorrovexIndexSeekSpec(ushort FieldOrdinal, LorrovexCellValue Key);

/// <summary>Deletes the rows of a logical type that <see cref="Where"/> keeps.</summary>
public readonly record struct LorrovexBulkDeletePredicate(string LogicalTypeName, LorrovexRowFilterSpec Where);

public readonly struct LorrovexBulkDeleteOptions;

public readonly struct LorrovexBulkInsertOptions;

/// <summary><see cref="Inserted"/> is false when the upsert replaced a row that was there.</summary>
public readonly record struct LorrovexUpsertOutcome(bool Inserted);
