/*
 * Drives the document-side clients end to end against one shared in-process gRPC server: a
 * database-bound view port, the full document database API, its notice streams and change feed,
 * the journal tail reader and chunked multi-get. Each test connects through NexusWireClientFactory
 * with a URI naming an engine and a database, and picks a database name of its own so tests
 * sharing the server fixture do not see each other's documents. Port and factory calls return
 * Result, unwrapped by ResultAssert.Ok or checked by code with ResultAssert.FailCode, while the
 * document database methods return plain values and throw. Seen<T> turns the observable notice
 * streams into blocking reads plus a completion task.
 */
namespace Lorrovex.Nexus.Wire.Clients.Tests;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Lorrovex.Nexus.Wire.Contracts;
using Lorrovex.Nexus.Wire.V1;
using LorrovexDocs;

/// <summary>Jobs 3, 6, 7 and 11 against the stand-in, through NexusWireClientFactory.</summary>
[Collection(StandInCollection.Name)]
public sealed class DocumentJobTests(StandInServer server)
{
    [Fact]
    public void Job3_the_view_port_writes_reads_and_queries_its_bound_database()
    {
        // The port is bound to the database named in its URI; every call still names a database,
        // and any other name is refused with NXS_VIEW.
        using var port = ResultAssert.Ok(NexusWireClientFactory.ConnectDocumentWirePort(server.Uri("document", "view")));

        // EnsureCollection creates people with a city index and a seed document p0, so with p1 and
        // p2 there are three documents; inserting p2 a second time fails, while Upsert and Replace
        // of existing ids do not.
        ResultAssert.Ok(port.EnsureCollection("view", "people", ["city"], "p0", """{"city":"Oslo"}"""));
        ResultAssert.Ok(port.UpsertDocument("view", "people", "p1", """{"city":"Rome"}"""));
        ResultAssert.Ok(port.InsertDocument("view", "people", "p2", """{"city":"Oslo"}"""));
        Assert.Equal("ALREADY_EXISTS", ResultAssert.FailCode(port.InsertDocument("view", "people", "p2", "{}")));
        ResultAssert.Ok(port.ReplaceDocument("view", "people", "p1", """{"city":"Oslo","n":2}"""));

        Assert.Equal("""{"city":"Oslo","n":2}""", ResultAssert.Ok(port.GetDocumentJson("view", "people", "p1")));
        // The capitalised View must still reach the bound database for this assertion to hold.
        Assert.Equal("""{"city":"Oslo"}"""u8.ToArray(), ResultAssert.Ok(port.GetDocumentUtf8("View", "people", "p2"))!.Value.ToArray());
        Assert.Null(ResultAssert.Ok(port.GetDocumentJson("view", "people", "p9")));
        // Skip 1, take 5 over the ids p0, p1, p2 leaves p1 and p2.
        Assert.Equal(["p1", "p2"], ResultAssert.Ok(port.ListDocumentIds("view", "people", 1, 5)));
        // After the replace three documents are in Oslo: p0, p1 and p2.
        Assert.Equal(3, ResultAssert.Ok(port.CountBySecondaryIndex("view", "people", "city", "Oslo")));
        Assert.Equal(["p0", "p1", "p2"], ResultAssert.Ok(port.FindDocumentIdsBySecondaryIndexEquality("view", "people", "city", "Oslo")));

        var catalog = ResultAssert.Ok(port.GetDatabaseCollections("view"));
        Assert.Equal(("view", "people", 3, "city"),
            (catalog.DatabaseName, catalog.Collections[0].CollectionName, catalog.Collections[0].DocumentCount, catalog.Collections[0].Indexes[0].FieldName));
        // Skip 1, take 1 yields p1 alone, while the total still counts all three documents.
        var page = ResultAssert.Ok(port.GetCollectionDocuments("view", "people", 1, 1, null));
        Assert.Equal(("view", 3L, "p1"), (page.DatabaseName, page.TotalDocumentCount, page.Documents.Single().DocumentId));
        // Of the three Oslo documents only p1 carries an n field, and it is the single match
        // expected.
        var query = ResultAssert.Ok(port.QueryCollectionDocuments("view", "people", 0, 5, "\"n\"", "city", "Oslo"));
        Assert.Equal("p1", query.Documents.Single().DocumentId);

        ResultAssert.Ok(port.DeleteDocument("view", "people", "p2"));
        Assert.Equal("NOT_FOUND", ResultAssert.FailCode(port.DeleteDocument("view", "people", "p2")));
        Assert.Equal("NXS_VIEW", ResultAssert.FailCode(port.ListDocumentIds("other", "people", 0, 5)));
        // A URI naming the graph engine is refused by the document port factory with the same
        // code.
        Assert.Equal("NXS_VIEW", ResultAssert.FailCode(NexusWireClientFactory.ConnectDocumentWirePort(server.Uri("graph", "view"))));
    }

