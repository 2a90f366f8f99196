/*
 * Runs the relational clients from NexusWireClientFactory and NexusRemoteLorrovexRelationalHost
 * against the shared in-process server from StandInCollection. Each test puts its own database
 * name in the URI so the tests' data does not mix. The tests cover the wire view port, the
 * engine's write transactions and read snapshots, the remote host with row mutations, and the
 * replication log, whose frames Keys decodes. Widget builds the four-cell rows the host test uses,
 * keyed by their Uuid cell. FailMessage reads the message of a failed result.
 */
namespace Lorrovex.Nexus.Wire.Clients.Tests;

using Lorrovex.Nexus.Abstractions;
using Lorrovex.Nexus.Wire.V1;
using LorrovexDb;
using LorrovexWire;
using Robotico.Result;

/// <summary>Jobs 4, 5 and 11 against the stand-in, and the rules they rest on. Each test has its own database.</summary>
[Collection(StandInCollection.Name)]
public sealed class RelationalJobTests(StandInServer server)
{
    /// <summary>
    /// New Guids on each run, used as the primary keys of the widget rows.
    /// </summary>
    static readonly Guid Bolt = Guid.NewGuid(), Nut = Guid.NewGuid(), Gear = Guid.NewGuid();

    [Fact]
    public void Job4_relational_view_port()
    {
        using var port = ResultAssert.Ok(NexusWireClientFactory.ConnectRelationalWirePort(server.Uri("relational", "view")));
        ResultAssert.Ok(port.InsertInt32Row("ledger.ids", 1));
        Assert.Equal(3, ResultAssert.Ok(port.InsertInt32Rows("ledger.ids", [2, 3, 42])));
        ResultAssert.Ok(port.DeleteInt32Row("ledger.ids", 1));
        // Only 2 exists and 99 does not, so one row is deleted and no error is raised.
        Assert.Equal(1, ResultAssert.Ok(port.DeleteInt32Rows("ledger.ids", [2, 99])));
        // Trace: 1, 2, 3 and 42 were inserted, then 1 and 2 deleted, so 2 rows are visible. The
        // physical count stays at 4, the number of rows inserted.
        Assert.Equal((2L, 4L), (ResultAssert.Ok(port.GetVisibleRowCount("ledger.ids")), ResultAssert.Ok(port.GetCommittedPhysicalRowCount("ledger.ids"))));
        // Two string columns per row. The first value of each row is what GetTableRowByPrimaryKey
        // finds below.
        Assert.Equal(2, ResultAssert.Ok(port.InsertUtf8StringRows("view", "ledger.notes", [["abc", "first"], ["xyz", "second"]])));

        // The database is bound as "view", and asking with "VIEW" is accepted.
        var ledger = Assert.Single(ResultAssert.Ok(port.GetDatabaseSchemas("VIEW")).Schemas);
        Assert.Equal("ledger", ledger.SchemaName);
        Assert.Equal(["ledger.ids", "ledger.notes"], ledger.Tables.Select(table => table.LogicalTypeName));
        // With "SEC" as the last argument only the xyz row comes back. TotalRowCount is 1, and the
        // row's RowIndex is 1.
        var rows = ResultAssert.Ok(port.GetTableRows("view", "ledger", "ledger.notes", 0, 10, "SEC"));
        Assert.Equal((1L, 1L, "xyz"), (rows.TotalRowCount, Assert.Single(rows.Rows).RowIndex, rows.Rows[0].Cells[0].Value));
        var row = ResultAssert.Ok(port.GetTableRowByPrimaryKey("view", "ledger", "ledger.notes", "abc"));
        Assert.Equal(["abc", "first"], row.Cells.Select(cell => cell.Value));

        // The key is given as text; "42" deletes the Int32 row 42 from ledger.ids.
        ResultAssert.Ok(port.DeleteTableRowByPrimaryKey("view", "ledger", "ledger.ids", "42"));
        ResultAssert.Ok(port.DeleteTableRowByPrimaryKey("view", "ledger", "ledger.notes", "abc"));
        // ledger.ids had 3 and 42 visible, so one remains. ledger.notes loses abc and keeps xyz.
        Assert.Equal((1L, 1L), (ResultAssert.Ok(port.GetVisibleRowCount("ledger.ids")), ResultAssert.Ok(port.GetVisibleRowCount("ledger.notes"))));
        // A database name other than the bound one fails with NXS_VIEW.
        Assert.Equal("NXS_VIEW", ResultAssert.FailCode(port.GetDatabaseSchemas("other")));
    }

