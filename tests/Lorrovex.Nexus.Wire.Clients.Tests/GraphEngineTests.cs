/*
 * Exercises NexusRemoteGraphEngine over the shared server: writing vertices, edges and label
 * schemas, counting, traversal and native algorithms, Cypher, Gremlin and SPARQL queries, server
 * error codes, and the ambient graph name. Every call names its database, and each test uses names
 * of its own so state does not cross tests. Calls return Result, unwrapped by ResultAssert.Ok or
 * checked by code with ResultAssert.FailCode.
 */
namespace Lorrovex.Nexus.Wire.Clients.Tests;

using Lorrovex.Nexus.Abstractions;

/// <summary>Job 8: the graph engine, against the stand-in. Each test writes its own databases.</summary>
[Collection(StandInCollection.Name)]
public sealed class GraphEngineTests(StandInServer server)
{
    /// <summary>
    /// The URI names database db, yet the calls below each pass their own database name.
    /// </summary>
    NexusRemoteGraphEngine Connect() => ResultAssert.Ok(NexusWireClientFactory.ConnectGraphEngine(server.Uri("graph", "db")));

    [Fact]
    public void Graph_written_to_one_database_is_counted_searched_and_queried_there_only()
    {
        using var graph = Connect();
        const string db = "social";
        ResultAssert.Ok(graph.RegisterLabel(db, "Person"));
        ResultAssert.Ok(graph.RegisterEdgeType(db, "KNOWS"));
        // Each write returns a transaction number, and later writes return larger ones.
        var firstTxn = ResultAssert.Ok(graph.UpsertVertexCells(db, 1, ["Person"], [new("name", "string", "Ada")]));
        ResultAssert.Ok(graph.UpsertVertex(db, 2, ["Person"]));
        ResultAssert.Ok(graph.UpsertVertex(db, 3, ["Person"]));
        ResultAssert.Ok(graph.UpsertEdge(db, 1, 2, "KNOWS"));
        var lastTxn = ResultAssert.Ok(graph.UpsertEdge(db, 2, 3, "KNOWS"));

        Assert.True(lastTxn > firstTxn);
        Assert.Equal((3, 2L), (ResultAssert.Ok(graph.CountVertices(db)), ResultAssert.Ok(graph.CountEdges(db))));
        // A database never written counts zero, so the writes stayed in social.
        Assert.Equal((0, 0L), (ResultAssert.Ok(graph.CountVertices("social-other")), ResultAssert.Ok(graph.CountEdges("social-other"))));

        // Depth 1 from vertex 1 along KNOWS reaches only 2; vertex 3 is two hops away.
        var near = ResultAssert.Ok(graph.BreadthFirst(db, 1, 1, "KNOWS"));
        Assert.Equal(new ulong[] { 1, 2 }, near.VisitOrder);
        Assert.Equal(1, near.DistanceByVertex[2]);
        var path = ResultAssert.Ok(graph.ExecuteNativeAlgo(db, new GraphNativeAlgoRequest("shortest_path", 1, 3, null, null)));
        // Column 1 of each row holds a vertex id along the path 1, 2, 3.
        Assert.Equal(new[] { "1", "2", "3" }, path.Rows.Select(row => row[1]));

        var definition = new GraphLabelSchemaDefinition([new("name", "string", false, true)], 0, [new(true, ["name"])]);
        ResultAssert.Ok(graph.PutLabelSchema(db, "Person", definition));
        var schema = ResultAssert.Ok(graph.GetLabelSchema(db, "Person"));
        // The first schema put leaves the label at schema version 1.
        Assert.Equal((1u, true), (schema.SchemaVersion, schema.HasSchema));
        Assert.Equal(new GraphLabelSchemaField("name", "string", 0, false, true, true), Assert.Single(schema.Fields));

        // Columns are vertex_id and then the cell name; vertices 2 and 3 still count as rows
        // though they have no name.
        var people = ResultAssert.Ok(graph.ExecuteCypher(db, "MATCH (p:Person) RETURN p"));
        Assert.Equal(new[] { "vertex_id", "name" }, people.Columns);
        Assert.Equal(new[] { "1", "Ada" }, people.Rows[0]);
        Assert.Equal(3, people.Rows.Count);
    }