    [Fact]
    public void Job6_the_document_database_serves_collections_indexes_batches_epochs_and_metadata()
    {
        using var db = ResultAssert.Ok(NexusWireClientFactory.ConnectDocumentDatabase(server.Uri("document", "orders")));
        var orders = db.GetCollection("orders");
        // The same collection also serves the key-value interface, used below for Put, Exists and
        // key ranges.
        var keys = (ILorrovexKeyValueCollection)orders;

        orders.Insert("o1", Json("""{"status":"open","total":10}"""));
        orders.InsertMany([new("o2", """{"status":"open","total":5}"""u8.ToArray()), new("o3", """{"status":"done","total":7}"""u8.ToArray())]);
        // InsertNew makes its own id; the prefix and range counts below show that this id does not
        // start with o.
        var o4 = orders.InsertNew(Json("""{"status":"done","total":1}"""));
        orders.Replace("o3", Json("""{"status":"done","total":8}"""));
        keys.Put("o1", Json("""{"status":"open","total":11}"""));
        keys.Put("o0", Json("""{"status":"gone"}"""));
        orders.Delete("o0");
        // o2's total goes 5 to 8; o1 is 11 after the Put and o3 is 8 after the Replace, the
        // numbers the index queries below depend on.
        orders.IncrementField("o2", "total", 3);
        orders.SetScalarField("o2", "paid", true);

        // The duplicate o1, the empty id and the missing o9 are dropped, so each found document
        // comes back once.
        Assert.Equal(["o1", "o2"], orders.TryGetManyUtf8ById(["o1", "o2", "o1", "", "o9"]).Select(e => e.DocumentId));
        Assert.Equal((true, false), (keys.Exists("o2"), keys.Exists("o0")));
        Assert.Equal(["o2", "o3"], keys.EnumerateDocumentIdsInKeyRange("o2", "o4"));
        Assert.Equal(3, orders.CountDocumentIdsInKeyRange("o1", "o9"));
        Assert.Equal(["o1", "o2", "o3"], orders.EnumerateDocumentIdsWithPrefix("o"));
        // Descending from o1 with no upper bound, skip 0 take 2, gives o3 then o2.
        Assert.Equal(["o3", "o2"], orders.EnumerateDocumentIdsInKeyRangeDescending("o1", null, 0, 2));
        Assert.True(orders.TryGetInt64FieldsById("o2", ["total", "status"], out var ints));
        Assert.Equal(8, ints.Single(i => i.Key == "total").Value);
        Assert.True(orders.TryGetFieldsById("o2", ["status", "paid", "total"], out var fields));
        // Each field keeps its JSON type: a string, a boolean, and the number as a long.
        Assert.Equal<object>(["open", true, 8L], new[] { "status", "paid", "total" }.Select(f => fields[f].Value));

        db.RegisterSecondaryIndex("orders", "status");
        db.RegisterTypedInt64Index("orders", "total");
        db.RegisterCompoundIndex("orders", "status", "total", sortDescending: true);
        var open = LorrovexIndexedFieldQuery.EqualToJsonString("open");
        Assert.Equal(["o1", "o2"], db.FindBySecondaryIndex("orders", "status", open));
        // Totals are o1 11, o2 8, o3 8 and the InsertNew document 1; the range from 5 to 9 matches
        // only o2 and o3.
        Assert.Equal(2, db.CountBySecondaryIndex("orders", "total", new LorrovexIndexedFieldRangeQuery("n:i:5", "n:i:9")));
        // Of the open documents o1 (11) and o2 (8), only o2 has total 8.
        Assert.Equal(1, db.CountBySecondaryIndexAndField("orders", "status", open, "total", new LorrovexIndexedFieldEqualsValueQuery("n:i:8")));
        // Open totals summed: 11 + 8 = 19.
        Assert.Equal(19, db.SumInt64FieldBySecondaryIndex("orders", "status", open, "total"));
        // Passing true puts 11 before 8, so o1 comes first.
        Assert.Equal(["o1", "o2"], db.FindSecondaryIndexIdsOrderedByInt64Field("orders", "status", open, "total", true, 0, 5));
        // paid has no registered index, so the lookup throws.
        Assert.Throws<InvalidOperationException>(() => db.FindBySecondaryIndex("orders", "paid", open));

        using var batch = db.BeginWriteBatch();
        batch.UpsertUtf8("orders", "o5", """{"total":1}"""u8.ToArray());
        batch.IncrementField("orders", "o5", "total", 2);
        batch.Delete("orders", o4);
        // The batch counts as one commit: o5 ends at 1 + 2 = 3 and the InsertNew document is gone.
        batch.Commit();
        // The epoch keeps the state at its start, so the later replace of o5 and the new o6 stay
        // out of it.
        using var epoch = db.BeginReadEpoch();
        orders.Replace("o5", Json("""{"total":4}"""));
        orders.Insert("o6", Json("{}"));
        Assert.Equal(3, epoch.GetCollection("orders").TryGetById("o5")!.Value.GetProperty("total").GetInt64());
        Assert.Equal(["o1", "o2", "o3", "o5"], epoch.GetCollection("orders").EnumerateDocumentIds());

        db.AdvanceSchemaVersion(2);
        var catalog = db.GetCatalogSnapshot();
        // Five documents remain: o1, o2, o3, o5 and o6.
        Assert.Equal((2u, 5), (catalog.SchemaVersion, catalog.Collections.Single().DocumentCount));
        // Index names come back in ordinal order, the compound one written as status,-total for
        // its descending second field.
        Assert.Equal(["status", "status,-total", "total"], catalog.Collections.Single().Indexes.Select(i => i.IndexName));
        Assert.Equal(["orders"], db.EnumerateCollectionNames());
        Assert.True(db.GetOnDiskFootprint().PrimaryFileLengthBytes > 0);
        // Twelve commits: nine single writes before the batch, the batch itself, then the replace
        // of o5 and the insert of o6; index registrations and the schema advance add no line.
        Assert.Equal(12, db.GetJournalSidecarLineCount());
        Assert.Equal(db.GetRecentCommitDurations()[^1], db.LastCommitDuration);
        db.CompactStorage();
        // After compaction the sequence footprint still ends at 12.
        Assert.Equal(new LorrovexOnDiskSequenceFootprint(12, null, 12), db.GetOnDiskSequenceFootprint());
        // While quiesced the snapshot pins sequence 12, writes throw and a second quiesce is
        // refused until TryResumeAfterBackup.
        Assert.True(db.TryQuiesceForBackup(out var snapshot) && db.IsBackupQuiesced);
        Assert.Equal(12UL, snapshot.LastCommittedSequence);
        Assert.Throws<InvalidOperationException>(() => orders.Delete("o6"));
        Assert.False(db.TryQuiesceForBackup(out _));
        Assert.True(db.TryResumeAfterBackup());
        orders.Delete("o6");
    }

