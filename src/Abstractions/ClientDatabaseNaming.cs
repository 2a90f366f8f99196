namespace Lorrovex.Nexus.Abstractions;

/// <summary>Names under which a client may address the primary database of a plane.</summary>
public static class ClientDatabaseNaming
{
    static readonly string[] PrimaryAliases = ["default", "primary"];

    public static bool IsPrimaryDocumentAlias(string databaseName) => IsPrimaryAlias(databaseName);

    public static bool IsPrimaryRelationalAlias(string databaseName) => IsPrimaryAlias(databaseName);

    static bool IsPrimaryAlias(string databaseName) =>
        PrimaryAliases.Contains(databaseName, StringComparer.OrdinalIgnoreCase);
}
