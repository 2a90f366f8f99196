/*
 * Exposes a relational write session whose work runs on a remote engine, forwarding each row
 * operation to the generated gRPC relational client. Each operation method first checks the
 * one-way `_released` flag and fails with NXS_SESSION_RELEASED once it is set. Otherwise it packs
 * its arguments into a request message, encoding general cells through WireCellClientCodec, and
 * makes a blocking unary call. It then maps the response Status: the exact code "OK" becomes
 * success, with the server's count or row where one is returned, and any other code becomes a
 * failure carrying the server's message and code. ReleaseWriteTransaction and Dispose set the
 * flag, and nothing clears it again.
 */
using Grpc.Core;

using Lorrovex.Nexus.Abstractions;
using Lorrovex.Nexus.Wire.V1;

using LorrovexDb;
using LorrovexDb.Ram;

using LorrovexWire;

using Robotico.Result;

using System.Collections.Immutable;

namespace Lorrovex.Nexus.Wire.Clients;

/// <summary>
/// <see cref="ILorrovexEngineWriteSession"/> over gRPC.
/// </summary>
public sealed class NexusRemoteLorrovexEngineWriteSession : ILorrovexEngineWriteSession {
    /// <summary>
    /// Generated gRPC client that every remote operation goes through; it is assigned once in the
    /// constructor.
    /// </summary>
    private NexusRelationalEngineService.NexusRelationalEngineServiceClient _client;
    /// <summary>
    /// One-way flag set by ReleaseWriteTransaction or Dispose; the operation methods check it first
    /// so a released session never makes another call.
    /// </summary>
    private bool _released;

    public NexusRemoteLorrovexEngineWriteSession(NexusRelationalEngineService.NexusRelationalEngineServiceClient client) => _client = client;

    public Result TryDeleteRowUnderWriteLock(ulong txnId, string logicalTypeName, LorrovexCellValue primaryKey) {
        if (_released) {
            return NexusResult.Fail("NXS_SESSION_RELEASED", "NXS_WIRE");
        }

        // The synchronous generated call blocks until the server answers, and a transport-level
        // RpcException is not caught here, so it reaches the caller instead of becoming a failed
        // Result.
        var r = _client.DeleteRow(new RelationalDeleteRowRequest { LogicalTypeName = logicalTypeName, PrimaryKey = WireCellClientCodec.Encode(primaryKey) });
        // The server's code is compared ordinally with "OK"; any other code, including
        // server-defined ones, is passed back as the failure code with the server message as text.
        return r.Status.Code == "OK" ? Result.Success() : NexusResult.Fail(r.Status.Message, r.Status.Code);
    }