    /// <summary>Each kind of answer (status only, detail, schema, query, native) passes the server's code on.</summary>
    [Fact]
    public void A_non_OK_status_fails_with_the_server_code()
    {
        using var graph = Connect();
        const string db = "refusals";
        ResultAssert.Ok(graph.RegisterLabel(db, "Person"));
        // Carries 7 where the accepted definition carried 0 and has no constraint list, and is
        // refused with FAILED_PRECONDITION.
        var staleSchema = new GraphLabelSchemaDefinition([new("name", "string", false, true)], 7, null);

        Assert.Equal("ALREADY_EXISTS", ResultAssert.FailCode(graph.RegisterLabel(db, "Person")));
        Assert.Equal("NOT_FOUND", ResultAssert.FailCode(graph.GetVertex(db, 42, null)));
        Assert.Equal("FAILED_PRECONDITION", ResultAssert.FailCode(graph.PutLabelSchema(db, "Person", staleSchema)));
        Assert.Equal("INVALID_ARGUMENT", ResultAssert.FailCode(graph.ExecuteGremlin(db, "g.V()")));
        Assert.Equal("NOT_FOUND", ResultAssert.FailCode(graph.ExecuteNativeAlgo(db, new GraphNativeAlgoRequest("bfs", 42, null, null, null))));
    }

    /// <summary>A value sent as null travels as empty (the wire has no null string); a missing one comes back null.</summary>
    [Theory]
    [InlineData("cypher", "MATCH (c:City) RETURN c")]
    [InlineData("gremlin", "g.V().hasLabel('City')")]
    [InlineData("sparql", "SELECT ?c WHERE { ?c a :City }")]
    public void Query_rows_hold_null_where_a_vertex_has_no_value(string language, string text)
    {
        using var graph = Connect();
        // A database per language keeps the theory cases apart.
        var db = "cities-" + language;
        ResultAssert.Ok(graph.RegisterLabel(db, "City"));
        // zip is sent as null and so stored as empty; vertex 2 gets no cells at all.
        ResultAssert.Ok(graph.UpsertVertexCells(db, 1, ["City"], [new("name", "string", "Oslo"), new("zip", "string", null)]));
        ResultAssert.Ok(graph.UpsertVertex(db, 2, ["City"]));

        var rows = ResultAssert.Ok(language switch
        {
            "cypher" => graph.ExecuteCypher(db, text),
            "gremlin" => graph.ExecuteGremlin(db, text),
            _ => graph.ExecuteSparql(db, text),
        });

        Assert.Equal(new[] { "vertex_id", "name", "zip" }, rows.Columns);
        Assert.Equal(new[] { "1", "Oslo", "" }, rows.Rows[0]);
        // Vertex 2 has neither cell, so both read null, unlike zip's empty string on vertex 1.
        Assert.Equal(new[] { "2", null, null }, rows.Rows[1]);
    }

    /// <summary>A call's database must not outlive it, whether the call succeeds, is refused or throws.</summary>
    [Fact]
    public void The_ambient_graph_is_restored_after_a_call_and_after_a_failing_one()
    {
        using var graph = Connect();
        // A distinct outer name makes any leak of a call's database show.
        NexusActiveDatabase.CurrentGraph = "outer";
        try
        {
            ResultAssert.Ok(graph.CountVertices("ambient"));
            Assert.Equal("outer", NexusActiveDatabase.CurrentGraph);

            Assert.Equal("NOT_FOUND", ResultAssert.FailCode(graph.DeleteVertex("ambient", 1)));
            Assert.Equal("outer", NexusActiveDatabase.CurrentGraph);

            // A token cancelled in advance makes the call throw instead of returning a Result.
            Assert.Throws<OperationCanceledException>(() =>
                graph.ExecuteCypher("ambient", "MATCH (n:Person) RETURN n", new CancellationToken(canceled: true)));
            Assert.Equal("outer", NexusActiveDatabase.CurrentGraph);
        }
        finally
        {
            // Cleared so the outer name does not carry into later tests.
            NexusActiveDatabase.CurrentGraph = string.Empty;
        }
    }
}
