namespace Lorrovex.Nexus.Abstractions;

/// <summary>The graph engine plane of a Nexus server.</summary>
public interface IGraphEngineWirePort;

public sealed record GraphDatabaseCatalogSnapshot(
    string DatabaseName,
    ulong LastCommittedTxnId,
    int AliveVertexCount,
    long AliveEdgeCount,
    IReadOnlyList<string> Labels,
    IReadOnlyList<string> EdgeTypes);

/// <summary>The vertices a breadth-first search reached, in visit order, with their distance from the start.</summary>
public sealed record GraphNeighborhoodSnapshot(
    ulong StartVertexId,
    IReadOnlyList<ulong> VisitOrder,
    IReadOnlyDictionary<ulong, int> DistanceByVertex);

public sealed record GraphVertexListEntry(ulong VertexId, IReadOnlyList<string> LabelNames);

public sealed record GraphVertexListSnapshot(
    string DatabaseName,
    string LabelName,
    int TotalMatching,
    int Skip,
    int Limit,
    IReadOnlyList<GraphVertexListEntry> Vertices);

public sealed record GraphEdgeListEntry(ulong SourceVertexId, ulong TargetVertexId, string EdgeTypeName);

public sealed record GraphEdgeListSnapshot(
    string DatabaseName,
    string EdgeTypeName,
    int TotalMatching,
    int Skip,
    int Limit,
    IReadOnlyList<GraphEdgeListEntry> Edges);

public sealed record GraphLabelSchemaField(string Name, string WireType, ushort Ordinal, bool Nullable, bool IsPrimaryKey, bool Indexed);

public sealed record GraphLabelSchemaIndex(bool IsUnique, IReadOnlyList<ushort> FieldOrdinals);

public sealed record GraphLabelSchemaSnapshot(
    string DatabaseName,
    string LabelName,
    uint SchemaVersion,
    bool HasSchema,
    IReadOnlyList<GraphLabelSchemaField> Fields,
    IReadOnlyList<GraphLabelSchemaIndex> Indexes,
    string? NativePreview);

public sealed record GraphEdgeSchemaSnapshot(
    string DatabaseName,
    string EdgeTypeName,
    uint SchemaVersion,
    bool HasSchema,
    IReadOnlyList<GraphLabelSchemaField> Fields,
    IReadOnlyList<GraphLabelSchemaIndex> Indexes,
    string? NativePreview);

/// <summary>
/// A label or edge schema to put. With <paramref name="ExpectedSchemaVersion"/> the put holds only
/// while the schema is still at that version.
/// </summary>
public sealed record GraphLabelSchemaDefinition(
    IReadOnlyList<GraphLabelSchemaFieldDefinition> Fields,
    uint? ExpectedSchemaVersion,
    IReadOnlyList<GraphLabelSchemaIndexDefinition>? Indexes);

public sealed record GraphLabelSchemaFieldDefinition(string Name, string WireType, bool Nullable, bool IsPrimaryKey);

public sealed record GraphLabelSchemaIndexDefinition(bool IsUnique, IReadOnlyList<string> FieldNames);

/// <summary>A property of a vertex or edge: its name, wire type and value as text.</summary>
public sealed record GraphPropertyCellValue(string Name, string WireType, string? Value);

public sealed record GraphEdgeDetailSnapshot(
    string DatabaseName,
    ulong SourceVertexId,
    ulong TargetVertexId,
    string EdgeTypeName,
    uint? SchemaVersion,
    IReadOnlyList<GraphPropertyCellValue> Properties);

public sealed record GraphVertexDetailSnapshot(
    string DatabaseName,
    ulong VertexId,
    IReadOnlyList<string> LabelNames,
    string? PrimaryLabel,
    uint? SchemaVersion,
    IReadOnlyList<GraphPropertyCellValue> Properties);

public sealed record GraphVacuumSnapshot(
    int TombstoneVerticesBefore,
    int AliveVertices,
    long AliveEdges,
    bool PreparedSidecarCompacted,
    bool Checkpointed);

/// <summary>A native algorithm run: <paramref name="Mode"/> names the algorithm; unset arguments stay unset.</summary>
public sealed record GraphNativeAlgoRequest(
    string Mode,
    ulong? StartVertexId,
    ulong? TargetVertexId,
    int? MaxDepth,
    string? EdgeTypeName);

/// <summary>Rows of a query or algorithm; a null cell had no value.</summary>
public sealed record GraphTabularQuerySnapshot(
    string Mode,
    long ElapsedMilliseconds,
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<string?>> Rows);
