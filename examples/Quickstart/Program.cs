// The library's short example: connects each of the five planes of a Nexus server (or the stand-in),
// writes one thing on each and reads it back.
// Run: NEXUS_WIRE_TLS=bootstrap dotnet run --project examples/Quickstart -- 127.0.0.1:50051
using System.Text.Json;
using Lorrovex.Nexus.Abstractions;
using Lorrovex.Nexus.Wire.Clients;
using LorrovexDb;
using LorrovexDocs;
using Robotico.Result;

// The first argument gives host:port for every plane's URI below; without one, the local default
// is used.
var hostPort = args.Length > 0 ? args[0] : "127.0.0.1:50051";
// A new GUID in "N" format, which is 32 hex digits without hyphens, makes the database name unique
// to this run, so the keys, ids and names written below do not meet data left by an earlier run.
var database = $"quickstart-{Guid.NewGuid():N}";

// Ok throws when the connect fails, so each block runs only with a connected client, and its using
// statement disposes that client before the next plane is tried.
using (var documents = Ok(NexusWireClientFactory.ConnectDocumentDatabase($"nexus+document://{hostPort}/{database}")))
{
    // The cast throws InvalidCastException if the collection is not a key-value collection.
    var notes = (ILorrovexKeyValueCollection)documents.GetCollection("notes");
    notes.Put("n1", JsonDocument.Parse("""{"text":"hello, nexus"}""").RootElement);
    Console.WriteLine($"document:   {notes.Get("n1")}");
}

using (var relational = Ok(NexusRemoteLorrovexRelationalHost.Connect($"nexus+relational://{hostPort}/{database}")))
{
    var transaction = Ok(relational.TryBeginWriteTransaction());
    // The write session is disposed only after the commit has run, which releases it.
    using (transaction.Session)
    {
        // The first cell, Int32 1, is the row's primary key, and it is the key the read below
        // looks up.
        Check(transaction.Session.TryInsertRowUnderWriteLock(transaction.TxnId, "quickstart.greeting",
            [LorrovexCellValue.Int32(1), LorrovexCellValue.Utf8String("hello")]));
        // The commit's persistence barrier is discarded, and the persistence mode is left at its
        // default, Buffered.
        Check(transaction.Session.TryCommitWriteTransactionUnderWriteLock(transaction.TxnId, out _));
    }

    // The read goes through the host once the write session has been released.
    var row = Ok(relational.TryReadRowByPrimaryKeyLatest("quickstart.greeting", LorrovexCellValue.Int32(1)));
    // The cells are read at the positions they were written to: 0 as an Int32 and 1 as a string;
    // the ! asserts the row is not null.
    Console.WriteLine($"relational: {row!.Cells[0].AsInt32} {row.Cells[1].AsUtf8String}");
}

using (var graph = Ok(NexusWireClientFactory.ConnectGraphEngine($"nexus+graph://{hostPort}/{database}")))
{
    Check(graph.RegisterLabel(database, "Person"));
    Ok(graph.UpsertVertex(database, 1, ["Person"]));
    var vertex = Ok(graph.GetVertex(database, 1, null));
    Console.WriteLine($"graph:      vertex {vertex.VertexId} {string.Join(",", vertex.LabelNames)}");
}

using (var time = Ok(NexusWireClientFactory.ConnectTimeEngine($"nexus+time://{hostPort}/{database}")))
{
    // The id that RegisterSeries returns names the series in the append and the read that follow.
    var series = Ok(time.RegisterSeries(database, new TimeSeriesKeyDto("cpu", new Dictionary<string, string> { ["host"] = "a" })));
    Check(time.AppendSample(database, series, 1_000, 0.5));
    Console.WriteLine($"time:       last {Ok(time.Last(database, series))}");
}

using (var vector = Ok(NexusWireClientFactory.ConnectVectorEngine($"nexus+vector://{hostPort}/{database}")))
{
    // 3 is the dimension count, and the three-float point upserted next matches it.
    Ok(vector.RegisterCollection(database, "embeddings", 3, "cosine"));
    Ok(vector.UpsertPoint(database, "embeddings", 7, [0.1f, 0.2f, 0.3f]));
    // The point is fetched by database and id alone, without naming the collection.
    Console.WriteLine($"vector:     point 7 = [{string.Join(", ", Ok(vector.GetPoint(database, 7)).Dense)}]");
}

// Unwraps a successful result; a failure throws InvalidOperationException with the error's
// message, which ends the program.
static T Ok<T>(Result<T> result) =>
    result.IsSuccess(out var value, out var error) ? value : throw new InvalidOperationException(error.Message);

// Does the same as Ok for results that carry no value.
static void Check(Result result)
{
    if (result.IsError(out var error))
    {
        throw new InvalidOperationException(error.Message);
    }
}
