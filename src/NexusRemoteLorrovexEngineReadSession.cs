/*
 * Forwards relational read calls to a remote gRPC service. Each reply status becomes a Result
 * failure, or an exception for row materialization and snapshot release. Most snapshot-bound calls
 * go through EnsureServerSnapshot, which opens one server read snapshot on first use and caches
 * its id, so later calls in the session read at that same server transaction. Plain visible and
 * committed-physical counts send no snapshot id. Primary-key reads reuse a cached snapshot but
 * open one only when given a nonzero id. ReleaseReadSnapshot closes the server snapshot and marks
 * the session released, after which the server-bound methods fail.
 */
using System.Collections.Immutable;
using LorrovexDb;
using LorrovexWire;
using Robotico.Result;
using Robotico.Result.Errors;
using Lorrovex.Nexus.Abstractions;
using Lorrovex.Nexus.Wire.V1;

namespace Lorrovex.Nexus.Wire.Clients;

/// <summary>
/// Thin gRPC adapter for relational read-side methods. <see cref="MaterializeRowsUnderReadLock"/> uses a server
/// transaction from <see cref="BeginServerSnapshot"/> (or implicit first call).
/// </summary>
public sealed class NexusRemoteLorrovexEngineReadSession : ILorrovexEngineReadSession
{
   /// <summary>
   /// Every call passes null for both headers and deadline.
   /// </summary>
   private readonly NexusRelationalEngineService.NexusRelationalEngineServiceClient _client;
   /// <summary>
   /// Server snapshot id; null until the first EnsureServerSnapshot succeeds, and null again after
   /// release.
   /// </summary>
   private ulong? _serverSnapshotTxnId;
   /// <summary>
   /// One-way flag set by ReleaseReadSnapshot; once true, the server-bound methods fail before
   /// contacting the server.
   /// </summary>
   private bool _released;

   public NexusRemoteLorrovexEngineReadSession(NexusRelationalEngineService.NexusRelationalEngineServiceClient client) => _client = client;

   /// <summary>
   /// Throws rather than returning a Result. A missing snapshot, including after release, becomes a
   /// generic InvalidOperationException, and a non-OK status goes to ThrowIfFailed. The first row
   /// that fails to decode aborts the whole call.
   /// </summary>
   public ImmutableArray<LorrovexRowRecord> MaterializeRowsUnderReadLock(string logicalTypeName, ulong snapshotTxnId)
   {
      var snapR = EnsureServerSnapshot();
      if (!snapR.IsSuccess(out var sid, out _))
         throw new InvalidOperationException("NXS_WIRE: read snapshot not available");
      var r = _client.MaterializeRows(
         new RelationalMaterializeRowsRequest { SnapshotTxnId = sid, LogicalTypeName = logicalTypeName }, null, null);
      NexusWireStatusResult.ThrowIfFailed(r.Status);
      var b = ImmutableArray.CreateBuilder<LorrovexRowRecord>(r.Rows.Count);
      foreach (var wr in r.Rows)
      {
         // A failed decode or a success with a null record both throw, using the codec's message
         // when it has one.
         var rowR = WireCellClientCodec.DecodeRow(wr);
         if (!rowR.IsSuccess(out var rec, out var err) || rec is null)
            throw new InvalidOperationException(err?.Message ?? "NXS_WIRE: failed to decode materialized row");
         b.Add(rec);
      }

      return b.ToImmutable();
   }

   /// <summary>
   /// The request carries only the type name, so this count neither opens nor refers to the
   /// session's server snapshot.
   /// </summary>
   public Result<long> TryGetVisibleRowCountUnderReadLock(string logicalTypeName, ulong snapshotTxnId)
   {
      if (_released) return NexusResult.Fail<long>("NXS_SESSION_RELEASED", "NXS_WIRE");
      var r = _client.GetVisibleRowCount(
         new RelationalGetVisibleRowCountRequest { LogicalTypeName = logicalTypeName }, null, null);
      // Any status code other than the exact string OK is returned as a failure carrying the
      // server's message and code; every method below repeats this check.
      return r.Status.Code != "OK"
         ? NexusResult.Fail<long>(r.Status.Message, r.Status.Code)
         : Result.Success(r.RowCount);
   }

