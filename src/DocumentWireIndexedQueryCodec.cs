/*
 * Translates indexed-field queries into their protobuf form by reading the type prefix of each
 * canonical key. Equality keys starting "s:" become a JSON-string match, and keys starting "n:i:"
 * become an int64 match. Range queries need int64 keys at both ends. Any other query type or key
 * shape throws InvalidOperationException.
 */
namespace Lorrovex.Nexus.Wire.Clients;

using System;
using System.Globalization;
using LorrovexDocs;
using Lorrovex.Nexus.Wire.V1;

/// <summary>Parses curated indexed-field query prefixes into protobuf oneof variants.</summary>
internal static class DocumentWireIndexedQueryCodec
{
    internal static DocumentIndexedFieldQueryWire ToWire(LorrovexIndexedFieldQuery query) =>
        query switch
        {
            LorrovexIndexedFieldEqualsValueQuery equalsQuery => ToEqualsWire(equalsQuery),
            LorrovexIndexedFieldRangeQuery rangeQuery => new DocumentIndexedFieldQueryWire
            {
                RangeInt64 = new DocumentIndexedFieldInt64RangeWire
                {
                    MinInclusive = ParseCanonicalInt64(rangeQuery.MinInclusive),
                    MaxExclusive = ParseCanonicalInt64(rangeQuery.MaxExclusive),
                },
            },
            _ => throw new InvalidOperationException("NXS_WIRE: unsupported indexed field query"),
        };

    static DocumentIndexedFieldQueryWire ToEqualsWire(LorrovexIndexedFieldEqualsValueQuery equalsQuery)
    {
        // The string prefix is tried first, so "s:42" stays the text "42" and is never read as an
        // integer.
        if (TryParseCanonicalJsonString(equalsQuery.Value, out var json))
        {
            return new DocumentIndexedFieldQueryWire { EqualToJsonString = json };
        }

        if (TryParseCanonicalInt64(equalsQuery.Value, out var int64))
        {
            return new DocumentIndexedFieldQueryWire { EqualToInt64 = int64 };
        }

        throw new InvalidOperationException("NXS_WIRE: unsupported indexed field equality query");
    }

    static bool TryParseCanonicalJsonString(string? canonicalKey, out string text)
    {
        text = string.Empty;

        if (canonicalKey is null || !canonicalKey.StartsWith("s:", StringComparison.Ordinal))
        {
            return false;
        }

        // Drops the two-character prefix: "s:abc" yields "abc", and "s:" yields an empty string.
        text = canonicalKey[2..];

        return true;
    }

    static bool TryParseCanonicalInt64(string? canonicalKey, out long value)
    {
        value = 0;

        if (canonicalKey is null || !canonicalKey.StartsWith("n:i:", StringComparison.Ordinal))
        {
            return false;
        }

        // Parses after the four-character prefix with invariant culture, allowing a sign and
        // surrounding whitespace: "n:i:-7" yields -7, while "n:i:1.5" or a value beyond long's
        // range fails.
        return long.TryParse(
            canonicalKey.AsSpan(4),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out value);
    }

    static long ParseCanonicalInt64(string? canonicalKey)
    {
        if (!TryParseCanonicalInt64(canonicalKey, out var value))
        {
            throw new InvalidOperationException("NXS_WIRE: invalid int64 canonical key");
        }

        return value;
    }
}