    [Fact]
    public async Task Job7_writes_and_compactions_reach_the_notice_streams_and_the_change_feed()
    {
        // No using here: the database is disposed at the end, only after the server is seen to end
        // the feed call.
        var db = ResultAssert.Ok(NexusWireClientFactory.ConnectDocumentDatabase(server.Uri("document", "notices")));
        var commits = new Seen<LorrovexDocsCommitNotice>();
        var journal = new Seen<LorrovexJournalReplicationCommitNotice>();
        var persisted = new Seen<LorrovexPersistenceNotice>();
        var compactions = new Seen<LorrovexStorageCompactionNotice>();
        // All four subscriptions are kept so that disposing them can be checked to complete each
        // stream.
        IDisposable[] subscriptions = [db.CommittedDurableWrites.Subscribe(commits), db.JournalCommits.Subscribe(journal),
            db.PersistenceNotices.Subscribe(persisted), db.StorageCompactionCompleted.Subscribe(compactions)];
        var scratch = db.GetCollection("scratch");
        // A fresh Guid id lets Write run any number of times inside Seen.After without an insert
        // conflict.
        void Write() => scratch.Insert(Guid.NewGuid().ToString(), Json("{}"));

        // After repeats the write until a notice shows, because a stream that starts on its own
        // may miss the first writes.
        var commit = commits.After(Write);
        Assert.Equal(1, commit.OperationCount);
        var line = journal.After(Write);
        Assert.True(line.NewSequence > 0 && line.JournalLineLengthBytes > 0);
        Assert.Equal("JOURNAL_APPENDED", persisted.After(Write).Code);
        // The compaction notice carries the same last committed sequence that the live footprint
        // reports.
        Assert.Equal(db.GetOnDiskSequenceFootprint().LiveLastCommittedSequence, compactions.After(db.CompactStorage).LastCommittedSequence);
        foreach (var subscription in subscriptions)
        {
            subscription.Dispose();
        }

        // Each stream must end through OnCompleted, not OnError, once its subscription is
        // disposed; the 10-second wait keeps a stuck stream from hanging the run.
        Assert.Equal<Exception?>([null, null, null, null],
            await Task.WhenAll(commits.Ended, journal.Ended, persisted.Ended, compactions.Ended).WaitAsync(TimeSpan.FromSeconds(10)));

        var feed = db.GetCollection("feed");
        feed.Insert("a", Json("{}"));
        feed.Replace("a", Json("""{"x":1}"""));
        feed.Delete("a");
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var changes = new List<DocumentChangeFeedEvent>();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(async () =>
        {
            // The three writes to a were made before subscribing and still arrive first; the
            // insert of b on the third event shows new writes reaching an open feed, and
            // cancelling on the fourth ends the loop with OperationCanceledException.
            await foreach (var change in db.SubscribeChangeFeedAsync("feed", pollInterval: TimeSpan.FromMilliseconds(20), cancellationToken: cancel.Token))
            {
                changes.Add(change);
                if (changes.Count == 3)
                {
                    feed.Insert("b", Json("{}"));
                }
                else if (changes.Count == 4)
                {
                    cancel.Cancel();
                }
            }
        });

        Assert.Equal(["insert a", "replace a", "delete a", "insert b"], changes.Select(c => $"{c.Operation} {c.DocumentId}"));
        Assert.True(changes[3].TimestampUtc > DateTimeOffset.UtcNow.AddMinutes(-1));

        // Breaking out of the feed, with no cancel, ends the server's call while the channel stays open.
        var feedEnded = new TaskCompletionSource();
        // Server request activities mark when the gRPC call stops; sampling with AllData makes
        // those activities exist for the callback to see.
        using var requests = new ActivityListener
        {
            ShouldListenTo = source => source.Name == "Microsoft.AspNetCore",
            Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllData,
            ActivityStopped = a => { if (a.GetTagItem("grpc.method") is string m && m.EndsWith("/SubscribeChangeFeed")) feedEnded.TrySetResult(); },
        };
        // Registered before the feed opens so the stop of its request is not missed.
        ActivitySource.AddActivityListener(requests);
        await foreach (var change in db.SubscribeChangeFeedAsync("feed"))
        {
            break;
        }

        await feedEnded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Disposed only after the server saw the call end, so that end cannot have come from
        // closing the channel.
        db.Dispose();
    }