   /// <summary>
   /// Unlike the overload above, this one opens or reuses the session snapshot and sends its id
   /// along with the encoded spec.
   /// </summary>
   public Result<long> TryGetVisibleRowCountUnderReadLock(string logicalTypeName, LorrovexRowCountSpec spec, ulong snapshotTxnId)
   {
      if (_released) return NexusResult.Fail<long>("NXS_SESSION_RELEASED", "NXS_WIRE");
      var snapR = EnsureServerSnapshot();
      if (!snapR.IsSuccess(out var sid, out var err))
         return NexusResult.Fail<long>(err!);
      var r = _client.GetVisibleRowCountWithSpec(
         new RelationalGetVisibleRowCountWithSpecRequest
         {
            SnapshotTxnId = sid,
            LogicalTypeName = logicalTypeName,
            Spec = WireSpecClientCodec.EncodeRowCountSpec(spec)
         },
         null,
         null);
      return r.Status.Code != "OK"
         ? NexusResult.Fail<long>(r.Status.Message, r.Status.Code)
         : Result.Success(r.RowCount);
   }

   public Result<long> TryGetCommittedPhysicalRowCountUnderReadLock(string logicalTypeName)
   {
      if (_released) return NexusResult.Fail<long>("NXS_SESSION_RELEASED", "NXS_WIRE");
      var r = _client.GetCommittedPhysicalRowCount(
         new RelationalGetCommittedPhysicalRowCountRequest { LogicalTypeName = logicalTypeName }, null, null);
      return r.Status.Code != "OK"
         ? NexusResult.Fail<long>(r.Status.Message, r.Status.Code)
         : Result.Success(r.RowCount);
   }

   /// <summary>
   /// Half-open bounds: loInclusive 10 and hiExclusive 20 ask for keys 10 through 19, and equal
   /// bounds ask for an empty range. The count comes back as an int.
   /// </summary>
   public Result<int> TryCountVisibleInt32PrimaryKeyHalfOpenRangeUnderReadLock(
      string logicalTypeName,
      int loInclusive,
      int hiExclusive,
      ulong snapshotTxnId)
   {
      if (_released) return NexusResult.Fail<int>("NXS_SESSION_RELEASED", "NXS_WIRE");
      var snapR = EnsureServerSnapshot();
      if (!snapR.IsSuccess(out var sid, out var err))
         return NexusResult.Fail<int>(err!);
      var r = _client.CountVisibleInt32PrimaryKeyHalfOpenRange(
         new RelationalCountVisibleInt32PrimaryKeyHalfOpenRangeRequest
         {
            SnapshotTxnId = sid,
            LogicalTypeName = logicalTypeName,
            LoInclusive = loInclusive,
            HiExclusive = hiExclusive
         },
         null,
         null);
      return r.Status.Code != "OK"
         ? NexusResult.Fail<int>(r.Status.Message, r.Status.Code)
         : Result.Success(r.MatchCount);
   }

   public Result<long> TrySumVisibleInt32ColumnProductUnderReadLock(
      string logicalTypeName,
      ushort leftFieldOrdinal,
      ushort rightFieldOrdinal,
      ulong snapshotTxnId)
   {
      if (_released) return NexusResult.Fail<long>("NXS_SESSION_RELEASED", "NXS_WIRE");
      var snapR = EnsureServerSnapshot();
      if (!snapR.IsSuccess(out var sid, out var err))
         return NexusResult.Fail<long>(err!);
      var r = _client.SumVisibleInt32ColumnProduct(
         new RelationalSumVisibleInt32ColumnProductRequest
         {
            SnapshotTxnId = sid,
            LogicalTypeName = logicalTypeName,
            LeftFieldOrdinal = leftFieldOrdinal,
            RightFieldOrdinal = rightFieldOrdinal
         },
         null,
         null);
      return r.Status.Code != "OK"
         ? NexusResult.Fail<long>(r.Status.Message, r.Status.Code)
         : Result.Success(r.Sum);
   }

