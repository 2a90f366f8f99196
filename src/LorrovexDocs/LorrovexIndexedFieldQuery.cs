namespace LorrovexDocs;

/// <summary>
/// A query over an indexed field, on canonical keys: <c>"s:" + text</c> for a JSON string,
/// <c>"n:i:" + int64</c> for an Int64.
/// </summary>
public abstract record LorrovexIndexedFieldQuery
{
    public static LorrovexIndexedFieldQuery EqualToJsonString(string text) =>
        new LorrovexIndexedFieldEqualsValueQuery("s:" + text);
}

public sealed record LorrovexIndexedFieldEqualsValueQuery(string Value) : LorrovexIndexedFieldQuery;

public sealed record LorrovexIndexedFieldRangeQuery(string MinInclusive, string MaxExclusive) : LorrovexIndexedFieldQuery;