    [Fact]
    public async Task Job11_the_journal_tail_reads_the_commits_of_earlier_writes()
    {
        var uri = server.Uri("document", "journal");
        // Three commits: insert a is 1, the two-document InsertMany is 2, delete a is 3.
        var j = ResultAssert.Ok(NexusWireClientFactory.ConnectDocumentDatabase(uri)).GetCollection("j");
        j.Insert("a", Json("{}"));
        j.InsertMany([new("b", "{}"u8.ToArray()), new("c", "{}"u8.ToArray())]);
        j.Delete("a");

        // The journal reader is built by hand over its own channel to the same URI, apart from the
        // database client.
        var channel = ResultAssert.Ok(NexusWireClientFactory.ConnectChannel(ResultAssert.Ok(NexusWireClientFactory.ValidateUri(uri))));
        using var log = new GrpcRemoteJournalReplicationLog(new NexusDocumentReplicationService.NexusDocumentReplicationServiceClient(channel), channel);

        // Reading from sequence 2 returns 2 and 3, so the start is inclusive.
        var commits = ResultAssert.Ok(await log.ReadCommitsAsync(2, 10));

        Assert.Equal([2UL, 3UL], commits.Select(c => c.Sequence));
        // A raw journal line is JSON whose ops array lists each operation's op and id, two of them
        // for the InsertMany.
        Assert.Equal(["insert b", "insert c"], JsonDocument.Parse(commits[0].RawLineUtf8).RootElement.GetProperty("ops").EnumerateArray()
            .Select(op => $"{op.GetProperty("op").GetString()} {op.GetProperty("id").GetString()}"));
        Assert.Contains("\"delete\"", Encoding.UTF8.GetString(commits[1].RawLineUtf8));
        // Starting past the last sequence 3 gives an empty list rather than an error.
        Assert.Empty(ResultAssert.Ok(await log.ReadCommitsAsync(4, 10)));
    }