   /// <summary>
   /// Filter bounds are both inclusive, unlike the primary-key range above: min 5 and max 5 keep
   /// only rows whose filter column is 5.
   /// </summary>
   public Result<long> TrySumVisibleInt32ColumnWhereInt32InRangeUnderReadLock(
      string logicalTypeName,
      ushort valueFieldOrdinal,
      ushort filterFieldOrdinal,
      int filterMinInclusive,
      int filterMaxInclusive,
      ulong snapshotTxnId,
      ushort? restrictPartKeyFieldOrdinal = null,
      IReadOnlySet<int>? allowedPartKeys = null)
   {
      if (_released) return NexusResult.Fail<long>("NXS_SESSION_RELEASED", "NXS_WIRE");
      var snapR = EnsureServerSnapshot();
      if (!snapR.IsSuccess(out var sid, out var err))
         return NexusResult.Fail<long>(err!);
      var wireReq = new RelationalSumVisibleInt32ColumnWhereInt32InRangeRequest
      {
         SnapshotTxnId = sid,
         LogicalTypeName = logicalTypeName,
         ValueFieldOrdinal = valueFieldOrdinal,
         FilterFieldOrdinal = filterFieldOrdinal,
         FilterMinInclusive = filterMinInclusive,
         FilterMaxInclusive = filterMaxInclusive
      };
      // The part-key ordinal is set only when one is given, so null leaves the request field unset
      // instead of sending ordinal 0.
      if (restrictPartKeyFieldOrdinal.HasValue)
         wireReq.RestrictPartKeyFieldOrdinal = restrictPartKeyFieldOrdinal.Value;
      // A null set and an empty set both add no keys, so they produce the same request.
      if (allowedPartKeys is not null)
         wireReq.AllowedPartKeys.AddRange(allowedPartKeys);
      var r = _client.SumVisibleInt32ColumnWhereInt32InRange(wireReq, null, null);
      return r.Status.Code != "OK"
         ? NexusResult.Fail<long>(r.Status.Message, r.Status.Code)
         : Result.Success(r.Sum);
   }

   /// <summary>
   /// Uses the same inclusive filter bounds as the method above. Price and discount are field
   /// ordinals, and the server returns the computed sum.
   /// </summary>
   public Result<long> TrySumVisibleInt32DiscountedPriceWhereInt32InRangeUnderReadLock(
      string logicalTypeName,
      ushort priceFieldOrdinal,
      ushort discountFieldOrdinal,
      ushort filterFieldOrdinal,
      int filterMinInclusive,
      int filterMaxInclusive,
      ulong snapshotTxnId)
   {
      if (_released) return NexusResult.Fail<long>("NXS_SESSION_RELEASED", "NXS_WIRE");
      var snapR = EnsureServerSnapshot();
      if (!snapR.IsSuccess(out var sid, out var err))
         return NexusResult.Fail<long>(err!);
      var r = _client.SumVisibleInt32DiscountedPriceWhereInt32InRange(
         new RelationalSumVisibleInt32DiscountedPriceWhereInt32InRangeRequest
         {
            SnapshotTxnId = sid,
            LogicalTypeName = logicalTypeName,
            PriceFieldOrdinal = priceFieldOrdinal,
            DiscountFieldOrdinal = discountFieldOrdinal,
            FilterFieldOrdinal = filterFieldOrdinal,
            FilterMinInclusive = filterMinInclusive,
            FilterMaxInclusive = filterMaxInclusive
         },
         null,
         null);
      return r.Status.Code != "OK"
         ? NexusResult.Fail<long>(r.Status.Message, r.Status.Code)
         : Result.Success(r.Sum);
   }

   public Result<LorrovexRowRecord> TryReadRowByPrimaryKeyUnderReadLock(string logicalTypeName, LorrovexCellValue primaryKey, ulong snapshotTxnId)
   {
      if (_released) return NexusResult.Fail<LorrovexRowRecord>("NXS_SESSION_RELEASED", "NXS_WIRE");
      // Callers often pass 0 for snapshotTxnId (implicit "current" read) while still holding a server snapshot from
      // BeginServerSnapshot or a prior MaterializeRowsUnderReadLock on this remote session. Honor that snapshot so
      // row reads stay consistent with the materialized transaction instead of bumping visibility implicitly.
      ulong snapTid;
      // A nonzero snapshotTxnId only selects this branch. The id actually sent is the session's
      // server snapshot, which is opened here if none exists yet.
      if (snapshotTxnId != 0)
      {
         var snapR = EnsureServerSnapshot();
         if (!snapR.IsSuccess(out snapTid, out var errExplicit))
            return NexusResult.Fail<LorrovexRowRecord>(errExplicit!);
      }
      else if (_serverSnapshotTxnId.HasValue)
      {
         snapTid = _serverSnapshotTxnId.Value;
      }
      else
      {
         // With no session snapshot and an id of 0, the request sends 0, and the session still has
         // no server snapshot afterwards.
         snapTid = 0;
      }

      var r = _client.ReadRowByPrimaryKey(
         new RelationalReadRowByPrimaryKeyRequest
         {
            SnapshotTxnId = snapTid,
            LogicalTypeName = logicalTypeName,
            PrimaryKey = WireCellClientCodec.Encode(primaryKey)
         },
         null,
         null);
      // The row is decoded only after an OK status, and a decode failure is returned as the
      // codec's own Result.
      return r.Status.Code != "OK"
         ? NexusResult.Fail<LorrovexRowRecord>(r.Status.Message, r.Status.Code)
         : WireCellClientCodec.DecodeRow(r.Row);
   }

