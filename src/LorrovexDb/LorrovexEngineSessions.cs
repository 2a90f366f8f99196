/*
 * Declares the two halves of the relational engine that snapshots and write transactions hand to
 * callers. The read session works against a snapshot transaction id, from which it materializes,
 * counts, sums, reads by primary key or streams rows in batches; snapshots it opens are given back
 * through the release and watermark calls. The write session acts within a write transaction id:
 * it inserts, updates, upserts and deletes rows, then either commits or aborts, and
 * ReleaseWriteTransaction and Dispose hand it back. Most calls report failure through a Result,
 * whereas the lock and release methods return bool or nothing.
 */
using System.Collections.Immutable;
using LorrovexDb.Ram;
using Robotico.Result;

namespace LorrovexDb;

/// <summary>
/// Read side of the relational engine, as a <see cref="LorrovexReadSnapshot"/> hands it to callers.
/// Methods that take a snapshot id read at that snapshot.
/// </summary>
public interface ILorrovexEngineReadSession
{
    /// <summary>
    /// Returns every row of the logical type that is visible at the snapshot id, as a single array
    /// and not wrapped in a Result.
    /// </summary>
    ImmutableArray<LorrovexRowRecord> MaterializeRowsUnderReadLock(string logicalTypeName, ulong snapshotTxnId);

    Result<long> TryGetVisibleRowCountUnderReadLock(string logicalTypeName, ulong snapshotTxnId);

    /// <summary>
    /// This overload counts only the visible rows that the spec's Where range keeps.
    /// </summary>
    Result<long> TryGetVisibleRowCountUnderReadLock(string logicalTypeName, LorrovexRowCountSpec spec, ulong snapshotTxnId);

    /// <summary>
    /// Unlike the visible counts, this one takes no snapshot id.
    /// </summary>
    Result<long> TryGetCommittedPhysicalRowCountUnderReadLock(string logicalTypeName);

    /// <summary>
    /// The range includes loInclusive and excludes hiExclusive, so 1 and 4 count keys 1, 2 and 3.
    /// </summary>
    Result<int> TryCountVisibleInt32PrimaryKeyHalfOpenRangeUnderReadLock(string logicalTypeName, int loInclusive, int hiExclusive, ulong snapshotTxnId);

    /// <summary>
    /// For each visible row the two Int32 cells are multiplied, and the products are summed into a
    /// long.
    /// </summary>
    Result<long> TrySumVisibleInt32ColumnProductUnderReadLock(string logicalTypeName, ushort leftFieldOrdinal, ushort rightFieldOrdinal, ulong snapshotTxnId);

    /// <summary>
    /// The min and max bounds of the filter are both inclusive; the two optional arguments can
    /// further limit the sum to rows whose part-key cell is in allowedPartKeys.
    /// </summary>
    Result<long> TrySumVisibleInt32ColumnWhereInt32InRangeUnderReadLock(
        string logicalTypeName,
        ushort valueFieldOrdinal,
        ushort filterFieldOrdinal,
        int filterMinInclusive,
        int filterMaxInclusive,
        ulong snapshotTxnId,
        ushort? restrictPartKeyFieldOrdinal = null,
        IReadOnlySet<int>? allowedPartKeys = null);

    Result<long> TrySumVisibleInt32DiscountedPriceWhereInt32InRangeUnderReadLock(
        string logicalTypeName,
        ushort priceFieldOrdinal,
        ushort discountFieldOrdinal,
        ushort filterFieldOrdinal,
        int filterMinInclusive,
        int filterMaxInclusive,
        ulong snapshotTxnId);

    Result<LorrovexRowRecord> TryReadRowByPrimaryKeyUnderReadLock(string logicalTypeName, LorrovexCellValue primaryKey, ulong snapshotTxnId);

    Result<ImmutableArray<LorrovexRowRecord>> TryReadRowsByPrimaryKeyUnderReadLock(string logicalTypeName, IReadOnlyList<LorrovexCellValue> primaryKeys, ulong snapshotTxnId);

    /// <summary>
    /// With a filter, only rows inside its range are streamed, and the batch size comes from
    /// options.
    /// </summary>
    Result<IEnumerable<LorrovexRowBatch>> TryEnumerateRowBatchesForSnapshot(ulong snapshotTxnId, string logicalTypeName, LorrovexRowStreamOptions options, LorrovexRowFilterSpec? filter);

    Result<IEnumerable<LorrovexRowBatch>> TryEnumerateRowBatchesForSnapshotWithIndexSeek(ulong snapshotTxnId, string logicalTypeName, LorrovexIndexSeekSpec seek, LorrovexRowStreamOptions options);

    /// <summary>
    /// Release hands back a snapshot the caller took; the watermark call below removes the snapshot
    /// from the registered watermarks.
    /// </summary>
    void ReleaseReadSnapshot(ulong snapshotTxnId);

    ulong GetLastCommittedTxnIdUnderReadLock();

    void UnregisterReadSnapshotWatermark(ulong snapshotTxnId);

