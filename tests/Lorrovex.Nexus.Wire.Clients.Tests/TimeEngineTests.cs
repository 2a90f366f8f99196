/*
 * Runs NexusRemoteTimeEngine over the shared in-process server. The tests cover series and their
 * samples, event tables with inverted and full-text fields, how status codes and transport
 * failures become error codes, null cells, and which database each call reaches. Each test
 * connects through Connect to the default database URI, then names a database on every call. Key
 * and Text build series keys and utf8 cells.
 */
namespace Lorrovex.Nexus.Wire.Clients.Tests;

using Lorrovex.Nexus.Abstractions;

/// <summary>Job 9: the time-series engine through ConnectTimeEngine, and the rules it rests on.</summary>
[Collection(StandInCollection.Name)]
public sealed class TimeEngineTests(StandInServer server)
{
    [Fact]
    public void Series_samples_and_events_are_found_by_range_last_lookup_and_search()
    {
        using var engine = Connect();
        var id = ResultAssert.Ok(engine.RegisterSeries("metrics", Key("cpu", ("host", "a"), ("zone", "x"))));
        // The same labels in the other order resolve to the same series id.
        Assert.Equal(id, ResultAssert.Ok(engine.RegisterSeries("metrics", Key("cpu", ("zone", "x"), ("host", "a")))));
        ResultAssert.Ok(engine.AppendSample("metrics", id, 10, 1.5));
        ResultAssert.Ok(engine.AppendSampleBatch("metrics", id, [new(20, 2.5), new(30, 3.5)]));

        // A range of 10 to 30 with a limit of 10 returns 10 and 20, so the end timestamp is left
        // out.
        Assert.Equal([10L, 20L], ResultAssert.Ok(engine.QueryRange("metrics", id, 10, 30, 10)).Select(s => s.TimestampUnixNanos));
        // Last returns the newest sample, at 30.
        Assert.Equal(new TimeSampleDto(30, 3.5), ResultAssert.Ok(engine.Last("metrics", id)));

        var table = ResultAssert.Ok(engine.RegisterEventTable("metrics", new TimeEventTableSchemaDto("requests",
        [
            new("route", "utf8", TimeEventFieldIndexKindDto.Inverted),
            new("message", "utf8", TimeEventFieldIndexKindDto.FullText),
        ])));
        var first = ResultAssert.Ok(engine.AppendEvent("metrics", table, 100, [Text("/login"), Text("Disk full on node 7")]));
        var second = ResultAssert.Ok(engine.AppendEvent("metrics", table, 200, [Text("/home"), Text("disk ok")]));

        // An exact lookup of "/login" on field 0, the inverted field, finds only the first event.
        Assert.Equal([first], ResultAssert.Ok(engine.LookupInverted("metrics", table, 0, "/login", 10)).Select(e => e.EventId));
        // "full disk" on field 1 finds both events in order. The second message has "disk" but not
        // "full", so one term is enough to match.
        Assert.Equal([first, second], ResultAssert.Ok(engine.SearchFullText("metrics", table, 1, "full disk", 10)).Select(h => h.EventId));
    }

    [Fact]
    public void A_status_becomes_an_error_of_its_code_and_a_transport_failure_NXS_WIRE()
    {
        using var engine = Connect();
        // No series 99 was registered in this database, so the call fails with NOT_FOUND and the
        // server's message.
        var unknownSeries = engine.AppendSample("errors", 99, 1, 1);
        Assert.True(unknownSeries.IsError(out var error));
        Assert.Equal(("NOT_FOUND", "series 99 not found"), (error.Code, error.Message));

        var table = ResultAssert.Ok(engine.RegisterEventTable("errors", new TimeEventTableSchemaDto("log",
            [new("message", "utf8", TimeEventFieldIndexKindDto.FullText)])));
        // Field 0 of this table is full-text only, so an inverted lookup on it fails with
        // FAILED_PRECONDITION.
        Assert.Equal("FAILED_PRECONDITION", ResultAssert.FailCode(engine.LookupInverted("errors", table, 0, "x", 1)));

        // Connecting to port 1 succeeds without contacting a server. The first call fails at the
        // transport and maps to NXS_WIRE.
        using var unreachable = ResultAssert.Ok(NexusWireClientFactory.ConnectTimeEngine("nexus+time://127.0.0.1:1/db"));
        Assert.Equal("NXS_WIRE", ResultAssert.FailCode(unreachable.Last("errors", 1)));
    }

    [Fact]
    public void Null_cells_come_back_null_and_zero_values_stay_values()
    {
        using var engine = Connect();
        var table = ResultAssert.Ok(engine.RegisterEventTable("cells", new TimeEventTableSchemaDto("t",
            [new("note", "utf8", TimeEventFieldIndexKindDto.None), new("count", "i64", TimeEventFieldIndexKindDto.None)])));
        TimeCellDto nullNote = new("utf8", true, null, null, null, null, null);
        ResultAssert.Ok(engine.AppendEvent("cells", table, 5, [nullNote, new("i64", false, 0, null, null, null, null)]));

        var cells = ResultAssert.Ok(engine.QueryEvents("cells", table, 0, 10, 10)).Single().Cells;
        Assert.Equal(nullNote, cells[0]);
        // The zero comes back as a value with IsNull false, and the unset Utf8 reads back as an
        // empty string rather than null.
        Assert.Equal((false, 0L, ""), (cells[1].IsNull, cells[1].I64, cells[1].Utf8));
    }

    [Fact]
    public void Each_call_reaches_its_database_and_puts_the_ambient_one_back()
    {
        using var engine = Connect();
        // The ambient database is set before the calls to show that each call restores it.
        NexusActiveDatabase.CurrentTime = "outer";
        try
        {
            ResultAssert.Ok(engine.RegisterSeries("tenant-a", Key("up")));
            Assert.Equal("outer", NexusActiveDatabase.CurrentTime);
            Assert.Single(ResultAssert.Ok(engine.ListSeries("tenant-a", 10)));
            // tenant-b has no series, so the registration stayed in tenant-a.
            Assert.Empty(ResultAssert.Ok(engine.ListSeries("tenant-b", 10)));
        }
        finally
        {
            // Reset in finally so later tests do not see the ambient value.
            NexusActiveDatabase.CurrentTime = null;
        }
    }

    NexusRemoteTimeEngine Connect() => ResultAssert.Ok(NexusWireClientFactory.ConnectTimeEngine(server.Uri("time", "default")));

    static TimeSeriesKeyDto Key(string metric, params (string Key, string Value)[] labels) =>
        new(metric, labels.ToDictionary(l => l.Key, l => l.Value));

    static TimeCellDto Text(string value) => new("utf8", false, null, null, value, null, null);
}