   public Result<ImmutableArray<LorrovexRowRecord>> TryReadRowsByPrimaryKeyUnderReadLock(
      string logicalTypeName,
      IReadOnlyList<LorrovexCellValue> primaryKeys,
      ulong snapshotTxnId)
   {
      if (_released) return NexusResult.Fail<ImmutableArray<LorrovexRowRecord>>("NXS_SESSION_RELEASED", "NXS_WIRE");
      ulong snapTid;
      if (snapshotTxnId != 0)
      {
         var snapR = EnsureServerSnapshot();
         if (!snapR.IsSuccess(out snapTid, out var errExplicit))
            return NexusResult.Fail<ImmutableArray<LorrovexRowRecord>>(errExplicit!);
      }
      else if (_serverSnapshotTxnId.HasValue)
      {
         snapTid = _serverSnapshotTxnId.Value;
      }
      else
      {
         snapTid = 0;
      }

      var req = new RelationalReadRowsByPrimaryKeyRequest { SnapshotTxnId = snapTid, LogicalTypeName = logicalTypeName };
      // Keys are encoded in the caller's order, and an empty list still makes the call with no
      // keys.
      foreach (var pk in primaryKeys)
         req.PrimaryKeys.Add(WireCellClientCodec.Encode(pk));
      var r = _client.ReadRowsByPrimaryKey(req, null, null);
      if (r.Status.Code != "OK")
         return NexusResult.Fail<ImmutableArray<LorrovexRowRecord>>(r.Status.Message, r.Status.Code);
      var b = ImmutableArray.CreateBuilder<LorrovexRowRecord>(r.Rows.Count);
      foreach (var wr in r.Rows)
      {
         var rowR = WireCellClientCodec.DecodeRow(wr);
         // A failed decode returns that row's error and drops the rows already decoded.
         if (!rowR.IsSuccess(out var rec, out var e) || rec is null)
            return NexusResult.Fail<ImmutableArray<LorrovexRowRecord>>(e!);
         b.Add(rec);
      }

      return Result.Success(b.ToImmutable());
   }

   /// <summary>
   /// This is a single unary call, so the whole reply arrives before DecodeBatches turns it into
   /// batches.
   /// </summary>
   public Result<IEnumerable<LorrovexRowBatch>> TryEnumerateRowBatchesForSnapshot(
      ulong snapshotTxnId,
      string logicalTypeName,
      LorrovexRowStreamOptions options,
      LorrovexRowFilterSpec? filter)
   {
      if (_released) return NexusResult.Fail<IEnumerable<LorrovexRowBatch>>("NXS_SESSION_RELEASED", "NXS_WIRE");
      var snapR = EnsureServerSnapshot();
      if (!snapR.IsSuccess(out var sid, out var err))
         return NexusResult.Fail<IEnumerable<LorrovexRowBatch>>(err!);
      var req = new RelationalEnumerateRowBatchesRequest
      {
         SnapshotTxnId = sid,
         LogicalTypeName = logicalTypeName,
         StreamOptions = WireSpecClientCodec.EncodeStreamOptions(options)
      };
      // Without a filter, the request carries none.
      if (filter.HasValue)
         req.Filter = WireSpecClientCodec.EncodeFilter(filter.Value);
      var r = _client.EnumerateRowBatches(req, null, null);
      return r.Status.Code != "OK"
         ? NexusResult.Fail<IEnumerable<LorrovexRowBatch>>(r.Status.Message, r.Status.Code)
         : WireSpecClientCodec.DecodeBatches(r.Batches);
   }