    [Fact]
    public void Job5_relational_engine()
    {
        using var engine = ResultAssert.Ok(NexusWireClientFactory.ConnectRelationalEngine(server.Uri("relational", "engine")));
        ResultAssert.Ok(engine.InsertInt32Row("shop.ids", 1));
        Assert.Equal(2, ResultAssert.Ok(engine.InsertInt32Rows("shop.ids", [2, 3])));
        ResultAssert.Ok(engine.DeleteInt32Row("shop.ids", 2));
        // 1, 2 and 3 were inserted and 2 deleted, so 2 rows are visible.
        Assert.Equal(2L, ResultAssert.Ok(engine.GetVisibleRowCount("shop.ids")));

        // The row inserted under this TxnId must be committed before a snapshot can see it.
        var transaction = ResultAssert.Ok(engine.TryBeginWriteTransaction());
        ResultAssert.Ok(transaction.Session.TryInsertInt32RowUnderWriteLock(transaction.TxnId, "shop.ids", [4]));
        ResultAssert.Ok(transaction.Session.TryCommitWriteTransactionUnderWriteLock(transaction.TxnId, out _));
        var snapshot = ResultAssert.Ok(engine.TryBeginReadSnapshot());
        // The snapshot begins after the commit, so it sees 1, 3 and 4 in that order.
        Assert.Equal([1, 3, 4], snapshot.Session.MaterializeRowsUnderReadLock("shop.ids", snapshot.SnapshotTxnId).Select(row => row.Cells[0].AsInt32));
    }

    [Fact]
    public void Job5_relational_host()
    {
        var host = ResultAssert.Ok(NexusRemoteLorrovexRelationalHost.Connect(server.Uri("relational", "host")));
        var write = ResultAssert.Ok(host.TryBeginWriteTransaction());
        ResultAssert.Ok(write.Session.TryInsertRowUnderWriteLock(write.TxnId, "motor.widget", Widget(Bolt, "bolt", 3, 10)));
        // The batch insert returns its count. All three widgets are committed together on the next
        // line.
        Assert.Equal(2, ResultAssert.Ok(write.Session.TryInsertRowsUnderWriteLock(write.TxnId, "motor.widget", [Widget(Nut, "nut", 5, 20), Widget(Gear, "gear", 7, 30)])));
        ResultAssert.Ok(write.Session.TryCommitWriteTransactionUnderWriteLock(write.TxnId, out _));

        var snapshot = ResultAssert.Ok(host.TryBeginReadSnapshot());
        var (read, at) = (snapshot.Session, snapshot.SnapshotTxnId);
        Assert.Equal(3, read.MaterializeRowsUnderReadLock("motor.widget", at).Length);
        // A point read by Uuid returns the same four cells that were written.
        Assert.Equal<LorrovexCellValue>(Widget(Bolt, "bolt", 3, 10), ResultAssert.Ok(read.TryReadRowByPrimaryKeyUnderReadLock("motor.widget", LorrovexCellValue.Uuid(Bolt), at)).Cells);
        // Keys asked as gear then nut come back in that order, read by the name in cell 1.
        Assert.Equal(["gear", "nut"], ResultAssert.Ok(read.TryReadRowsByPrimaryKeyUnderReadLock(
            "motor.widget", [LorrovexCellValue.Uuid(Gear), LorrovexCellValue.Uuid(Nut)], at)).Select(row => row.Cells[1].AsUtf8String));
        // The filter new(2, 4, 7) is field 2 between 4 and 7 inclusive. Nut's 5 and gear's 7 match
        // and bolt's 3 does not, so the count is 2.
        Assert.Equal(2L, ResultAssert.Ok(read.TryGetVisibleRowCountUnderReadLock("motor.widget", new LorrovexRowCountSpec(new(2, 4, 7)), at)));
        // The sum over visible rows of cell 2 times cell 3: 3*10 + 5*20 + 7*30 = 340.
        Assert.Equal(3 * 10 + 5 * 20 + 7 * 30L, ResultAssert.Ok(read.TrySumVisibleInt32ColumnProductUnderReadLock("motor.widget", 2, 3, at)));
        // Only nut (5, price 20) has a field-2 value inside 0..6 that is also in {5, 7}. Bolt's 3
        // is not in the set and gear's 7 is outside the range.
        Assert.Equal(20L, ResultAssert.Ok(read.TrySumVisibleInt32ColumnWhereInt32InRangeUnderReadLock("motor.widget", 3, 2, 0, 6, at, 2, new HashSet<int> { 5, 7 })));
        var batches = ResultAssert.Ok(read.TryEnumerateRowBatchesForSnapshot(at, "motor.widget", new LorrovexRowStreamOptions(2), null));
        // A batch size of 2 over three rows gives batches of 2 and 1.
        Assert.Equal([2, 1], batches.Select(batch => batch.Rows.Length));
        read.ReleaseReadSnapshot(at);

        // A read-modify-write on bolt appends "!" to cell 1 and adds 1 to cell 2, giving "bolt!"
        // and 4.
        ResultAssert.Ok(host.TryReadModifyWriteRow("motor.widget", LorrovexCellValue.Uuid(Bolt),
            [NexusRemoteLorrovexRelationalHost.AppendUtf8Mutation(1, "!"), NexusRemoteLorrovexRelationalHost.AddInt32Mutation(2, 1)]));
        var bolt = ResultAssert.Ok(host.TryReadRowByPrimaryKeyLatest("motor.widget", LorrovexCellValue.Uuid(Bolt)));
        Assert.Equal(("bolt!", 4), (bolt!.Cells[1].AsUtf8String, bolt.Cells[2].AsInt32));

        // With the host's channel gone, any call would throw: released sessions make none.
        write.Session.Dispose();
        host.Dispose();
        // The read session was never disposed on its own, yet after host.Dispose it too returns
        // NXS_SESSION_RELEASED. FailMessage checks that text in the message.
        Assert.Equal("NXS_SESSION_RELEASED", FailMessage(read.TryGetVisibleRowCountUnderReadLock("motor.widget", at)));
        Assert.Equal("NXS_SESSION_RELEASED", FailMessage(write.Session.TryDeleteRowUnderWriteLock(write.TxnId, "motor.widget", LorrovexCellValue.Uuid(Bolt))));
    }

