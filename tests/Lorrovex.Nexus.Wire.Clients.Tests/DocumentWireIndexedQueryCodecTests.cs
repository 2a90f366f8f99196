/*
 * Checks how DocumentWireIndexedQueryCodec.ToWire maps indexed-field queries onto the wire
 * message's oneof: s: keys become JSON string equality, n:i: keys become int64 equality or an
 * int64 range, and other keys or query subtypes throw InvalidOperationException with an NXS_WIRE
 * message.
 */
namespace Lorrovex.Nexus.Wire.Clients.Tests;

using Lorrovex.Nexus.Wire.V1;
using LorrovexDocs;
using Kind = Lorrovex.Nexus.Wire.V1.DocumentIndexedFieldQueryWire.KindOneofCase;

/// <summary>How DocumentWireIndexedQueryCodec turns canonical keys into the wire query's oneof.</summary>
public sealed class DocumentWireIndexedQueryCodecTests
{
    /// <summary>
    /// Only the leading s: is removed, so a string that looks like an int key, such as n:i:5, stays
    /// a string.
    /// </summary>
    [Theory]
    [InlineData("s:open", Kind.EqualToJsonString, "open")]
    [InlineData("s:n:i:5", Kind.EqualToJsonString, "n:i:5")]
    [InlineData("n:i:-42", Kind.EqualToInt64, "-42")]
    public void Equality_is_on_a_json_string_or_an_int64(string canonicalKey, Kind kind, string value)
    {
        var wire = DocumentWireIndexedQueryCodec.ToWire(new LorrovexIndexedFieldEqualsValueQuery(canonicalKey));

        Assert.Equal(kind, wire.KindCase);
        // The int64 case is compared through its decimal text, here -42.
        Assert.Equal(value, kind == Kind.EqualToInt64 ? wire.EqualToInt64.ToString() : wire.EqualToJsonString);
    }

    [Fact]
    public void EqualToJsonString_and_a_range_reach_the_wire()
    {
        Assert.Equal("open", DocumentWireIndexedQueryCodec.ToWire(LorrovexIndexedFieldQuery.EqualToJsonString("open")).EqualToJsonString);

        var range = DocumentWireIndexedQueryCodec.ToWire(new LorrovexIndexedFieldRangeQuery("n:i:1", "n:i:10")).RangeInt64;

        // The range's two keys land in MinInclusive and MaxExclusive, 1 and 10.
        Assert.Equal((1L, 10L), (range.MinInclusive, range.MaxExclusive));
    }

    /// <summary>
    /// An equality key whose n:i: tail is not a number counts as unsupported, while a range with a
    /// string key or an empty number is an invalid int64 key.
    /// </summary>
    public static TheoryData<LorrovexIndexedFieldQuery, string> Refused => new()
    {
        { new LorrovexIndexedFieldEqualsValueQuery("b:true"), "NXS_WIRE: unsupported indexed field equality query" },
        { new LorrovexIndexedFieldEqualsValueQuery("n:i:ten"), "NXS_WIRE: unsupported indexed field equality query" },
        { new LorrovexIndexedFieldRangeQuery("s:a", "n:i:1"), "NXS_WIRE: invalid int64 canonical key" },
        { new LorrovexIndexedFieldRangeQuery("n:i:1", "n:i:"), "NXS_WIRE: invalid int64 canonical key" },
        { new OtherQuery(), "NXS_WIRE: unsupported indexed field query" },
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void Other_keys_and_forms_are_refused(LorrovexIndexedFieldQuery query, string message) =>
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => DocumentWireIndexedQueryCodec.ToWire(query)).Message);

    /// <summary>
    /// A subtype the codec does not know, so it reaches the general refusal.
    /// </summary>
    public sealed record OtherQuery : LorrovexIndexedFieldQuery;
}
