/*
 * Checks the two LorrovexWire codecs against protobuf messages. Cells encoded by
 * WireCellClientCodec must survive serializing and parsing a WireRow. A row holding a cell that
 * does not decode must fail with NXS_WIRE, both on its own and inside DecodeBatches.
 * WireSpecClientCodec must copy each spec's fields onto its wire message, and DecodeBatches must
 * keep batch and row order. EveryKind is the shared sample used to build rows.
 */
namespace Lorrovex.Nexus.Wire.Clients.Tests;

using Google.Protobuf;
using LorrovexDb;
using LorrovexWire;

/// <summary>The rules of the two LorrovexWire codecs.</summary>
public sealed class LorrovexWireCodecTests
{
    /// <summary>
    /// Three cells of different kinds: a negative Int32, a UTF-8 string with a non-ASCII character,
    /// and a Uuid. The Guid is new on each run, so equality rests on the round trip and not on a
    /// fixed value.
    /// </summary>
    static readonly LorrovexCellValue[] EveryKind =
        [LorrovexCellValue.Int32(-7), LorrovexCellValue.Utf8String("bolt ✓"), LorrovexCellValue.Uuid(Guid.NewGuid())];

    [Fact]
    public void Every_kind_of_cell_round_trips_through_a_row()
    {
        var row = new WireRow { LogicalTypeName = "motor.widget", Cells = { EveryKind.Select(WireCellClientCodec.Encode) } };

        // Turning the row into bytes and parsing it back tests the protobuf encoding as well as
        // the codec.
        var decoded = ResultAssert.Ok(WireCellClientCodec.DecodeRow(WireRow.Parser.ParseFrom(row.ToByteArray())));

        Assert.Equal("motor.widget", decoded.LogicalTypeName);
        Assert.Equal(EveryKind, decoded.Cells);
    }

    [Theory]
    [InlineData(-1)]
    [InlineData(15)]
    public void A_row_with_a_cell_that_does_not_decode_fails(int uuidLength)
    {
        // With -1 the cell has no value set. With 15 the Uuid has 15 bytes, one short of a Guid's
        // 16. Both cases must fail to decode.
        var bad = uuidLength < 0 ? new WireCell() : new WireCell { UuidValue = ByteString.CopyFrom(new byte[uuidLength]) };
        var row = new WireRow { LogicalTypeName = "motor.widget", Cells = { WireCellClientCodec.Encode(EveryKind[0]), bad } };

        Assert.Equal("NXS_WIRE", ResultAssert.FailCode(WireCellClientCodec.DecodeRow(row)));
        // The bad row sits in the second batch, after an empty one, so the failure must surface
        // from a later batch.
        Assert.Equal("NXS_WIRE", ResultAssert.FailCode(WireSpecClientCodec.DecodeBatches([new WireRowBatch(), new WireRowBatch { Rows = { row } }])));
    }

    [Fact]
    public void Specs_encode_their_fields()
    {
        var where = new LorrovexRowFilterSpec(2, -5, 9);
        var wireWhere = new WireRowFilterSpec { FieldOrdinal = 2, MinInclusive = -5, MaxInclusive = 9 };

        Assert.Equal(wireWhere, WireSpecClientCodec.EncodeFilter(where));
        Assert.Equal(wireWhere, WireSpecClientCodec.EncodeRowCountSpec(new LorrovexRowCountSpec(where)).Where);
        Assert.Equal(new WireBulkDeletePredicate { LogicalTypeName = "t", Where = wireWhere },
            WireSpecClientCodec.EncodeBulkDeletePredicate(new LorrovexBulkDeletePredicate("t", where)));
        Assert.Equal(new WireIndexSeekSpec { FieldOrdinal = 1, Key = new WireCell { Utf8StringValue = "k" } },
            WireSpecClientCodec.EncodeIndexSeek(new LorrovexIndexSeekSpec(1, LorrovexCellValue.Utf8String("k"))));
        Assert.Equal(3, WireSpecClientCodec.EncodeStreamOptions(new LorrovexRowStreamOptions(3)).BatchSize);
    }

    [Fact]
    public void DecodeBatches_keeps_the_batches_and_their_rows_in_order()
    {
        WireRow Row(int key) => new() { LogicalTypeName = "t", Cells = { WireCellClientCodec.Encode(LorrovexCellValue.Int32(key)) } };

        var batches = ResultAssert.Ok(WireSpecClientCodec.DecodeBatches(
            [new WireRowBatch { Rows = { Row(1), Row(2) } }, new WireRowBatch { Rows = { Row(3) } }]));

        // Each batch is joined into a string of its first-cell keys. Expecting "1,2" then "3"
        // checks both the order of batches and the order of rows within a batch.
        Assert.Equal(["1,2", "3"], batches.Select(batch => string.Join(",", batch.Rows.Select(row => row.Cells[0].AsInt32))));
    }
}
