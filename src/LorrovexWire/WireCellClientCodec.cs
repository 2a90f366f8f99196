/*
 * Converts LorrovexDb cell values to and from the protobuf WireCell, whose value is a oneof of
 * Int32, UTF-8 string and UUID bytes. DecodeRow runs a row through the private Decode one cell at
 * a time and stops at the first cell that yields null.
 */
using System.Collections.Immutable;
using Google.Protobuf;
using Lorrovex.Nexus.Abstractions;
using LorrovexDb;
using Robotico.Result;

namespace LorrovexWire;

/// <summary>Cells and rows between LorrovexDb values and their wire messages.</summary>
public static class WireCellClientCodec
{
    /// <summary>
    /// Any kind other than Utf8String and Uuid falls to the last arm and is written as an Int32.
    /// </summary>
    public static WireCell Encode(LorrovexCellValue cell) => cell.Kind switch
    {
        LorrovexCellKind.Utf8String => new WireCell { Utf8StringValue = cell.AsUtf8String },
        LorrovexCellKind.Uuid => new WireCell { UuidValue = ByteString.CopyFrom(cell.AsUuid.ToByteArray()) },
        _ => new WireCell { Int32Value = cell.AsInt32 },
    };

    /// <summary>Fails on the first cell that has no value or whose UUID is not 16 bytes long.</summary>
    public static Result<LorrovexRowRecord> DecodeRow(WireRow row)
    {
        // Capacity equals the cell count because MoveToImmutable throws unless count and capacity
        // match; the early return below never reaches that call.
        var cells = ImmutableArray.CreateBuilder<LorrovexCellValue>(row.Cells.Count);
        foreach (var cell in row.Cells)
        {
            if (Decode(cell) is not { } value)
            {
                // cells.Count here is the failing cell's zero-based index, so a failing third cell
                // is reported as cell 2.
                return NexusResult.Fail<LorrovexRowRecord>(
                    $"NXS_WIRE: cell {cells.Count} of a '{row.LogicalTypeName}' row does not decode", "NXS_WIRE");
            }

            cells.Add(value);
        }

        return Result.Success(new LorrovexRowRecord(row.LogicalTypeName, cells.MoveToImmutable()));
    }

    /// <summary>
    /// Yields null for an unset oneof and for UUID bytes of any length but 16; for example, 15
    /// bytes give null, which fails the row.
    /// </summary>
    private static LorrovexCellValue? Decode(WireCell cell) => cell.ValueCase switch
    {
        WireCell.ValueOneofCase.Int32Value => LorrovexCellValue.Int32(cell.Int32Value),
        WireCell.ValueOneofCase.Utf8StringValue => LorrovexCellValue.Utf8String(cell.Utf8StringValue),
        WireCell.ValueOneofCase.UuidValue when cell.UuidValue.Length == 16 => LorrovexCellValue.Uuid(new Guid(cell.UuidValue.Span)),
        _ => null,
    };
}
