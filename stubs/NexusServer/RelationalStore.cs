// Part of the stand-in for the Nexus server: the relational rows of one database, in memory.
namespace Lorrovex.Nexus.StandIn;

using System.Collections.Immutable;
using Google.Protobuf;
using LorrovexWire;
using Tables = System.Collections.Immutable.ImmutableDictionary<string, System.Collections.Immutable.ImmutableList<LorrovexWire.WireRow>>;

/// <summary>
/// Rows per logical type name, each row its cells, keyed by its first cell, in the order they were
/// inserted. The tables are immutable values, so a read snapshot is the tables as at its begin.
/// </summary>
public sealed class RelationalStore
{
    readonly object _gate = new();
    readonly Dictionary<ulong, Tables> _snapshots = [];
    // There is no compaction, so a deleted row stays in physical storage as a tombstone.
    readonly Dictionary<string, long> _tombstones = [];
    readonly List<byte[]> _frames = [];
    Tables _tables = Tables.Empty;
    ulong _lastSnapshotId;

    /// <summary>Every type as the latest commit holds it.</summary>
    public Tables Latest
    {
        get
        {
            lock (_gate)
            {
                return _tables;
            }
        }
    }

    public ulong BeginSnapshot()
    {
        lock (_gate)
        {
            _snapshots[++_lastSnapshotId] = _tables;
            return _lastSnapshotId;
        }
    }

    public void ReleaseSnapshot(ulong snapshotTxnId)
    {
        lock (_gate)
        {
            if (!_snapshots.Remove(snapshotTxnId))
            {
                throw WireFault.NotFound($"read snapshot {snapshotTxnId}");
            }
        }
    }

    /// <summary>The rows of a type as a snapshot sees them; snapshot 0 reads the latest commit.</summary>
    public ImmutableList<WireRow> Rows(ulong snapshotTxnId, string logicalTypeName)
    {
        lock (_gate)
        {
            var tables = snapshotTxnId == 0 ? _tables
                : _snapshots.TryGetValue(snapshotTxnId, out var seen) ? seen
                : throw WireFault.NotFound($"read snapshot {snapshotTxnId}");
            return tables.TryGetValue(logicalTypeName, out var rows) ? rows : throw WireFault.NotFound($"logical type '{logicalTypeName}'");
        }
    }

    /// <summary>Live rows and tombstones.</summary>
    public long PhysicalRowCount(string logicalTypeName)
    {
        lock (_gate)
        {
            return Rows(0, logicalTypeName).Count + _tombstones.GetValueOrDefault(logicalTypeName);
        }
    }

    /// <summary>
    /// Applies an edit to one type's rows: all of it, or nothing when it throws. An edit that
    /// changes rows appends one frame to the replication log. Only an edit that may insert
    /// (<paramref name="creates"/>) reaches a type that is not held yet.
    /// </summary>
    public T Write<T>(string logicalTypeName, bool creates, Func<RowEdit, T> edit)
    {
        lock (_gate)
        {
            if (!_tables.TryGetValue(logicalTypeName, out var rows) && !creates)
            {
                throw WireFault.NotFound($"logical type '{logicalTypeName}'");
            }

            var change = new RowEdit(logicalTypeName, rows ?? []);
            var result = edit(change);
            if (change.Deletes.Rows.Count + change.Puts.Rows.Count > 0)
            {
                _tables = _tables.SetItem(logicalTypeName, change.Rows);
                _tombstones[logicalTypeName] = _tombstones.GetValueOrDefault(logicalTypeName) + change.Deletes.Rows.Count;
                _frames.Add(change.Frame());
            }

            return result;
        }
    }

    /// <summary>
    /// The frames from a sequence on (the first frame is 1) while they fit in the byte budget; the
    /// first frame always goes, so that a frame larger than the budget does not stall the tail.
    /// </summary>
    public (ulong First, List<byte[]> Frames) FramesFrom(ulong fromInclusive, int maxBytes)
    {
        lock (_gate)
        {
            var first = Math.Max(fromInclusive, 1UL);
            List<byte[]> frames = [];
            long bytes = 0;
            for (var sequence = first; sequence <= (ulong)_frames.Count; sequence++)
            {
                var frame = _frames[(int)sequence - 1];
                if (frames.Count > 0 && bytes + frame.Length > maxBytes)
                {
                    break;
                }

                frames.Add(frame);
                bytes += frame.Length;
            }

            return (first, frames);
        }
    }
}

/// <summary>One write's changes to the rows of a type, and the frame that logs them.</summary>
public sealed class RowEdit(string logicalTypeName, ImmutableList<WireRow> rows)
{
    public ImmutableList<WireRow> Rows { get; private set; } = rows;

    internal WireRowBatch Deletes { get; } = new();

    internal WireRowBatch Puts { get; } = new();

    public int IndexOf(WireCell key) => Rows.FindIndex(row => row.Cells[0].Equals(key));

    public WireRow Find(WireCell key) =>
        IndexOf(key) is var index and >= 0 ? Rows[index] : throw WireFault.NotFound($"row {key} of '{logicalTypeName}'");

    public void Insert(IEnumerable<WireCell> cells)
    {
        var row = NewRow(cells);
        if (IndexOf(row.Cells[0]) >= 0)
        {
            throw new WireFault("ALREADY_EXISTS", $"row {row.Cells[0]} of '{logicalTypeName}' is already held");
        }

        Rows = Rows.Add(row);
        Puts.Rows.Add(row);
    }

    /// <summary>Replaces the row that has the same key; false when none has.</summary>
    public bool Replace(IEnumerable<WireCell> cells)
    {
        var row = NewRow(cells);
        var index = IndexOf(row.Cells[0]);
        if (index < 0)
        {
            return false;
        }

        Rows = Rows.SetItem(index, row);
        Puts.Rows.Add(row);
        return true;
    }

    public bool Delete(WireCell key)
    {
        var index = IndexOf(key);
        if (index < 0)
        {
            return false;
        }

        Deletes.Rows.Add(Rows[index]);
        Rows = Rows.RemoveAt(index);
        return true;
    }

    public int DeleteWhere(Func<WireRow, bool> keeps) => Rows.Where(keeps).ToList().Count(row => Delete(row.Cells[0]));

    /// <summary>
    /// A frame is the rows that the write removed, then the rows it put (inserted or replaced, as
    /// they now stand), each a length-delimited WireRowBatch; replaying one applies them in that
    /// order. A batch of frames is the frames one after another.
    /// </summary>
    internal byte[] Frame()
    {
        using var bytes = new MemoryStream();
        Deletes.WriteDelimitedTo(bytes);
        Puts.WriteDelimitedTo(bytes);
        return bytes.ToArray();
    }

    /// <summary>Every stored row has a key cell, and every cell a value that decodes.</summary>
    WireRow NewRow(IEnumerable<WireCell> cells)
    {
        var row = new WireRow { LogicalTypeName = logicalTypeName, Cells = { cells } };
        if (row.Cells.Count == 0 || row.Cells.Any(cell => cell.ValueCase == WireCell.ValueOneofCase.None
            || (cell.ValueCase == WireCell.ValueOneofCase.UuidValue && cell.UuidValue.Length != 16)))
        {
            throw WireFault.Invalid($"a '{logicalTypeName}' row needs a key cell and cells that decode");
        }

        return row;
    }
}
