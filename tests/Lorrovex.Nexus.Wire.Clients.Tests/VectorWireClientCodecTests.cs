/*
 * Checks the static conversions between client-side vector DTOs and wire protobuf messages, called
 * directly through the using-static import. Null passes through as null in both directions.
 * Payload values round-trip with the string kept only for one kind. Filter trees keep each node's
 * kind and nesting. Payload documents refuse a repeated field name.
 */
namespace Lorrovex.Nexus.Wire.Clients.Tests;

using Lorrovex.Nexus.Abstractions;
using Lorrovex.Nexus.Wire.V1;
using static Lorrovex.Nexus.Wire.Clients.VectorWireClientCodec;

/// <summary>The rules of VectorWireClientCodec, which every vector payload, sparse vector and filter crosses.</summary>
public sealed class VectorWireClientCodecTests
{
    static readonly VectorPayloadValue Red = new("utf8string", "red", 0, 0, false);

    [Fact]
    public void Null_maps_to_null_both_ways()
    {
        Assert.Null(ToProto((VectorPayloadDocument?)null));
        Assert.Null(ToProto((VectorSparseVector?)null));
        Assert.Null(ToProto((VectorPayloadFilter?)null));
        Assert.Null(ToDto((PayloadDocument?)null));
        Assert.Null(ToDto((SparseVector?)null));
    }

    [Theory]
    [InlineData("utf8string", "x")]
    [InlineData("UTF8String", "x")]
    [InlineData("i64", null)]
    public void The_string_comes_back_only_for_the_utf8string_kind(string kind, string? expected)
    {
        // The value makes a full round trip. The data shows the kind check ignoring case, since
        // "UTF8String" still returns "x", while the kind text comes back as given. For i64 the
        // string is dropped, but the number and boolean slots survive.
        var value = ToDto(ToProto(new VectorPayloadValue(kind, "x", 7, 1.5, true)));
        Assert.Equal((kind, expected, 7L, 1.5, true), (value.Kind, value.Utf8String, value.I64, value.F64, value.Boolean));
    }

    [Fact]
    public void Filters_keep_their_kind_and_nesting()
    {
        // The tree is and(eq, or(in, not(eq))). Each proto node carries a Kind string plus a
        // sub-message of the same name, and the assertions walk those sub-messages.
        var filter = ToProto(new VectorPayloadAndFilter(
        [
            new VectorPayloadEqFilter("color", Red),
            new VectorPayloadOrFilter([new VectorPayloadInFilter("size", [Red, Red]), new VectorPayloadNotFilter(new VectorPayloadEqFilter("x", Red))]),
        ]))!;

        Assert.Equal("and", filter.Kind);
        var (eq, or) = (filter.And.Children[0], filter.And.Children[1]);
        Assert.Equal(("eq", "color", "red"), (eq.Kind, eq.Eq.Field, eq.Eq.Value.Utf8String));
        Assert.Equal("or", or.Kind);
        var (inFilter, not) = (or.Or.Children[0], or.Or.Children[1]);
        Assert.Equal(("in", "size", 2), (inFilter.Kind, inFilter.In.Field, inFilter.In.Values.Count));
        Assert.Equal(("not", "eq", "x"), (not.Kind, not.Not.Child.Kind, not.Not.Child.Eq.Field));
    }

    [Fact]
    public void Field_names_are_case_sensitive_and_a_repeated_one_is_refused()
    {
        // "a" and "A" count as two fields. A repeated name throws ArgumentException instead of one
        // value replacing the other.
        Assert.Equal(2, ToDto(Document("a", "A"))!.Fields.Count);
        Assert.Throws<ArgumentException>(() => ToDto(Document("a", "a")));
    }

    /// <summary>
    /// Every field gets the same converted Red value, so only the names vary between documents.
    /// </summary>
    static PayloadDocument Document(params string[] names) =>
        new() { Fields = { names.Select(n => new PayloadField { Name = n, Value = ToProto(Red) }) } };
}