    [Fact]
    public async Task GetMany_sends_more_ids_than_a_chunk_and_gathers_every_chunk()
    {
        var db = ResultAssert.Ok(NexusWireClientFactory.ConnectDocumentDatabase(server.Uri("document", "many")));
        // 1300 ids d0000 to d1299, zero-padded so their ordinal order matches insertion order.
        var ids = Enumerable.Range(0, 1300).Select(i => $"d{i:D4}").ToArray();
        db.GetCollection("many").InsertMany([.. ids.Select(id => new LorrovexCollectionUtf8Entry(id, "{}"u8.ToArray()))]);

        // A duplicate d0000 and a missing id are appended; the result must still equal the 1300
        // ids once each and in order, gathered across every chunk.
        var found = await db.GetCollection("many").TryGetManyUtf8ByIdAsync([.. ids, "d0000", "nope"]);

        Assert.Equal(ids, found.Select(e => e.DocumentId));
    }

    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    /// <summary>Notices as an observer sees them.</summary>
    sealed class Seen<T> : IObserver<T>
    {
        /// <summary>
        /// Filled by OnNext on the stream's side and drained by After on the test thread.
        /// </summary>
        readonly BlockingCollection<T> _notices = [];
        /// <summary>
        /// TrySetResult keeps only the first ending, whether completion or error.
        /// </summary>
        readonly TaskCompletionSource<Exception?> _end = new();

        /// <summary>Null once the stream completes; the error when it fails.</summary>
        public Task<Exception?> Ended => _end.Task;

        /// <summary>The first notice seen after <paramref name="act"/>, repeated until the stream, which starts on its own, shows one.</summary>
        public T After(Action act)
        {
            // Up to 50 rounds of act plus a 200 ms wait, about 10 seconds before giving up.
            for (var attempt = 0; attempt < 50; attempt++)
            {
                act();
                // Takes the oldest queued notice, which may stem from an earlier round's act.
                if (_notices.TryTake(out var notice, 200))
                {
                    return notice;
                }
            }

            throw new TimeoutException("no notice");
        }

        public void OnNext(T value) => _notices.Add(value);

        public void OnError(Exception error) => _end.TrySetResult(error);

        public void OnCompleted() => _end.TrySetResult(null);
    }
}
