namespace Lorrovex.Nexus.Wire.Clients.Tests;

using Lorrovex.Nexus.Abstractions;

/// <summary>Job 10: the vector engine through ConnectVectorEngine, and its error mapping.</summary>
[Collection(StandInCollection.Name)]
public sealed class VectorEngineTests(StandInServer server)
{
    [Fact]
    public void Filtered_exact_search_finds_the_nearest_matching_points_and_delete_by_filter_removes_them()
    {
        using var engine = Connect();
        ResultAssert.Ok(engine.RegisterCollection("shop", "items", 2, "euclidean"));
        Assert.Equal(4, ResultAssert.Ok(engine.UpsertPoints("shop", "items",
        [
            new(1, [0f, 0f], Color("red"), null),
            new(2, [1f, 0f], Color("blue"), null),
            new(3, [2f, 0f], Color("red"), null),
            new(4, [0.5f, 0f], Color("green"), null),
        ])));

        var redOrGreen = new VectorPayloadInFilter("color", [Text("red"), Text("green")]);
        // The filter keeps points 1 (0,0), 3 (2,0) and 4 (0.5,0), whose Euclidean distances from
        // (0.9,0) are 0.9, 1.1 and 0.4. Taking the top 2 gives 4 then 1, nearest first.
        var hits = ResultAssert.Ok(engine.SearchExact("shop", "items", [0.9f, 0f], 2, redOrGreen));
        Assert.Equal([4UL, 1UL], hits.Select(h => h.PointId));

        var point = ResultAssert.Ok(engine.GetPoint("shop", 3));
        Assert.Equal([2f, 0f], point.Dense);
        Assert.Equal("red", point.Payload!.Fields["color"].Utf8String);

        // Points 1 and 3 are red, so two are deleted and points 2 and 4 remain for the count.
        Assert.Equal(2, ResultAssert.Ok(engine.DeletePointsByFilter("shop", "items", new VectorPayloadEqFilter("color", Text("red")))));
        Assert.Equal(2, ResultAssert.Ok(engine.CountPoints("shop")));
    }

    [Fact]
    public void A_server_error_becomes_an_NXS_WIRE_failure_with_its_detail()
    {
        using var engine = Connect();
        ResultAssert.Ok(engine.RegisterCollection("errors", "c", 2, "cosine"));

        // The collection was registered with 2 dimensions, so a 3-element vector is refused, and
        // the message carries the code as a prefix.
        Assert.True(engine.UpsertPoint("errors", "c", 1, [1f, 2f, 3f]).IsError(out var wrongDimensions));
        Assert.Equal(("NXS_WIRE", "NXS_WIRE: point 1 has 3 dimensions, not 2"), (wrongDimensions.Code, wrongDimensions.Message));
        Assert.True(engine.DeletePoint("errors", 42).IsError(out var missing));
        Assert.Equal(("NXS_WIRE", "NXS_WIRE: point 42 not found"), (missing.Code, missing.Message));
    }

    NexusRemoteVectorEngine Connect() => ResultAssert.Ok(NexusWireClientFactory.ConnectVectorEngine(server.Uri("vector", "shop")));

    /// <summary>
    /// Only the string slot matters for the utf8string kind, so the numeric and boolean slots stay
    /// zero and false.
    /// </summary>
    static VectorPayloadValue Text(string value) => new("utf8string", value, 0, 0, false);

    static VectorPayloadDocument Color(string color) => new(new Dictionary<string, VectorPayloadValue> { ["color"] = Text(color) });
}