    [Fact]
    public async Task Job11_relational_frame_tail()
    {
        var uri = server.Uri("relational", "frames");
        // The using block disposes the engine after its three writes and before the log is read.
        using (var engine = ResultAssert.Ok(NexusWireClientFactory.ConnectRelationalEngine(uri)))
        {
            ResultAssert.Ok(engine.InsertInt32Rows("log.ids", [1, 2]));
            ResultAssert.Ok(engine.DeleteInt32Row("log.ids", 1));
            ResultAssert.Ok(engine.InsertInt32Row("log.ids", 3));
        }

        // A separate channel on the same URI is passed both to the replication client and to the
        // log.
        var channel = ResultAssert.Ok(NexusWireClientFactory.ConnectChannel(ResultAssert.Ok(NexusWireClientFactory.ValidateUri(uri))));
        using var log = new GrpcRemoteReplicationLog(new NexusRelationalReplicationService.NexusRelationalReplicationServiceClient(channel), channel);

        // With arguments 0, 0 all three frames come back, sequences 1 to 3, one per write call.
        var all = ResultAssert.Ok(await log.ReadFramesAsync(0, 0));
        Assert.Equal((1UL, 3UL, 3), (all.FirstFrameSequenceInclusive, all.LastFrameSequenceInclusive, all.FrameCount));
        using var frames = new MemoryStream(all.EncodedFrames.ToArray());
        // A frame is the rows removed, then the rows put, each a length-delimited WireRowBatch.
        var decoded = Enumerable.Range(0, 3).Select(_ => (Keys(frames), Keys(frames))).ToArray();
        // In order: inserting 1 and 2 removes nothing, deleting 1 puts nothing, and inserting 3
        // removes nothing.
        Assert.Equal([("", "1,2"), ("1", ""), ("", "3")], decoded);

        // Starting at sequence 2 with 1 returns frame 2 alone.
        var second = ResultAssert.Ok(await log.ReadFramesAsync(2, 1));
        Assert.Equal((2UL, 2UL, 1), (second.FirstFrameSequenceInclusive, second.LastFrameSequenceInclusive, second.FrameCount));
        // Starting past the last sequence returns no frames and no bytes instead of failing.
        var past = ResultAssert.Ok(await log.ReadFramesAsync(4, 0));
        Assert.Equal((0, 0), (past.FrameCount, past.EncodedFrames.Length));
    }

