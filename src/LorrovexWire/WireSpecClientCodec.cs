/*
 * Maps read and delete specs onto their wire messages field by field, and turns streamed row
 * batches back into LorrovexDb batches. EncodeFilter is shared by the row-count spec and the
 * bulk-delete predicate. Index-seek keys go through WireCellClientCodec.Encode, and DecodeBatches
 * decodes each row with WireCellClientCodec.DecodeRow.
 */
using System.Collections.Immutable;
using Lorrovex.Nexus.Abstractions;
using LorrovexDb;
using Robotico.Result;

namespace LorrovexWire;

/// <summary>Read and delete specs to their wire messages, and row batches back.</summary>
public static class WireSpecClientCodec
{
    public static WireRowFilterSpec EncodeFilter(LorrovexRowFilterSpec filter) =>
        new() { FieldOrdinal = filter.FieldOrdinal, MinInclusive = filter.MinInclusive, MaxInclusive = filter.MaxInclusive };

    public static WireRowCountSpec EncodeRowCountSpec(LorrovexRowCountSpec spec) =>
        new() { Where = EncodeFilter(spec.Where) };

    public static WireRowStreamOptions EncodeStreamOptions(LorrovexRowStreamOptions options) =>
        new() { BatchSize = options.BatchSize };

    public static WireIndexSeekSpec EncodeIndexSeek(LorrovexIndexSeekSpec seek) =>
        new() { FieldOrdinal = seek.FieldOrdinal, Key = WireCellClientCodec.Encode(seek.Key) };

    public static WireBulkDeletePredicate EncodeBulkDeletePredicate(LorrovexBulkDeletePredicate predicate) =>
        new() { LogicalTypeName = predicate.LogicalTypeName, Where = EncodeFilter(predicate.Where) };

    /// <summary>Decodes every batch at once, so one row that does not decode fails them all.</summary>
    public static Result<IEnumerable<LorrovexRowBatch>> DecodeBatches(IEnumerable<WireRowBatch> batches)
    {
        // Batches are gathered into a list, so on success the input has been enumerated once and
        // in full before the result is returned.
        var decoded = new List<LorrovexRowBatch>();
        foreach (var batch in batches)
        {
            // Capacity matches the row count so that MoveToImmutable below succeeds.
            var rows = ImmutableArray.CreateBuilder<LorrovexRowRecord>(batch.Rows.Count);
            foreach (var row in batch.Rows)
            {
                if (!WireCellClientCodec.DecodeRow(row).IsSuccess(out var record, out var error))
                {
                    // Passes DecodeRow's error through unchanged and drops the batches decoded so
                    // far.
                    return NexusResult.Fail<IEnumerable<LorrovexRowBatch>>(error);
                }

                rows.Add(record);
            }

            decoded.Add(new LorrovexRowBatch(rows.MoveToImmutable()));
        }

        // An empty input yields success with an empty list.
        return Result.Success<IEnumerable<LorrovexRowBatch>>(decoded);
    }
}
