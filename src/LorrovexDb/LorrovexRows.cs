using System.Collections.Immutable;

namespace LorrovexDb;

public enum LorrovexCellKind
{
    Int32,
    Utf8String,
    Uuid,
}

/// <summary>One cell of a row: a 32-bit integer, a UTF-8 string or a UUID.</summary>
public readonly record struct LorrovexCellValue
{
    private LorrovexCellValue(LorrovexCellKind kind, int asInt32, string? asUtf8String, Guid asUuid)
    {
        Kind = kind;
        AsInt32 = asInt32;
        AsUtf8String = asUtf8String;
        AsUuid = asUuid;
    }

    public LorrovexCellKind Kind { get; }

    public int AsInt32 { get; }

    public string? AsUtf8String { get; }

    public Guid AsUuid { get; }

    public static LorrovexCellValue Int32(int value) => new(LorrovexCellKind.Int32, value, null, default);

    public static LorrovexCellValue Utf8String(string value) => new(LorrovexCellKind.Utf8String, 0, value, default);

    public static LorrovexCellValue Uuid(Guid value) => new(LorrovexCellKind.Uuid, 0, null, value);
}

/// <summary>A row of a logical type; its first cell is its primary key.</summary>
public sealed record LorrovexRowRecord(string LogicalTypeName, ImmutableArray<LorrovexCellValue> Cells);

public sealed record LorrovexRowBatch(ImmutableArray<LorrovexRowRecord> Rows);

/// <summary>Frames of the replication log from <see cref="FirstFrameSequenceInclusive"/> to <see cref="LastFrameSequenceInclusive"/>, encoded one after another.</summary>
public sealed record LorrovexReplicationFrameBatch(
    ulong FirstFrameSequenceInclusive,
    ulong LastFrameSequenceInclusive,
    int FrameCount,
    ReadOnlyMemory<byte> EncodedFrames);