    [Fact]
    public void A_read_snapshot_keeps_its_view_after_a_later_write()
    {
        using var engine = ResultAssert.Ok(NexusWireClientFactory.ConnectRelationalEngine(server.Uri("relational", "snap")));
        ResultAssert.Ok(engine.InsertInt32Row("snap.ids", 1));
        var snapshot = ResultAssert.Ok(engine.TryBeginReadSnapshot());
        // This write comes after the snapshot began.
        ResultAssert.Ok(engine.InsertInt32Row("snap.ids", 2));

        var read = snapshot.Session;
        // Only row 1 exists as of the snapshot.
        Assert.Single(read.MaterializeRowsUnderReadLock("snap.ids", snapshot.SnapshotTxnId));
        // Point reads with snapshot 0 stay on the session's snapshot; the plain count reads the latest.
        Assert.Equal("NOT_FOUND", ResultAssert.FailCode(read.TryReadRowByPrimaryKeyUnderReadLock("snap.ids", LorrovexCellValue.Int32(2), 0)));
        Assert.Equal(2L, ResultAssert.Ok(read.TryGetVisibleRowCountUnderReadLock("snap.ids", 0)));
        read.ReleaseReadSnapshot(snapshot.SnapshotTxnId);

        // A snapshot begun after the second insert sees both rows.
        var later = ResultAssert.Ok(engine.TryBeginReadSnapshot());
        Assert.Equal(2, later.Session.MaterializeRowsUnderReadLock("snap.ids", later.SnapshotTxnId).Length);
    }

    [Fact]
    public void Failed_calls_carry_their_codes()
    {
        using var engine = ResultAssert.Ok(NexusWireClientFactory.ConnectRelationalEngine(server.Uri("relational", "errors")));
        ResultAssert.Ok(engine.InsertInt32Row("err.ids", 1));

        Assert.Equal("ALREADY_EXISTS", ResultAssert.FailCode(engine.InsertInt32Row("err.ids", 1)));
        Assert.Equal("NOT_FOUND", ResultAssert.FailCode(engine.DeleteInt32Row("err.ids", 2)));
        Assert.Equal("NOT_FOUND", ResultAssert.FailCode(engine.GetVisibleRowCount("err.none")));
        // A new write session with TxnId 1, which no begin call returned, and two values for an
        // Int32 row: the call fails with NXS_WIRE.
        Assert.Equal("NXS_WIRE", ResultAssert.FailCode(engine.CreateWriteSession().TryInsertInt32RowUnderWriteLock(1, "err.ids", [2, 3])));
        // An engine client pointed at a document-plane URI fails with NXS_VIEW, while the host's
        // Connect rejects the same URI with NXS_URI.
        Assert.Equal("NXS_VIEW", ResultAssert.FailCode(NexusRelationalEngineWireClient.Connect(server.Uri("document", "errors"))));
        Assert.Equal("NXS_URI", ResultAssert.FailCode(NexusRemoteLorrovexRelationalHost.Connect(server.Uri("document", "errors"))));
    }

    /// <summary>
    /// An empty bound name accepts any name. Bound "primary" accepts "DEFAULT" through
    /// IsPrimaryRelationalAlias. Other names must match, ignoring case.
    /// </summary>
    [Theory]
    [InlineData("", "anything", true)]
    [InlineData("primary", "DEFAULT", true)]
    [InlineData("Sales", "sales", true)]
    [InlineData("primary", "sales", false)]
    [InlineData("sales", "other", false)]
    public void A_bound_database_accepts_its_name_in_any_case_and_the_primary_aliases(string bound, string asked, bool accepted) =>
        Assert.Equal(accepted, NexusWireRpc.RequireBoundDatabase(bound, asked, ClientDatabaseNaming.IsPrimaryRelationalAlias).IsSuccess());

    static System.Collections.Immutable.ImmutableArray<LorrovexCellValue> Widget(Guid id, string name, int quantity, int price) =>
        [LorrovexCellValue.Uuid(id), LorrovexCellValue.Utf8String(name), LorrovexCellValue.Int32(quantity), LorrovexCellValue.Int32(price)];

    /// <summary>
    /// Parses one length-delimited WireRowBatch from the stream's current position and joins the
    /// Int32 values of cell 0; an empty batch gives "". Each call moves the stream forward, so the
    /// order of calls decides which batch is read.
    /// </summary>
    static string Keys(Stream frames) =>
        string.Join(",", WireRowBatch.Parser.ParseDelimitedFrom(frames).Rows.Select(row => row.Cells[0].Int32Value));

    /// <summary>
    /// Returns "ok" on success, so an unexpected success shows up as a readable mismatch.
    /// </summary>
    static string FailMessage(Result result) => result.IsError(out var error) ? error.Message : "ok";

    static string FailMessage<T>(Result<T> result) => result.IsError(out var error) ? error.Message : "ok";
}