   /// <summary>
   /// Snapshot handling matches the plain enumeration; the seek spec is always sent, and this
   /// overload takes no filter.
   /// </summary>
   public Result<IEnumerable<LorrovexRowBatch>> TryEnumerateRowBatchesForSnapshotWithIndexSeek(
      ulong snapshotTxnId,
      string logicalTypeName,
      LorrovexIndexSeekSpec seek,
      LorrovexRowStreamOptions options)
   {
      if (_released) return NexusResult.Fail<IEnumerable<LorrovexRowBatch>>("NXS_SESSION_RELEASED", "NXS_WIRE");
      var snapR = EnsureServerSnapshot();
      if (!snapR.IsSuccess(out var sid, out var err))
         return NexusResult.Fail<IEnumerable<LorrovexRowBatch>>(err!);
      var req = new RelationalEnumerateRowBatchesWithIndexSeekRequest
      {
         SnapshotTxnId = sid,
         LogicalTypeName = logicalTypeName,
         Seek = WireSpecClientCodec.EncodeIndexSeek(seek),
         StreamOptions = WireSpecClientCodec.EncodeStreamOptions(options)
      };
      var r = _client.EnumerateRowBatchesWithIndexSeek(req, null, null);
      return r.Status.Code != "OK"
         ? NexusResult.Fail<IEnumerable<LorrovexRowBatch>>(r.Status.Message, r.Status.Code)
         : WireSpecClientCodec.DecodeBatches(r.Batches);
   }

   /// <summary>
   /// Ends the whole session rather than one snapshot. The argument is not used. The cached server
   /// snapshot is released if one was opened, and the session is marked released even if none was.
   /// </summary>
   public void ReleaseReadSnapshot(ulong snapshotTxnId)
   {
      if (_released) return;
      if (_serverSnapshotTxnId.HasValue)
      {
         var r = _client.ReleaseReadSnapshot(
            new RelationalReleaseReadSnapshotRequest { SnapshotTxnId = _serverSnapshotTxnId.Value }, null, null);
         // A server failure throws before _released is set, so the session and its cached snapshot
         // id stay as they were.
         NexusWireStatusResult.ThrowIfFailed(r.Status);
      }

      _released = true;
      _serverSnapshotTxnId = null;
   }

   /// <summary>
   /// Returns the cached server snapshot id, or 0 when none is open, without calling the server.
   /// </summary>
   public ulong GetLastCommittedTxnIdUnderReadLock() =>
      _serverSnapshotTxnId ?? 0;

   /// <summary>
   /// Because this delegates to ReleaseReadSnapshot, unregistering also ends the session.
   /// </summary>
   public void UnregisterReadSnapshotWatermark(ulong snapshotTxnId) => ReleaseReadSnapshot(snapshotTxnId);

   /// <summary>
   /// No local lock is taken, so entering only reports whether the session is still usable, and the
   /// matching exit has nothing to undo.
   /// </summary>
   public bool TryEnterReadLockForReadCommittedStatement() => !_released;

   public void ExitReadLockForReadCommittedStatement()
   {
   }

   /// <summary>
   /// Opens the snapshot up front; repeated calls return the same cached id.
   /// </summary>
   public Result<ulong> BeginServerSnapshot() => EnsureServerSnapshot();

   /// <summary>
   /// Opens at most one server snapshot per session. The first success caches the id, and later
   /// calls return it without a round trip. A failed open caches nothing, so the next call tries
   /// again.
   /// </summary>
   private Result<ulong> EnsureServerSnapshot()
   {
      if (_released) return NexusResult.Fail<ulong>("NXS_SESSION_RELEASED", "NXS_WIRE");
      if (_serverSnapshotTxnId.HasValue) return Result.Success(_serverSnapshotTxnId.Value);
      var r = _client.BeginReadSnapshot(new RelationalBeginReadSnapshotRequest(), null, null);
      if (r.Status.Code != "OK")
         return NexusResult.Fail<ulong>(r.Status.Message, r.Status.Code);
      _serverSnapshotTxnId = r.SnapshotTxnId;
      return Result.Success(r.SnapshotTxnId);
   }
}