    /// <summary>
    /// A true result must be paired with ExitReadLockForReadCommittedStatement once the statement
    /// ends.
    /// </summary>
    bool TryEnterReadLockForReadCommittedStatement();

    void ExitReadLockForReadCommittedStatement();

    /// <summary>
    /// Returns the id of a new snapshot that the read methods above accept.
    /// </summary>
    Result<ulong> BeginServerSnapshot();
}

/// <summary>
/// Write side of the relational engine, as a <see cref="LorrovexWriteTransaction"/> hands it to
/// callers. Disposing it releases it.
/// </summary>
public interface ILorrovexEngineWriteSession : IDisposable
{
    Result TryDeleteRowUnderWriteLock(ulong txnId, string logicalTypeName, LorrovexCellValue primaryKey);

    Result TryInsertRowUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<LorrovexCellValue> cells);

    Result TryDeleteInt32RowByFirstCellUnderWriteLock(ulong txnId, string logicalTypeName, int keyFirstCell);

    Result TryInsertInt32RowUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<int> cells);

    /// <summary>
    /// Returns how many of the rows were inserted.
    /// </summary>
    Result<int> TryInsertRowsUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<ImmutableArray<LorrovexCellValue>> rows, LorrovexBulkInsertOptions options = default);

    Result<int> TryInsertInt32RowsUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<ImmutableArray<int>> rows, LorrovexBulkInsertOptions options = default);

    /// <summary>
    /// flat holds rowCount rows of colCount cells each.
    /// </summary>
    Result<int> TryInsertInt32RowsFlatUnderWriteLock(ulong txnId, string logicalTypeName, int[] flat, int colCount, int rowCount, LorrovexBulkInsertOptions options = default);

    /// <summary>
    /// Unless told otherwise, the commit uses Buffered persistence and a default timeout; the
    /// barrier it reports is returned through the out parameter.
    /// </summary>
    Result TryCommitWriteTransactionUnderWriteLock(
        ulong txnId,
        out ulong walCommitPersistenceBarrier,
        LorrovexCommitPersistenceMode persistenceMode = LorrovexCommitPersistenceMode.Buffered,
        TimeSpan diskAcknowledgedWaitTimeout = default);

    /// <summary>
    /// Abort is the alternative to commit for a transaction id.
    /// </summary>
    Result TryAbortWriteTransactionUnderWriteLock(ulong txnId);

    Result<int> TryBulkDeleteRowsWhereUnderWriteLock(ulong txnId, LorrovexBulkDeletePredicate predicate, LorrovexBulkDeleteOptions options = default);

    Result<LorrovexRowRecord> TryReadRowByPrimaryKeyUnderWriteLock(ulong txnId, string logicalTypeName, LorrovexCellValue primaryKey);

    Result TryUpdateInt32RowInPlaceUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<int> cells);

    Result<int> TryUpdateInt32RowsInPlaceUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<ImmutableArray<int>> rows, LorrovexBulkInsertOptions options = default);

    Result<int> TryUpdateInt32RowsInPlaceFlatUnderWriteLock(ulong txnId, string logicalTypeName, int[] flat, int colCount, LorrovexBulkInsertOptions options = default);

    Result<int> TryUpdateInt32ValColumnInPlaceUnderWriteLock(ulong txnId, string logicalTypeName, int[] vals, LorrovexBulkInsertOptions options = default);

    /// <summary>
    /// Adds delta to the val column of the rows and returns a count.
    /// </summary>
    Result<int> TryAddInt32ValColumnDeltaInPlaceUnderWriteLock(ulong txnId, string logicalTypeName, int delta, LorrovexBulkInsertOptions options = default);

    Result<int> TryDeleteInt32RowsByFirstCellBatchUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<int> keys);

    /// <summary>
    /// The key range works as in the read session: loInclusive is included and hiExclusive is not.
    /// </summary>
    Result<int> TryDeleteInt32PrimaryKeyHalfOpenRangeUnderWriteLock(ulong txnId, string logicalTypeName, int loInclusive, int hiExclusive);

    Result TryUpdateRowInPlaceUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<LorrovexCellValue> cells);

    /// <summary>
    /// The outcome tells whether a new row was inserted or an existing one was replaced.
    /// </summary>
    Result<LorrovexUpsertOutcome> TryUpsertRowByPrimaryKeyUnderWriteLock(ulong txnId, string logicalTypeName, ImmutableArray<LorrovexCellValue> cells);

    /// <summary>
    /// The pair reports how many rows were deleted and how many were inserted.
    /// </summary>
    Result<(int DeletedCount, int InsertedCount)> TryReplaceTelemetrySessionUnderWriteLock(
        ulong txnId,
        int targetSessionId,
        int firstReplacementId,
        int rowsPerSession,
        LorrovexBulkInsertOptions insertOptions = default);

    /// <summary>
    /// txnId defaults to 0 when none is given.
    /// </summary>
    void ReleaseWriteTransaction(ulong txnId = 0);

    void NotifyAfterSuccessfulCommit(ulong txnId);
}
