// Part of the stand-in for the Nexus server: the relational engine and its replication tail.
namespace Lorrovex.Nexus.StandIn;

using System.Collections.Immutable;
using System.Globalization;
using Google.Protobuf;
using Google.Protobuf.Collections;
using Grpc.Core;
using Lorrovex.Nexus.Wire.V1;
using LorrovexWire;
using static WireStatus;

/// <summary>
/// The relational engine over a <see cref="RelationalStore"/> per database. Writes apply at once:
/// the client sends no transaction id, and its commit and abort make no call. A request whose
/// snapshot_txn_id is 0 reads the latest commit.
/// </summary>
public sealed class RelationalEngineStandIn(PerDatabase<RelationalStore> stores)
    : NexusRelationalEngineService.NexusRelationalEngineServiceBase
{
    public const string TelemetryType = "telemetry.sample";

    public override Task<RelationalPingResponse> Ping(RelationalPingRequest request, ServerCallContext context) =>
        Answer(() => new RelationalPingResponse { EngineVersion = "stand-in" });

    public override Task<RelationalStatusResponse> InsertInt32Row(RelationalInsertInt32RowRequest request, ServerCallContext context) =>
        Answer(() => Write(context, request.LogicalTypeName, true, edit => edit.Insert([Int32Cell(request.PrimaryKey)])));

    public override Task<RelationalInsertedCountResponse> InsertInt32Rows(RelationalInsertInt32RowsRequest request, ServerCallContext context) =>
        Answer(() => new RelationalInsertedCountResponse
        {
            InsertedCount = Store(context).Write(request.LogicalTypeName, true, edit => InsertAll(edit, request.PrimaryKeys.Select(key => new[] { Int32Cell(key) }))),
        });

    public override Task<RelationalStatusResponse> DeleteInt32Row(RelationalDeleteInt32RowRequest request, ServerCallContext context) =>
        Answer(() => Write(context, request.LogicalTypeName, false, edit => Found(edit.Delete(Int32Cell(request.PrimaryKey)))));

    public override Task<RelationalDeletedCountResponse> DeleteInt32Rows(RelationalDeleteInt32RowsRequest request, ServerCallContext context) =>
        Answer(() => new RelationalDeletedCountResponse
        {
            DeletedCount = Store(context).Write(request.LogicalTypeName, false, edit => request.PrimaryKeys.Count(key => edit.Delete(Int32Cell(key)))),
        });

    public override Task<RelationalRowCountResponse> GetVisibleRowCount(RelationalGetVisibleRowCountRequest request, ServerCallContext context) =>
        Answer(() => new RelationalRowCountResponse { RowCount = Rows(context, 0, request.LogicalTypeName).Count });

    public override Task<RelationalRowCountResponse> GetCommittedPhysicalRowCount(RelationalGetCommittedPhysicalRowCountRequest request, ServerCallContext context) =>
        Answer(() => new RelationalRowCountResponse { RowCount = Store(context).PhysicalRowCount(request.LogicalTypeName) });

    /// <summary>
    /// The explorer's view, computed from the rows: a schema is the part of a logical type name
    /// before its last dot, a table is a logical type, and the columns are read off its rows (the
    /// stand-in holds no DDL, so the schema version is the number of columns the rows show).
    /// </summary>
    public override Task<RelationalGetDatabaseSchemasResponse> GetDatabaseSchemas(RelationalGetDatabaseSchemasRequest request, ServerCallContext context) =>
        Answer(() =>
        {
            var response = new RelationalGetDatabaseSchemasResponse { DatabaseName = context.Database() };
            foreach (var schema in Store(context).Latest.OrderBy(table => table.Key, StringComparer.Ordinal).GroupBy(table => SchemaOf(table.Key)))
            {
                var group = new RelationalSchemaGroupWire { SchemaName = schema.Key };
                foreach (var (name, rows) in schema)
                {
                    var columns = Columns(rows);
                    group.Tables.Add(new RelationalTableWire
                    {
                        LogicalTypeName = name,
                        SchemaVersion = columns.Count,
                        VisibleRowCount = rows.Count,
                        Columns = { columns },
                        // The one index the store has: rows are keyed by their first cell.
                        Indexes = { new RelationalIndexWire { IndexName = "pk", IsUnique = true, Fields = { new RelationalIndexFieldWire { Ordinal = 0, Direction = "asc" } } } },
                    });
                }

                response.Schemas.Add(group);
            }

            return response;
        });

    /// <summary>A filter keeps the rows that have a cell whose text contains it, ignoring case.</summary>
    public override Task<RelationalGetTableRowsResponse> GetTableRows(RelationalGetTableRowsRequest request, ServerCallContext context) =>
        Answer(() =>
        {
            var rows = Table(context, request.SchemaName, request.TableName);
            var columns = Columns(rows);
            var kept = rows.Select((row, index) => (row, index))
                .Where(entry => !request.HasFilter || entry.row.Cells.Any(cell => Text(cell).Contains(request.Filter, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            return new RelationalGetTableRowsResponse
            {
                DatabaseName = context.Database(),
                SchemaName = request.SchemaName,
                TableName = request.TableName,
                TotalRowCount = kept.Count,
                Skip = request.Skip,
                Limit = request.Limit,
                Rows = { kept.Skip(request.Skip).Take(request.Limit).Select(entry => ExplorerRow(entry.row, entry.index, columns)) },
            };
        });

    public override Task<RelationalInsertedCountResponse> InsertRows(RelationalInsertRowsRequest request, ServerCallContext context) =>
        Answer(() => new RelationalInsertedCountResponse
        {
            InsertedCount = Store(context).Write(request.LogicalTypeName, true, edit => InsertAll(edit, request.Rows.Select(row => row.Cells))),
        });

    /// <summary>The row whose key cell reads as the given text.</summary>
    public override Task<RelationalGetExplorerRowByPrimaryKeyResponse> GetTableRowByPrimaryKey(RelationalGetExplorerRowByPrimaryKeyRequest request, ServerCallContext context) =>
        Answer(() =>
        {
            var rows = Table(context, request.SchemaName, request.TableName);
            var index = rows.FindIndex(row => Text(row.Cells[0]) == request.PrimaryKey);
            return index < 0
                ? throw WireFault.NotFound($"row '{request.PrimaryKey}' of '{request.TableName}'")
                : new RelationalGetExplorerRowByPrimaryKeyResponse { Row = ExplorerRow(rows[index], index, Columns(rows)) };
        });

    public override Task<RelationalStatusResponse> DeleteRow(RelationalDeleteRowRequest request, ServerCallContext context) =>
        Answer(() => Write(context, request.LogicalTypeName, false, edit => Found(edit.Delete(request.PrimaryKey))));

    public override Task<RelationalRowsResponse> MaterializeRows(RelationalMaterializeRowsRequest request, ServerCallContext context) =>
        Answer(() => new RelationalRowsResponse { Rows = { Rows(context, request.SnapshotTxnId, request.LogicalTypeName) } });

    public override Task<RelationalRowCountResponse> GetVisibleRowCountWithSpec(RelationalGetVisibleRowCountWithSpecRequest request, ServerCallContext context) =>
        Answer(() => new RelationalRowCountResponse
        {
            RowCount = Rows(context, request.SnapshotTxnId, request.LogicalTypeName).Count(row => Keeps(request.Spec?.Where, row)),
        });

    public override Task<RelationalMatchCountResponse> CountVisibleInt32PrimaryKeyHalfOpenRange(RelationalCountVisibleInt32PrimaryKeyHalfOpenRangeRequest request, ServerCallContext context) =>
        Answer(() => new RelationalMatchCountResponse
        {
            MatchCount = Rows(context, request.SnapshotTxnId, request.LogicalTypeName)
                .Count(row => InRange(row, 0, request.LoInclusive, request.HiExclusive - 1L)),
        });

    public override Task<RelationalSumResponse> SumVisibleInt32ColumnProduct(RelationalSumVisibleInt32ColumnProductRequest request, ServerCallContext context) =>
        Answer(() => new RelationalSumResponse
        {
            Sum = Rows(context, request.SnapshotTxnId, request.LogicalTypeName)
                .Sum(row => (long)Int32At(row, request.LeftFieldOrdinal) * Int32At(row, request.RightFieldOrdinal)),
        });

    /// <summary>With a part-key ordinal, only the rows whose Int32 cell there is an allowed key count.</summary>
    public override Task<RelationalSumResponse> SumVisibleInt32ColumnWhereInt32InRange(RelationalSumVisibleInt32ColumnWhereInt32InRangeRequest request, ServerCallContext context) =>
        Answer(() => new RelationalSumResponse
        {
            Sum = Rows(context, request.SnapshotTxnId, request.LogicalTypeName)
                .Where(row => InRange(row, request.FilterFieldOrdinal, request.FilterMinInclusive, request.FilterMaxInclusive))
                .Where(row => !request.HasRestrictPartKeyFieldOrdinal || request.AllowedPartKeys.Contains(Int32At(row, request.RestrictPartKeyFieldOrdinal)))
                .Sum(row => (long)Int32At(row, request.ValueFieldOrdinal)),
        });

    /// <summary>The discounted price of a row is its price less its discount.</summary>
    public override Task<RelationalSumResponse> SumVisibleInt32DiscountedPriceWhereInt32InRange(RelationalSumVisibleInt32DiscountedPriceWhereInt32InRangeRequest request, ServerCallContext context) =>
        Answer(() => new RelationalSumResponse
        {
            Sum = Rows(context, request.SnapshotTxnId, request.LogicalTypeName)
                .Where(row => InRange(row, request.FilterFieldOrdinal, request.FilterMinInclusive, request.FilterMaxInclusive))
                .Sum(row => (long)Int32At(row, request.PriceFieldOrdinal) - Int32At(row, request.DiscountFieldOrdinal)),
        });

    public override Task<RelationalRowResponse> ReadRowByPrimaryKey(RelationalReadRowByPrimaryKeyRequest request, ServerCallContext context) =>
        Answer(() => new RelationalRowResponse { Row = Find(Rows(context, request.SnapshotTxnId, request.LogicalTypeName), request.PrimaryKey) });

    public override Task<RelationalRowsResponse> ReadRowsByPrimaryKey(RelationalReadRowsByPrimaryKeyRequest request, ServerCallContext context) =>
        Answer(() =>
        {
            var rows = Rows(context, request.SnapshotTxnId, request.LogicalTypeName);
            return new RelationalRowsResponse { Rows = { request.PrimaryKeys.Select(key => Find(rows, key)) } };
        });

    public override Task<RelationalRowBatchesResponse> EnumerateRowBatches(RelationalEnumerateRowBatchesRequest request, ServerCallContext context) =>
        Answer(() => Batches(
            Rows(context, request.SnapshotTxnId, request.LogicalTypeName).Where(row => Keeps(request.Filter, row)).ToList(),
            request.StreamOptions));

    /// <summary>There are no secondary indexes here: the seek reads the rows whose cell equals the key.</summary>
    public override Task<RelationalRowBatchesResponse> EnumerateRowBatchesWithIndexSeek(RelationalEnumerateRowBatchesWithIndexSeekRequest request, ServerCallContext context) =>
        Answer(() => Batches(
            Rows(context, request.SnapshotTxnId, request.LogicalTypeName)
                .Where(row => request.Seek.FieldOrdinal < row.Cells.Count && row.Cells[(int)request.Seek.FieldOrdinal].Equals(request.Seek.Key)).ToList(),
            request.StreamOptions));

    public override Task<RelationalStatusResponse> ReleaseReadSnapshot(RelationalReleaseReadSnapshotRequest request, ServerCallContext context) =>
        Answer(() =>
        {
            Store(context).ReleaseSnapshot(request.SnapshotTxnId);
            return new RelationalStatusResponse();
        });

    public override Task<RelationalBeginReadSnapshotResponse> BeginReadSnapshot(RelationalBeginReadSnapshotRequest request, ServerCallContext context) =>
        Answer(() => new RelationalBeginReadSnapshotResponse { SnapshotTxnId = Store(context).BeginSnapshot() });

    public override Task<RelationalStatusResponse> InsertRow(RelationalInsertRowRequest request, ServerCallContext context) =>
        Answer(() => Write(context, request.LogicalTypeName, true, edit => edit.Insert(request.Cells)));

    public override Task<RelationalInsertedCountResponse> InsertInt32RowsFlat(RelationalInsertInt32RowsFlatRequest request, ServerCallContext context) =>
        Answer(() => new RelationalInsertedCountResponse
        {
            InsertedCount = Store(context).Write(request.LogicalTypeName, true, edit => request.Flat.Count == request.ColCount * request.RowCount
                ? InsertAll(edit, Int32Rows(request.Flat, request.ColCount))
                : throw WireFault.Invalid($"{request.Flat.Count} ints are not {request.RowCount} rows")),
        });

    public override Task<RelationalDeletedCountResponse> BulkDeleteRowsWhere(RelationalBulkDeleteRowsWhereRequest request, ServerCallContext context) =>
        Answer(() => new RelationalDeletedCountResponse
        {
            DeletedCount = Store(context).Write(request.Predicate.LogicalTypeName, false, edit =>
                edit.DeleteWhere(row => Keeps(request.Predicate.Where, row))),
        });

    public override Task<RelationalRowResponse> ReadRowByPrimaryKeyUnderWriteLock(RelationalReadRowByPrimaryKeyUnderWriteLockRequest request, ServerCallContext context) =>
        Answer(() => new RelationalRowResponse { Row = Find(Rows(context, 0, request.LogicalTypeName), request.PrimaryKey) });

    public override Task<RelationalStatusResponse> UpdateInt32Row(RelationalUpdateInt32RowRequest request, ServerCallContext context) =>
        Answer(() => Write(context, request.LogicalTypeName, false, edit => Found(edit.Replace(request.Cells.Select(Int32Cell)))));

    public override Task<RelationalUpdatedCountResponse> UpdateInt32RowsInPlace(RelationalUpdateInt32RowsInPlaceRequest request, ServerCallContext context) =>
        Answer(() => new RelationalUpdatedCountResponse
        {
            UpdatedCount = Store(context).Write(request.LogicalTypeName, false, edit => request.Rows.Count(row => edit.Replace(row.Cells.Select(Int32Cell)))),
        });

    public override Task<RelationalUpdatedCountResponse> UpdateInt32RowsInPlaceFlat(RelationalUpdateInt32RowsInPlaceFlatRequest request, ServerCallContext context) =>
        Answer(() => new RelationalUpdatedCountResponse
        {
            UpdatedCount = Store(context).Write(request.LogicalTypeName, false, edit => Int32Rows(request.Flat, request.ColCount).Count(edit.Replace)),
        });

    /// <summary>The value column is the cell after the key; the i-th value lands on the i-th row held.</summary>
    public override Task<RelationalUpdatedCountResponse> UpdateInt32ValColumnInPlace(RelationalUpdateInt32ValColumnInPlaceRequest request, ServerCallContext context) =>
        Answer(() => new RelationalUpdatedCountResponse
        {
            UpdatedCount = Store(context).Write(request.LogicalTypeName, false, edit =>
                edit.Rows.Count != request.Vals.Count
                    ? throw WireFault.Invalid($"{request.Vals.Count} values for {edit.Rows.Count} rows")
                    : edit.Rows.Select((row, index) => WithCell(row, 1, Int32Cell(request.Vals[index]))).ToList().Count(row => edit.Replace(row.Cells))),
        });

    public override Task<RelationalUpdatedCountResponse> AddInt32ValColumnDeltaInPlace(RelationalAddInt32ValColumnDeltaInPlaceRequest request, ServerCallContext context) =>
        Answer(() => new RelationalUpdatedCountResponse
        {
            UpdatedCount = Store(context).Write(request.LogicalTypeName, false, edit =>
                edit.Rows.Select(row => WithCell(row, 1, Int32Cell(Int32At(row, 1) + request.Delta))).ToList().Count(row => edit.Replace(row.Cells))),
        });

    public override Task<RelationalDeletedCountResponse> DeleteInt32PrimaryKeyHalfOpenRange(RelationalDeleteInt32PrimaryKeyHalfOpenRangeRequest request, ServerCallContext context) =>
        Answer(() => new RelationalDeletedCountResponse
        {
            DeletedCount = Store(context).Write(request.LogicalTypeName, false, edit =>
                edit.DeleteWhere(row => InRange(row, 0, request.LoInclusive, request.HiExclusive - 1L))),
        });

    public override Task<RelationalStatusResponse> UpdateRow(RelationalUpdateRowRequest request, ServerCallContext context) =>
        Answer(() => Write(context, request.LogicalTypeName, false, edit => Found(edit.Replace(request.Cells))));

    public override Task<RelationalUpsertRowByPrimaryKeyResponse> UpsertRowByPrimaryKey(RelationalUpsertRowByPrimaryKeyRequest request, ServerCallContext context) =>
        Answer(() => new RelationalUpsertRowByPrimaryKeyResponse
        {
            Inserted = Store(context).Write(request.LogicalTypeName, true, edit =>
            {
                if (edit.Replace(request.Cells))
                {
                    return false;
                }

                edit.Insert(request.Cells);
                return true;
            }),
        });

    /// <summary>
    /// The request names no table: the stand-in reads its telemetry rows [id, session id] under
    /// <see cref="TelemetryType"/>, removes the target session's rows and inserts rows_per_session
    /// rows for it with ids from first_replacement_id on.
    /// </summary>
    public override Task<RelationalReplaceTelemetrySessionResponse> ReplaceTelemetrySession(RelationalReplaceTelemetrySessionRequest request, ServerCallContext context) =>
        Answer(() => Store(context).Write(TelemetryType, false, edit =>
        {
            var deleted = edit.DeleteWhere(row => Int32At(row, 1) == request.TargetSessionId);
            var inserted = InsertAll(edit, Enumerable.Range(0, Math.Max(request.RowsPerSession, 0))
                .Select(offset => new[] { Int32Cell(request.FirstReplacementId + offset), Int32Cell(request.TargetSessionId) }));
            return new RelationalReplaceTelemetrySessionResponse { DeletedCount = deleted, InsertedCount = inserted };
        }));

    /// <summary>Applies the steps in order to the row's cells after its key, then writes the row back.</summary>
    public override Task<RelationalStatusResponse> ReadModifyWriteRow(RelationalReadModifyWriteRowRequest request, ServerCallContext context) =>
        Answer(() => Write(context, request.LogicalTypeName, false, edit =>
        {
            var row = edit.Find(request.PrimaryKey);
            foreach (var step in request.Mutations)
            {
                if (step.Ordinal == 0 || step.Ordinal >= row.Cells.Count)
                {
                    throw WireFault.Invalid($"ordinal {step.Ordinal} is not a non-key cell of the row");
                }

                var cell = row.Cells[(int)step.Ordinal];
                row = step.KindCase switch
                {
                    RelationalCellMutation.KindOneofCase.AppendUtf8 when cell.ValueCase == WireCell.ValueOneofCase.Utf8StringValue =>
                        WithCell(row, step.Ordinal, new WireCell { Utf8StringValue = cell.Utf8StringValue + step.AppendUtf8.ToStringUtf8() }),
                    RelationalCellMutation.KindOneofCase.AddInt32 =>
                        WithCell(row, step.Ordinal, Int32Cell(Int32At(row, step.Ordinal) + step.AddInt32)),
                    _ => throw WireFault.Invalid($"step {step.KindCase} does not apply to cell {step.Ordinal}"),
                };
            }

            edit.Replace(row.Cells);
        }));

    RelationalStore Store(ServerCallContext context) => stores.For(context);

    ImmutableList<WireRow> Rows(ServerCallContext context, ulong snapshotTxnId, string logicalTypeName) =>
        Store(context).Rows(snapshotTxnId, logicalTypeName);

    RelationalStatusResponse Write(ServerCallContext context, string logicalTypeName, bool creates, Action<RowEdit> edit) =>
        Store(context).Write(logicalTypeName, creates, change =>
        {
            edit(change);
            return new RelationalStatusResponse();
        });

    static string SchemaOf(string logicalTypeName) =>
        logicalTypeName.LastIndexOf('.') is var dot and >= 0 ? logicalTypeName[..dot] : string.Empty;

    ImmutableList<WireRow> Table(ServerCallContext context, string schemaName, string tableName) =>
        SchemaOf(tableName) == schemaName
            ? Store(context).Rows(0, tableName)
            : throw WireFault.NotFound($"table '{tableName}' in schema '{schemaName}'");

    /// <summary>Ordinal i is column "c{i}", of the kind of the first row's cell there; ordinal 0 is the key (flag 1).</summary>
    static List<RelationalColumnWire> Columns(ImmutableList<WireRow> rows) =>
        [.. Enumerable.Range(0, rows.Count == 0 ? 0 : rows.Max(row => row.Cells.Count)).Select(ordinal => new RelationalColumnWire
        {
            Name = $"c{ordinal}",
            WireType = KindOf(rows.First(row => row.Cells.Count > ordinal).Cells[ordinal]),
            Flags = ordinal == 0 ? 1u : 0u,
            Ordinal = (uint)ordinal,
        })];

    /// <summary>A column that the row has no cell for has no value.</summary>
    static RelationalExplorerRowWire ExplorerRow(WireRow row, int index, List<RelationalColumnWire> columns)
    {
        var explorer = new RelationalExplorerRowWire { RowIndex = index };
        foreach (var column in columns)
        {
            var cell = new RelationalExplorerCellWire { Name = column.Name, WireType = column.WireType };
            if (column.Ordinal < row.Cells.Count)
            {
                cell.WireType = KindOf(row.Cells[(int)column.Ordinal]);
                cell.Value = Text(row.Cells[(int)column.Ordinal]);
            }

            explorer.Cells.Add(cell);
        }

        return explorer;
    }

    static string KindOf(WireCell cell) => cell.ValueCase switch
    {
        WireCell.ValueOneofCase.Int32Value => "Int32",
        WireCell.ValueOneofCase.Utf8StringValue => "Utf8String",
        _ => "Uuid",
    };

    static string Text(WireCell cell) => cell.ValueCase switch
    {
        WireCell.ValueOneofCase.Int32Value => cell.Int32Value.ToString(CultureInfo.InvariantCulture),
        WireCell.ValueOneofCase.Utf8StringValue => cell.Utf8StringValue,
        _ => new Guid(cell.UuidValue.Span).ToString(),
    };

    static WireCell Int32Cell(int value) => new() { Int32Value = value };

    static int Int32At(WireRow row, uint ordinal) =>
        ordinal < row.Cells.Count && row.Cells[(int)ordinal].ValueCase == WireCell.ValueOneofCase.Int32Value
            ? row.Cells[(int)ordinal].Int32Value
            : throw WireFault.Invalid($"a '{row.LogicalTypeName}' row has no Int32 cell at ordinal {ordinal}");

    static bool InRange(WireRow row, uint ordinal, long minInclusive, long maxInclusive) =>
        Int32At(row, ordinal) is var value && value >= minInclusive && value <= maxInclusive;

    static bool Keeps(WireRowFilterSpec? where, WireRow row) =>
        where is null || InRange(row, where.FieldOrdinal, where.MinInclusive, where.MaxInclusive);

    static WireRow Find(ImmutableList<WireRow> rows, WireCell key) =>
        rows.Find(row => row.Cells[0].Equals(key)) ?? throw WireFault.NotFound($"row {key} of the logical type");

    static WireRow WithCell(WireRow row, uint ordinal, WireCell cell)
    {
        var copy = row.Clone();
        copy.Cells[(int)ordinal] = ordinal < copy.Cells.Count ? cell : throw WireFault.Invalid($"a '{row.LogicalTypeName}' row has no cell at ordinal {ordinal}");
        return copy;
    }

    static void Found(bool found)
    {
        if (!found)
        {
            throw WireFault.NotFound("the row with that key");
        }
    }

    /// <summary>All rows or none: one key already held fails the insert.</summary>
    static int InsertAll(RowEdit edit, IEnumerable<IEnumerable<WireCell>> rows) =>
        rows.Count(cells =>
        {
            edit.Insert(cells);
            return true;
        });

    static List<WireCell[]> Int32Rows(RepeatedField<int> flat, int colCount) =>
        colCount > 0 && flat.Count % colCount == 0
            ? [.. flat.Chunk(colCount).Select(row => row.Select(Int32Cell).ToArray())]
            : throw WireFault.Invalid($"{flat.Count} ints are not rows of {colCount}");

    /// <summary>Batches of batch_size rows; a batch size of zero or less puts every row in one batch.</summary>
    static RelationalRowBatchesResponse Batches(List<WireRow> rows, WireRowStreamOptions? options) =>
        new() { Batches = { rows.Chunk(options?.BatchSize > 0 ? options.BatchSize : Math.Max(rows.Count, 1)).Select(chunk => new WireRowBatch { Rows = { chunk } }) } };
}

/// <summary>
/// The replication tail: one batch of the frames from the asked sequence on, within the byte budget;
/// past the end of the log the stream ends without a batch.
/// </summary>
public sealed class RelationalReplicationStandIn(PerDatabase<RelationalStore> stores)
    : NexusRelationalReplicationService.NexusRelationalReplicationServiceBase
{
    public override async Task StreamFrames(RelationalReplicationStreamRequest request, IServerStreamWriter<RelationalReplicationFrameBatch> responseStream, ServerCallContext context)
    {
        var (first, frames) = stores.For(context).FramesFrom(request.FromFrameSequenceInclusive, request.MaxBatchBytes);
        if (frames.Count == 0)
        {
            return;
        }

        await responseStream.WriteAsync(new RelationalReplicationFrameBatch
        {
            Status = WireStatus.Ok(),
            FirstFrameSequenceInclusive = first,
            LastFrameSequenceInclusive = first + (ulong)frames.Count - 1,
            FrameCount = frames.Count,
            EncodedFrames = ByteString.CopyFrom([.. frames.SelectMany(frame => frame)]),
        });
    }
}