    public Result TryInsertRowUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<LorrovexCellValue> cells) {
        if (_released) {
            return NexusResult.Fail("NXS_SESSION_RELEASED", "NXS_WIRE");
        }

        var req = new RelationalInsertRowRequest { LogicalTypeName = logicalTypeName };
        // Cells are encoded one by one in the order given, so the request keeps the caller's
        // column positions.
        foreach (var c in cells) {
            req.Cells.Add(WireCellClientCodec.Encode(c));
        }

        var r = _client.InsertRow(req);
        return r.Status.Code == "OK" ? Result.Success() : NexusResult.Fail(r.Status.Message, r.Status.Code);
    }

    public Result TryDeleteInt32RowByFirstCellUnderWriteLock(ulong txnId, string logicalTypeName, int keyFirstCell) {
        if (_released) {
            return NexusResult.Fail("NXS_SESSION_RELEASED", "NXS_WIRE");
        }

        var r = _client.DeleteInt32Row(new RelationalDeleteInt32RowRequest { LogicalTypeName = logicalTypeName, PrimaryKey = keyFirstCell });
        return r.Status.Code == "OK" ? Result.Success() : NexusResult.Fail(r.Status.Message, r.Status.Code);
    }

    public Result TryInsertInt32RowUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<int> cells) {
        if (_released) {
            return NexusResult.Fail("NXS_SESSION_RELEASED", "NXS_WIRE");
        }

        // The Int32 insert request carries just one key field, so only one-cell rows can be sent:
        // [7] sends PrimaryKey 7, while [7, 3] fails locally before any call is made.
        if (cells.Length != 1) {
            return NexusResult.Fail("NXS_WIRE_V1: single-column Int32 PK rows only", "NXS_WIRE");
        }

        var r = _client.InsertInt32Row(new RelationalInsertInt32RowRequest { LogicalTypeName = logicalTypeName, PrimaryKey = cells[0] });
        return r.Status.Code == "OK" ? Result.Success() : NexusResult.Fail(r.Status.Message, r.Status.Code);
    }

    public Result<int> TryInsertRowsUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<ImmutableArray<LorrovexCellValue>> rows, LorrovexBulkInsertOptions options = default) {
        if (_released) {
            return NexusResult.Fail<int>("NXS_SESSION_RELEASED", "NXS_WIRE");
        }

        // A default or empty batch returns 0 without a round trip; IsDefaultOrEmpty also keeps the
        // loop below from enumerating a default ImmutableArray.
        if (rows.IsDefaultOrEmpty) {
            return Result.Success(0);
        }

        var req = new RelationalInsertRowsRequest { LogicalTypeName = logicalTypeName };
        foreach (var row in rows) {
            // Each wire row repeats the request's logical type name and gets its cells encoded in
            // order.
            var wr = new WireRow { LogicalTypeName = logicalTypeName };
            foreach (var c in row) {
                wr.Cells.Add(WireCellClientCodec.Encode(c));
            }

            req.Rows.Add(wr);
        }

        var r = _client.InsertRows(req);
        // The success value is the server's InsertedCount, not rows.Length, so it reports what the
        // server actually inserted.
        return r.Status.Code == "OK" ? Result.Success(r.InsertedCount) : NexusResult.Fail<int>(r.Status.Message, r.Status.Code);
    }

    public Result<int> TryInsertInt32RowsUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<ImmutableArray<int>> rows, LorrovexBulkInsertOptions options = default) {
        if (_released) {
            return NexusResult.Fail<int>("NXS_SESSION_RELEASED", "NXS_WIRE");
        }

        if (rows.IsDefaultOrEmpty) {
            return Result.Success(0);
        }

        var req = new RelationalInsertInt32RowsRequest { LogicalTypeName = logicalTypeName };
        foreach (var row in rows) {
            // The whole batch is checked while it is built: for [[1], [2, 3]] the second row fails
            // and no request is sent. Valid rows flatten to a key list such as [1, 2].
            if (row.Length != 1) {
                return NexusResult.Fail<int>("NXS_WIRE_V1: single-column Int32 PK rows only", "NXS_WIRE");
            }

            req.PrimaryKeys.Add(row[0]);
        }

        var r = _client.InsertInt32Rows(req);
        return r.Status.Code == "OK" ? Result.Success(r.InsertedCount) : NexusResult.Fail<int>(r.Status.Message, r.Status.Code);
    }

    public Result<int> TryInsertInt32RowsFlatUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int[] flat,
        int colCount,
        int rowCount,
        LorrovexBulkInsertOptions options = default) {
        if (_released) {
            return NexusResult.Fail<int>("NXS_SESSION_RELEASED", "NXS_WIRE");
        }

        // A zero row count short-circuits to 0; otherwise flat is copied whole into the request
        // alongside colCount and rowCount for the server to interpret.
        if (rowCount == 0) {
            return Result.Success(0);
        }

        var req = new RelationalInsertInt32RowsFlatRequest {
            LogicalTypeName = logicalTypeName,
            ColCount = colCount,
            RowCount = rowCount
        };
        req.Flat.AddRange(flat);
        var r = _client.InsertInt32RowsFlat(req);
        return r.Status.Code == "OK" ? Result.Success(r.InsertedCount) : NexusResult.Fail<int>(r.Status.Message, r.Status.Code);
    }

    /// <summary>
    /// Commit makes no remote call: the result depends only on the released flag, and the out
    /// barrier is assigned 0 on both paths.
    /// </summary>
    public Result TryCommitWriteTransactionUnderWriteLock(
        ulong txnId,
        out ulong walCommitPersistenceBarrier,
        LorrovexCommitPersistenceMode persistenceMode = LorrovexCommitPersistenceMode.Buffered,
        TimeSpan diskAcknowledgedWaitTimeout = default) {
        _ = txnId;
        _ = persistenceMode;
        _ = diskAcknowledgedWaitTimeout;
        walCommitPersistenceBarrier = 0UL;
        return _released ? NexusResult.Fail("NXS_SESSION_RELEASED", "NXS_WIRE") : Result.Success();
    }

    /// <summary>
    /// Abort likewise makes no remote call and only reflects whether the session has been released.
    /// </summary>
    public Result TryAbortWriteTransactionUnderWriteLock(ulong txnId) {
        _ = txnId;
        return _released ? NexusResult.Fail("NXS_SESSION_RELEASED", "NXS_WIRE") : Result.Success();
    }

    public Result<int> TryBulkDeleteRowsWhereUnderWriteLock(ulong txnId, LorrovexBulkDeletePredicate predicate, LorrovexBulkDeleteOptions options = default) {
        if (_released) {
            return NexusResult.Fail<int>("NXS_SESSION_RELEASED", "NXS_WIRE");
        }

        // The predicate is converted by WireSpecClientCodec, and the server's DeletedCount becomes
        // the success value.
        var r = _client.BulkDeleteRowsWhere(new RelationalBulkDeleteRowsWhereRequest { Predicate = WireSpecClientCodec.EncodeBulkDeletePredicate(predicate) });
        return r.Status.Code == "OK" ? Result.Success(r.DeletedCount) : NexusResult.Fail<int>(r.Status.Message, r.Status.Code);
    }

    public Result<LorrovexRowRecord> TryReadRowByPrimaryKeyUnderWriteLock(ulong txnId, string logicalTypeName, LorrovexCellValue primaryKey) {
        if (_released) {
            return NexusResult.Fail<LorrovexRowRecord>("NXS_SESSION_RELEASED", "NXS_WIRE");
        }

        var r = _client.ReadRowByPrimaryKeyUnderWriteLock(new RelationalReadRowByPrimaryKeyUnderWriteLockRequest {
            LogicalTypeName = logicalTypeName,
            PrimaryKey = WireCellClientCodec.Encode(primaryKey)
        });
        // The condition is inverted here: a non-OK status fails first, and only on "OK" is the
        // returned wire row decoded into the row record.
        return r.Status.Code != "OK" ? NexusResult.Fail<LorrovexRowRecord>(r.Status.Message, r.Status.Code) : WireCellClientCodec.DecodeRow(r.Row);
    }

    public Result TryUpdateInt32RowInPlaceUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<int> cells) {
        if (_released) {
            return NexusResult.Fail("NXS_SESSION_RELEASED", "NXS_WIRE");
        }

        var req = new RelationalUpdateInt32RowRequest { LogicalTypeName = logicalTypeName };
        // The full cell array is sent unchanged; unlike the Int32 insert path, there is no
        // one-cell check here.
        req.Cells.AddRange(cells);
        var r = _client.UpdateInt32Row(req);
        return r.Status.Code == "OK" ? Result.Success() : NexusResult.Fail(r.Status.Message, r.Status.Code);
    }

    public Result<int> TryUpdateInt32RowsInPlaceUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<ImmutableArray<int>> rows, LorrovexBulkInsertOptions options = default) {
        if (_released) {
            return NexusResult.Fail<int>("NXS_SESSION_RELEASED", "NXS_WIRE");
        }

        var req = new RelationalUpdateInt32RowsInPlaceRequest { LogicalTypeName = logicalTypeName };
        // Each inner array becomes its own RelationalInt32Row with its cells copied in order,
        // preserving row boundaries on the wire.
        foreach (var row in rows) {
            var wr = new RelationalInt32Row();
            wr.Cells.AddRange(row);
            req.Rows.Add(wr);
        }

        var r = _client.UpdateInt32RowsInPlace(req);
        return r.Status.Code == "OK" ? Result.Success(r.UpdatedCount) : NexusResult.Fail<int>(r.Status.Message, r.Status.Code);
    }

    public Result<int> TryUpdateInt32RowsInPlaceFlatUnderWriteLock(ulong txnId, string logicalTypeName, int[] flat, int colCount, LorrovexBulkInsertOptions options = default) {
        if (_released) {
            return NexusResult.Fail<int>("NXS_SESSION_RELEASED", "NXS_WIRE");
        }

        // The flat array is sent with only the column count; the success value is the server's
        // UpdatedCount.
        var req = new RelationalUpdateInt32RowsInPlaceFlatRequest { LogicalTypeName = logicalTypeName, ColCount = colCount };
        req.Flat.AddRange(flat);
        var r = _client.UpdateInt32RowsInPlaceFlat(req);
        return r.Status.Code == "OK" ? Result.Success(r.UpdatedCount) : NexusResult.Fail<int>(r.Status.Message, r.Status.Code);
    }

    public Result<int> TryUpdateInt32ValColumnInPlaceUnderWriteLock(ulong txnId, string logicalTypeName, int[] vals, LorrovexBulkInsertOptions options = default) {
        if (_released) {
            return NexusResult.Fail<int>("NXS_SESSION_RELEASED", "NXS_WIRE");
        }

        var req = new RelationalUpdateInt32ValColumnInPlaceRequest { LogicalTypeName = logicalTypeName };
        // The value array is copied into the request as is, and the server reports how many rows
        // it updated.
        req.Vals.AddRange(vals);
        var r = _client.UpdateInt32ValColumnInPlace(req);
        return r.Status.Code == "OK" ? Result.Success(r.UpdatedCount) : NexusResult.Fail<int>(r.Status.Message, r.Status.Code);
    }

    public Result<int> TryAddInt32ValColumnDeltaInPlaceUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int delta,
        LorrovexBulkInsertOptions options = default) {
        if (_released) {
            return NexusResult.Fail<int>("NXS_SESSION_RELEASED", "NXS_WIRE");
        }

        // Only the single delta travels: with delta 5 the request carries 5, and the result is the
        // server's UpdatedCount.
        var r = _client.AddInt32ValColumnDeltaInPlace(new RelationalAddInt32ValColumnDeltaInPlaceRequest { LogicalTypeName = logicalTypeName, Delta = delta });
        return r.Status.Code == "OK" ? Result.Success(r.UpdatedCount) : NexusResult.Fail<int>(r.Status.Message, r.Status.Code);
    }

    public Result<int> TryDeleteInt32RowsByFirstCellBatchUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<int> keys) {
        if (_released) {
            return NexusResult.Fail<int>("NXS_SESSION_RELEASED", "NXS_WIRE");
        }

        // A default or empty key list returns 0 with no call; otherwise all keys go in one request
        // and the server reports the deleted count.
        if (keys.IsDefaultOrEmpty) {
            return Result.Success(0);
        }

        var req = new RelationalDeleteInt32RowsRequest { LogicalTypeName = logicalTypeName };
        req.PrimaryKeys.AddRange(keys);
        var r = _client.DeleteInt32Rows(req);
        return r.Status.Code == "OK" ? Result.Success(r.DeletedCount) : NexusResult.Fail<int>(r.Status.Message, r.Status.Code);
    }

    public Result<int> TryDeleteInt32PrimaryKeyHalfOpenRangeUnderWriteLock(
        ulong txnId,
        string logicalTypeName,
        int loInclusive,
        int hiExclusive) {
        if (_released) {
            return NexusResult.Fail<int>("NXS_SESSION_RELEASED", "NXS_WIRE");
        }

        // Both bounds are sent exactly as given; selecting and deleting the rows, and counting
        // them, happen on the server.
        var r = _client.DeleteInt32PrimaryKeyHalfOpenRange(new RelationalDeleteInt32PrimaryKeyHalfOpenRangeRequest {
            LogicalTypeName = logicalTypeName,
            LoInclusive = loInclusive,
            HiExclusive = hiExclusive
        });
        return r.Status.Code == "OK" ? Result.Success(r.DeletedCount) : NexusResult.Fail<int>(r.Status.Message, r.Status.Code);
    }

    public Result TryUpdateRowInPlaceUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<LorrovexCellValue> cells) {
        if (_released) {
            return NexusResult.Fail("NXS_SESSION_RELEASED", "NXS_WIRE");
        }

        var req = new RelationalUpdateRowRequest { LogicalTypeName = logicalTypeName };
        foreach (var c in cells) {
            req.Cells.Add(WireCellClientCodec.Encode(c));
        }

        var r = _client.UpdateRow(req);
        return r.Status.Code == "OK" ? Result.Success() : NexusResult.Fail(r.Status.Message, r.Status.Code);
    }

    public Result<LorrovexUpsertOutcome> TryUpsertRowByPrimaryKeyUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<LorrovexCellValue> cells) {
        if (_released) {
            return NexusResult.Fail<LorrovexUpsertOutcome>("NXS_SESSION_RELEASED", "NXS_WIRE");
        }

        var req = new RelationalUpsertRowByPrimaryKeyRequest { LogicalTypeName = logicalTypeName };
        foreach (var c in cells) {
            req.Cells.Add(WireCellClientCodec.Encode(c));
        }

        var r = _client.UpsertRowByPrimaryKey(req);
        // The server's Inserted flag is wrapped in LorrovexUpsertOutcome, which lets the caller
        // tell an insert from an update of an existing key.
        return r.Status.Code == "OK" ? Result.Success(new LorrovexUpsertOutcome(r.Inserted)) : NexusResult.Fail<LorrovexUpsertOutcome>(r.Status.Message, r.Status.Code);
    }

    public Result<(int DeletedCount, int InsertedCount)> TryReplaceTelemetrySessionUnderWriteLock(
        ulong txnId,
        int targetSessionId,
        int firstReplacementId,
        int rowsPerSession,
        LorrovexBulkInsertOptions insertOptions = default) {
        _ = insertOptions;
        if (_released) {
            return NexusResult.Fail<(int, int)>("NXS_SESSION_RELEASED", "NXS_WIRE");
        }

        // The request carries only the three integers and no logical type name; the server's
        // deleted and inserted counts come back together as one tuple.
        var r = _client.ReplaceTelemetrySession(new RelationalReplaceTelemetrySessionRequest {
            TargetSessionId = targetSessionId,
            FirstReplacementId = firstReplacementId,
            RowsPerSession = rowsPerSession
        });
        return r.Status.Code == "OK"
            ? Result.Success((r.DeletedCount, r.InsertedCount))
            : NexusResult.Fail<(int, int)>(r.Status.Message, r.Status.Code);
    }

    /// <summary>
    /// Release only sets the flag and makes no remote call; calling it again leaves the session
    /// released.
    /// </summary>
    public void ReleaseWriteTransaction(ulong txnId = 0) => _released = true;

    /// <summary>
    /// Disposing is the same as releasing, so after a using block every later operation fails with
    /// NXS_SESSION_RELEASED.
    /// </summary>
    public void Dispose() => ReleaseWriteTransaction();

    /// <summary>
    /// No work is done after a commit notification on this remote session.
    /// </summary>
    public void NotifyAfterSuccessfulCommit(ulong txnId) { }
}
