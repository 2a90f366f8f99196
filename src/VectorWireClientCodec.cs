/*
 * Maps vector payload, sparse vector and filter DTOs to their protobuf messages and back. Null
 * DTOs map to null messages. Values and sparse terms are copied field by field. Filters recurse
 * through their children so a nested tree keeps its shape.
 */
using Lorrovex.Nexus.Abstractions;
using Lorrovex.Nexus.Wire.V1;

namespace Lorrovex.Nexus.Wire.Clients;

internal static class VectorWireClientCodec
{
    internal static PayloadDocument? ToProto(VectorPayloadDocument? dto)
    {
        if (dto is null)
        {
            return null;
        }

        var doc = new PayloadDocument();
        foreach (var (name, value) in dto.Fields)
        {
            // Fields are added in the DTO's enumeration order, and each value goes through the
            // value mapping below.
            doc.Fields.Add(new PayloadField { Name = name, Value = ToProto(value) });
        }

        return doc;
    }

    /// <summary>
    /// A null string becomes empty because protobuf string fields do not accept null; the other
    /// members are copied whatever the kind.
    /// </summary>
    internal static PayloadValue ToProto(VectorPayloadValue dto) =>
        new()
        {
            Kind = dto.Kind,
            Utf8String = dto.Utf8String ?? string.Empty,
            I64 = dto.I64,
            F64 = dto.F64,
            Boolean = dto.Boolean
        };

    internal static SparseVector? ToProto(VectorSparseVector? dto)
    {
        if (dto is null)
        {
            return null;
        }

        var proto = new SparseVector();
        foreach (var term in dto.Terms)
        {
            proto.Terms.Add(new SparseTerm { Term = term.Term, Weight = term.Weight });
        }

        return proto;
    }

    internal static PayloadFilter? ToProto(VectorPayloadFilter? dto)
    {
        if (dto is null)
        {
            return null;
        }

        // Each filter subtype sets both a kind string and its matching message, and a subtype not
        // listed here yields null.
        return dto switch
        {
            VectorPayloadEqFilter eq => new PayloadFilter
            {
                Kind = "eq",
                Eq = new PayloadEqFilter { Field = eq.Field, Value = ToProto(eq.Value) }
            },
            VectorPayloadInFilter inFilter => new PayloadFilter
            {
                Kind = "in",
                In = new PayloadInFilter
                {
                    Field = inFilter.Field,
                    Values = { inFilter.Values.Select(ToProto) }
                }
            },
            VectorPayloadAndFilter andFilter => new PayloadFilter
            {
                Kind = "and",
                And = new PayloadAndFilter
                {
                    Children = { andFilter.Children.Select(ToProto) }
                }
            },
            VectorPayloadOrFilter orFilter => new PayloadFilter
            {
                Kind = "or",
                Or = new PayloadOrFilter
                {
                    Children = { orFilter.Children.Select(ToProto) }
                }
            },
            VectorPayloadNotFilter notFilter => new PayloadFilter
            {
                Kind = "not",
                Not = new PayloadNotFilter { Child = ToProto(notFilter.Child) }
            },
            _ => null
        };
    }

    internal static VectorPayloadDocument? ToDto(PayloadDocument? proto)
    {
        if (proto is null)
        {
            return null;
        }

        // Names are compared ordinally, so "a" and "A" are separate keys, and a repeated name
        // makes ToDictionary throw.
        var fields = proto.Fields.ToDictionary(
            f => f.Name,
            f => ToDto(f.Value),
            StringComparer.Ordinal);
        return new VectorPayloadDocument(fields);
    }

    /// <summary>
    /// The string is kept only when the kind is utf8string in any casing; for other kinds it comes
    /// back null, which undoes the empty string that ToProto writes.
    /// </summary>
    internal static VectorPayloadValue ToDto(PayloadValue proto) =>
        new VectorPayloadValue(
            proto.Kind,
            string.Equals(proto.Kind, "utf8string", StringComparison.OrdinalIgnoreCase)
                ? proto.Utf8String
                : null,
            proto.I64,
            proto.F64,
            proto.Boolean);

    internal static VectorSparseVector? ToDto(SparseVector? proto)
    {
        if (proto is null)
        {
            return null;
        }

        // Terms keep their order and are copied one by one into a new list.
        return new VectorSparseVector(proto.Terms
            .Select(t => new VectorSparseTerm(t.Term, t.Weight))
            .ToList());
    }
}
