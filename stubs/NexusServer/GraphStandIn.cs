// Part of the stand-in for the Nexus server: the graph engine plane, in memory, one graph per
// nexus-database header value.
namespace Lorrovex.Nexus.StandIn;

using System.Diagnostics;
using System.Text.RegularExpressions;
using Grpc.Core;
using Lorrovex.Nexus.Wire.V1;

/// <summary>The graph of one database; the service locks it around every read and write.</summary>
sealed class GraphStore
{
    public readonly List<string> Labels = [];
    public readonly List<string> EdgeTypes = [];
    public readonly SortedDictionary<ulong, GraphVertex> Vertices = [];
    public readonly List<GraphEdge> Edges = []; // in write order
    public readonly HashSet<ulong> Tombstones = []; // deleted, not yet vacuumed
    public readonly Dictionary<string, GraphSchema> LabelSchemas = new(StringComparer.Ordinal);
    public readonly Dictionary<string, GraphSchema> EdgeSchemas = new(StringComparer.Ordinal);
    public ulong LastTxnId;
    public ulong CheckpointedTxnId;

    public ulong Commit() => ++LastTxnId;

    public GraphEdge? FindEdge(ulong source, ulong target, string type) =>
        Edges.Find(e => e.Source == source && e.Target == target && e.Type == type);

    /// <summary>
    /// The vertices reached along outgoing edges (of <paramref name="edgeType"/> only, when given),
    /// in visit order, with depth and the vertex each was reached from; neighbours in id order.
    /// </summary>
    public List<(ulong Vertex, int Depth, ulong From)> BreadthFirst(ulong start, int? maxDepth, string? edgeType)
    {
        var reached = new List<(ulong Vertex, int Depth, ulong From)> { (start, 0, start) };
        var seen = new HashSet<ulong> { start };
        for (int i = 0; i < reached.Count; i++)
        {
            var (vertex, depth, _) = reached[i];
            if (depth >= maxDepth)
            {
                continue;
            }

            foreach (var next in Edges.Where(e => e.Source == vertex && (edgeType == null || e.Type == edgeType)).Select(e => e.Target).Order())
            {
                if (seen.Add(next))
                {
                    reached.Add((next, depth + 1, vertex));
                }
            }
        }

        return reached;
    }
}

sealed class GraphVertex
{
    public List<string> Labels = [];
    public readonly List<GraphPropertyCellWire> Cells = [];
}

sealed record GraphEdge(ulong Source, ulong Target, string Type)
{
    public readonly List<GraphPropertyCellWire> Cells = [];
}

/// <summary>A stored label or edge schema; fields carry the ordinal and indexed flag the put assigned.</summary>
sealed record GraphSchema(uint Version, List<GraphLabelSchemaFieldWire> Fields, List<GraphLabelSchemaIndexWire> Indexes)
{
    /// <summary>Plainest reading of a native preview: the stored schema written out as one line.</summary>
    public string Preview(string name) =>
        $"{name}({string.Join(", ", Fields.Select(f => $"{f.Name} {f.WireType}{(f.IsPrimaryKey ? " primary key" : "")}{(f.Nullable ? " null" : " not null")}"))})"
        + string.Concat(Indexes.Select(i => $" {(i.IsUnique ? "unique" : "index")}({string.Join(", ", i.FieldOrdinals.Select(o => Fields[(int)o].Name))})"));
}

sealed class GraphEngineStandIn(PerDatabase<GraphStore> stores) : NexusGraphEngineService.NexusGraphEngineServiceBase
{
    // Plainest reading of the three query languages: only a vertex label is read from the text
    // (Cypher "(n:Label)", Gremlin "hasLabel('Label')", SPARQL "?v a :Label" or "rdf:type"), and the
    // answer is the vertices with that label.
    static readonly Regex CypherLabel = new(@"\(\s*\w*\s*:\s*(\w+)");
    static readonly Regex GremlinLabel = new(@"hasLabel\(\s*['""](\w+)['""]");
    static readonly Regex SparqlLabel = new(@"(?:\sa|rdf:type)\s+(?:\w*:)?(\w+)");

    Task<T> Run<T>(ServerCallContext context, Func<GraphStore, T> body)
    {
        var store = stores.For(context);
        lock (store)
        {
            return Task.FromResult(body(store));
        }
    }

    public override Task<GraphGetCatalogSnapshotResponse> GetCatalogSnapshot(GraphGetCatalogSnapshotRequest request, ServerCallContext context) => Run(context, s => new GraphGetCatalogSnapshotResponse
    {
        Status = WireStatus.Ok(),
        LastCommittedTxnId = s.LastTxnId,
        AliveVertexCount = s.Vertices.Count,
        AliveEdgeCount = s.Edges.Count,
        Labels = { s.Labels.Select(l => new GraphCatalogLabelWire { LabelName = l }) },
        EdgeTypes = { s.EdgeTypes.Select(t => new GraphCatalogEdgeTypeWire { EdgeTypeName = t }) },
    });

    public override Task<GraphTryCountVerticesResponse> TryCountVertices(GraphTryCountVerticesRequest request, ServerCallContext context) =>
        Run(context, s => new GraphTryCountVerticesResponse { Status = WireStatus.Ok(), Count = s.Vertices.Count });

    public override Task<GraphTryCountEdgesResponse> TryCountEdges(GraphTryCountEdgesRequest request, ServerCallContext context) =>
        Run(context, s => new GraphTryCountEdgesResponse { Status = WireStatus.Ok(), Count = s.Edges.Count });

    public override Task<GraphRegisterLabelResponse> RegisterLabel(GraphRegisterLabelRequest request, ServerCallContext context) =>
        Run(context, s => new GraphRegisterLabelResponse { Status = Register(s.Labels, "label", request.LabelName) });

    public override Task<GraphRegisterEdgeTypeResponse> RegisterEdgeType(GraphRegisterEdgeTypeRequest request, ServerCallContext context) =>
        Run(context, s => new GraphRegisterEdgeTypeResponse { Status = Register(s.EdgeTypes, "edge type", request.EdgeTypeName) });

    public override Task<GraphUpsertVertexResponse> UpsertVertex(GraphUpsertVertexRequest request, ServerCallContext context) =>
        Run(context, s => UpsertVertex(s, request.VertexId, request.LabelNames, []));

    public override Task<GraphUpsertVertexResponse> UpsertVertexCells(GraphUpsertVertexCellsRequest request, ServerCallContext context) =>
        Run(context, s => UpsertVertex(s, request.VertexId, request.LabelNames, request.Cells));

    public override Task<GraphDeleteVertexResponse> DeleteVertex(GraphDeleteVertexRequest request, ServerCallContext context) => Run(context, s =>
    {
        if (!s.Vertices.Remove(request.VertexId))
        {
            return new GraphDeleteVertexResponse { Status = NotFound("vertex", request.VertexId) };
        }

        // The vertex leaves a tombstone until a vacuum, and its edges go with it.
        s.Tombstones.Add(request.VertexId);
        s.Edges.RemoveAll(e => e.Source == request.VertexId || e.Target == request.VertexId);
        return new GraphDeleteVertexResponse { Status = WireStatus.Ok(), CommittedTxnId = s.Commit() };
    });

    public override Task<GraphUpsertEdgeResponse> UpsertEdge(GraphUpsertEdgeRequest request, ServerCallContext context) =>
        Run(context, s => UpsertEdge(s, request.SourceVertexId, request.TargetVertexId, request.EdgeTypeName, []));

    public override Task<GraphUpsertEdgeResponse> UpsertEdgeCells(GraphUpsertEdgeCellsRequest request, ServerCallContext context) =>
        Run(context, s => UpsertEdge(s, request.SourceVertexId, request.TargetVertexId, request.EdgeTypeName, request.Cells));

    public override Task<GraphDeleteEdgeResponse> DeleteEdge(GraphDeleteEdgeRequest request, ServerCallContext context) => Run(context, s =>
    {
        var edge = s.FindEdge(request.SourceVertexId, request.TargetVertexId, request.EdgeTypeName);
        if (edge == null)
        {
            return new GraphDeleteEdgeResponse { Status = NotFound("edge", request) };
        }

        s.Edges.Remove(edge);
        return new GraphDeleteEdgeResponse { Status = WireStatus.Ok(), CommittedTxnId = s.Commit() };
    });

    public override Task<GraphGetEdgeResponse> GetEdge(GraphGetEdgeRequest request, ServerCallContext context) => Run(context, s =>
    {
        var edge = s.FindEdge(request.SourceVertexId, request.TargetVertexId, request.EdgeTypeName);
        if (edge == null)
        {
            return new GraphGetEdgeResponse { Status = NotFound("edge", request) };
        }

        var response = new GraphGetEdgeResponse
        {
            Status = WireStatus.Ok(),
            SourceVertexId = edge.Source,
            TargetVertexId = edge.Target,
            EdgeTypeName = edge.Type,
            Properties = { edge.Cells },
        };
        if (s.EdgeSchemas.TryGetValue(edge.Type, out var schema))
        {
            response.SchemaVersion = schema.Version;
        }

        return response;
    });

    /// <summary>The primary label is the one asked for, which the vertex must carry, else its first label.</summary>
    public override Task<GraphGetVertexResponse> GetVertex(GraphGetVertexRequest request, ServerCallContext context) => Run(context, s =>
    {
        if (!s.Vertices.TryGetValue(request.VertexId, out var vertex))
        {
            return new GraphGetVertexResponse { Status = NotFound("vertex", request.VertexId) };
        }

        var primary = request.HasPrimaryLabelName ? request.PrimaryLabelName : vertex.Labels.FirstOrDefault();
        if (primary != null && !vertex.Labels.Contains(primary))
        {
            return new GraphGetVertexResponse { Status = WireStatus.Error("INVALID_ARGUMENT", $"vertex {request.VertexId} has no label '{primary}'") };
        }

        var response = new GraphGetVertexResponse
        {
            Status = WireStatus.Ok(),
            VertexId = request.VertexId,
            LabelNames = { vertex.Labels },
            Properties = { vertex.Cells },
        };
        if (primary != null)
        {
            response.PrimaryLabel = primary;
            if (s.LabelSchemas.TryGetValue(primary, out var schema))
            {
                response.SchemaVersion = schema.Version;
            }
        }

        return response;
    });

    public override Task<GraphBreadthFirstResponse> BreadthFirst(GraphBreadthFirstRequest request, ServerCallContext context) => Run(context, s =>
    {
        if (!s.Vertices.ContainsKey(request.StartVertexId))
        {
            return new GraphBreadthFirstResponse { Status = NotFound("vertex", request.StartVertexId) };
        }

        var reached = s.BreadthFirst(request.StartVertexId, request.HasMaxDepth ? request.MaxDepth : null, request.HasEdgeTypeName ? request.EdgeTypeName : null);
        return new GraphBreadthFirstResponse
        {
            Status = WireStatus.Ok(),
            VisitOrder = { reached.Select(r => r.Vertex) },
            DistanceByVertex = { reached.ToDictionary(r => r.Vertex, r => r.Depth) },
        };
    });

    /// <summary>Negative skip and limit are taken as zero; the answer echoes the values used.</summary>
    public override Task<GraphListVerticesByLabelResponse> ListVerticesByLabel(GraphListVerticesByLabelRequest request, ServerCallContext context) => Run(context, s =>
    {
        if (!s.Labels.Contains(request.LabelName))
        {
            return new GraphListVerticesByLabelResponse { Status = NotFound("label", request.LabelName) };
        }

        var matching = s.Vertices.Where(v => v.Value.Labels.Contains(request.LabelName)).ToList();
        int skip = Math.Max(0, request.Skip), limit = Math.Max(0, request.Limit);
        return new GraphListVerticesByLabelResponse
        {
            Status = WireStatus.Ok(),
            LabelName = request.LabelName,
            TotalMatching = matching.Count,
            Skip = skip,
            Limit = limit,
            Vertices = { matching.Skip(skip).Take(limit).Select(v => new GraphVertexListEntryWire { VertexId = v.Key, LabelNames = { v.Value.Labels } }) },
        };
    });

    public override Task<GraphListEdgesByTypeResponse> ListEdgesByType(GraphListEdgesByTypeRequest request, ServerCallContext context) => Run(context, s =>
    {
        if (!s.EdgeTypes.Contains(request.EdgeTypeName))
        {
            return new GraphListEdgesByTypeResponse { Status = NotFound("edge type", request.EdgeTypeName) };
        }

        var matching = s.Edges.Where(e => e.Type == request.EdgeTypeName).ToList();
        int skip = Math.Max(0, request.Skip), limit = Math.Max(0, request.Limit);
        return new GraphListEdgesByTypeResponse
        {
            Status = WireStatus.Ok(),
            EdgeTypeName = request.EdgeTypeName,
            TotalMatching = matching.Count,
            Skip = skip,
            Limit = limit,
            Edges = { matching.Skip(skip).Take(limit).Select(e => new GraphEdgeListEntryWire { SourceVertexId = e.Source, TargetVertexId = e.Target, EdgeTypeName = e.Type }) },
        };
    });

    public override Task<GraphGetLabelSchemaResponse> GetLabelSchema(GraphGetLabelSchemaRequest request, ServerCallContext context) =>
        Run(context, s => LabelSchema(s, request.LabelName, Known(s.Labels, "label", request.LabelName)));

    public override Task<GraphGetLabelSchemaResponse> PutLabelSchema(GraphPutLabelSchemaRequest request, ServerCallContext context) =>
        Run(context, s => LabelSchema(s, request.LabelName, PutSchema(s.Labels, s.LabelSchemas, "label", request.LabelName, request.Fields, request.HasExpectedSchemaVersion ? request.ExpectedSchemaVersion : null, request.Indexes)));

    public override Task<GraphGetEdgeSchemaResponse> GetEdgeSchema(GraphGetEdgeSchemaRequest request, ServerCallContext context) =>
        Run(context, s => EdgeSchema(s, request.EdgeTypeName, Known(s.EdgeTypes, "edge type", request.EdgeTypeName)));

    public override Task<GraphGetEdgeSchemaResponse> PutEdgeSchema(GraphPutEdgeSchemaRequest request, ServerCallContext context) =>
        Run(context, s => EdgeSchema(s, request.EdgeTypeName, PutSchema(s.EdgeTypes, s.EdgeSchemas, "edge type", request.EdgeTypeName, request.Fields, request.HasExpectedSchemaVersion ? request.ExpectedSchemaVersion : null, request.Indexes)));

    /// <summary>
    /// Drops the tombstones of deleted vertices. Plainest reading of the rest: the stand-in's
    /// sidecar is that tombstone set, compacted when it held any, and a checkpoint takes in the
    /// writes committed since the last one.
    /// </summary>
    public override Task<GraphVacuumResponse> Vacuum(GraphVacuumRequest request, ServerCallContext context) => Run(context, s =>
    {
        var response = new GraphVacuumResponse
        {
            Status = WireStatus.Ok(),
            TombstoneVerticesBefore = s.Tombstones.Count,
            AliveVertices = s.Vertices.Count,
            AliveEdges = s.Edges.Count,
            PreparedSidecarCompacted = s.Tombstones.Count > 0,
            Checkpointed = s.LastTxnId > s.CheckpointedTxnId,
        };
        s.Tombstones.Clear();
        s.CheckpointedTxnId = s.LastTxnId;
        return response;
    });

    /// <summary>
    /// Native algorithms over the stored edges: "bfs" (vertex_id, depth per reached vertex) and
    /// "shortest_path" (step, vertex_id along the fewest-edges path; no rows when none).
    /// </summary>
    public override Task<GraphRunNativeQueryResponse> RunNativeQuery(GraphRunNativeQueryRequest request, ServerCallContext context) => Run(context, s =>
    {
        var clock = Stopwatch.StartNew();
        var response = new GraphRunNativeQueryResponse { Mode = request.Mode };
        if (!request.HasStartVertexId || !s.Vertices.ContainsKey(request.StartVertexId))
        {
            response.Status = request.HasStartVertexId ? NotFound("vertex", request.StartVertexId) : WireStatus.Error("INVALID_ARGUMENT", "a native algorithm needs a start vertex");
            return response;
        }

        var reached = s.BreadthFirst(request.StartVertexId, request.HasMaxDepth ? request.MaxDepth : null, request.HasEdgeTypeName ? request.EdgeTypeName : null);
        switch (request.Mode)
        {
            case "bfs":
                response.Columns.Add(["vertex_id", "depth"]);
                response.Rows.Add(reached.Select(r => Row([r.Vertex.ToString(), r.Depth.ToString()])));
                break;
            case "shortest_path" when request.HasTargetVertexId:
                var from = reached.ToDictionary(r => r.Vertex, r => r.From);
                var path = new List<ulong>();
                if (from.ContainsKey(request.TargetVertexId))
                {
                    path.Add(request.TargetVertexId);
                    while (path[0] != request.StartVertexId)
                    {
                        path.Insert(0, from[path[0]]);
                    }
                }

                response.Columns.Add(["step", "vertex_id"]);
                response.Rows.Add(path.Select((v, i) => Row([i.ToString(), v.ToString()])));
                break;
            default:
                response.Status = WireStatus.Error("INVALID_ARGUMENT", $"unknown native mode '{request.Mode}' or missing target vertex");
                return response;
        }

        response.Status = WireStatus.Ok();
        response.ElapsedMilliseconds = clock.ElapsedMilliseconds;
        return response;
    });

    public override Task<GraphRunCypherQueryResponse> RunCypherQuery(GraphRunCypherQueryRequest request, ServerCallContext context) =>
        Run(context, s => Query(s, "cypher", CypherLabel.Match(request.Cypher)));

    public override Task<GraphRunCypherQueryResponse> RunGremlinQuery(GraphRunGremlinQueryRequest request, ServerCallContext context) =>
        Run(context, s => Query(s, "gremlin", GremlinLabel.Match(request.Gremlin)));

    public override Task<GraphRunCypherQueryResponse> RunSparqlQuery(GraphRunSparqlQueryRequest request, ServerCallContext context) =>
        Run(context, s => Query(s, "sparql", SparqlLabel.Match(request.Sparql)));

    /// <summary>
    /// One row per vertex with the label: vertex_id, then every property those vertices hold, in
    /// first-seen order; a vertex without that property gives a null cell.
    /// </summary>
    static GraphRunCypherQueryResponse Query(GraphStore s, string mode, Match label)
    {
        var clock = Stopwatch.StartNew();
        if (!label.Success)
        {
            return new GraphRunCypherQueryResponse { Mode = mode, Status = WireStatus.Error("INVALID_ARGUMENT", $"the {mode} query names no vertex label") };
        }

        var vertices = s.Vertices.Where(v => v.Value.Labels.Contains(label.Groups[1].Value)).ToList();
        var names = vertices.SelectMany(v => v.Value.Cells).Select(c => c.Name).Distinct().ToList();
        return new GraphRunCypherQueryResponse
        {
            Status = WireStatus.Ok(),
            Mode = mode,
            Columns = { "vertex_id", names },
            Rows = { vertices.Select(v => Row([v.Key.ToString(), .. names.Select(n => v.Value.Cells.Find(c => c.Name == n)?.Value)])) },
            ElapsedMilliseconds = clock.ElapsedMilliseconds,
        };
    }

    static GraphTabularRowWire Row(IReadOnlyList<string?> cells) => new()
    {
        Cells = { cells.Select(c => c ?? string.Empty) },
        CellIsNull = { cells.Select(c => c == null) },
    };

    static GraphUpsertVertexResponse UpsertVertex(GraphStore s, ulong vertexId, IList<string> labels, IList<GraphPropertyCellWire> cells)
    {
        var unknown = labels.FirstOrDefault(l => !s.Labels.Contains(l));
        if (unknown != null)
        {
            return new GraphUpsertVertexResponse { Status = NotFound("label", unknown) };
        }

        if (!s.Vertices.TryGetValue(vertexId, out var vertex))
        {
            s.Vertices[vertexId] = vertex = new GraphVertex();
            s.Tombstones.Remove(vertexId);
        }

        vertex.Labels = labels.Distinct().ToList();
        SetCells(vertex.Cells, cells);
        return new GraphUpsertVertexResponse { Status = WireStatus.Ok(), CommittedTxnId = s.Commit() };
    }

    static GraphUpsertEdgeResponse UpsertEdge(GraphStore s, ulong source, ulong target, string type, IList<GraphPropertyCellWire> cells)
    {
        var missing = !s.EdgeTypes.Contains(type) ? NotFound("edge type", type)
            : !s.Vertices.ContainsKey(source) ? NotFound("vertex", source)
            : !s.Vertices.ContainsKey(target) ? NotFound("vertex", target)
            : null;
        if (missing != null)
        {
            return new GraphUpsertEdgeResponse { Status = missing };
        }

        var edge = s.FindEdge(source, target, type);
        if (edge == null)
        {
            s.Edges.Add(edge = new GraphEdge(source, target, type));
        }

        SetCells(edge.Cells, cells);
        return new GraphUpsertEdgeResponse { Status = WireStatus.Ok(), CommittedTxnId = s.Commit() };
    }

    /// <summary>A cell replaces the one of the same name, else it is added.</summary>
    static void SetCells(List<GraphPropertyCellWire> cells, IList<GraphPropertyCellWire> incoming)
    {
        foreach (var cell in incoming)
        {
            int at = cells.FindIndex(c => c.Name == cell.Name);
            if (at < 0)
            {
                cells.Add(cell);
            }
            else
            {
                cells[at] = cell;
            }
        }
    }

    static NexusStatus Register(List<string> names, string kind, string name)
    {
        if (names.Contains(name))
        {
            return WireStatus.Error("ALREADY_EXISTS", $"{kind} '{name}' is already registered");
        }

        names.Add(name);
        return WireStatus.Ok();
    }

    /// <summary>
    /// Stores a schema at the next version. With an expected version the put holds only while the
    /// schema is at that version (0 before the first put). Fields take their position as ordinal;
    /// a field is indexed when an index names it.
    /// </summary>
    static NexusStatus PutSchema(List<string> names, Dictionary<string, GraphSchema> schemas, string kind, string name,
        IList<GraphPutLabelSchemaFieldWire> fields, uint? expectedVersion, IList<GraphPutLabelSchemaIndexWire> indexes)
    {
        if (!names.Contains(name))
        {
            return NotFound(kind, name);
        }

        uint current = schemas.TryGetValue(name, out var old) ? old.Version : 0;
        if (expectedVersion is { } expected && expected != current)
        {
            return WireStatus.Error("FAILED_PRECONDITION", $"{kind} '{name}' schema is at version {current}, not {expected}");
        }

        var fieldNames = fields.Select(f => f.Name).ToList();
        var indexed = indexes.SelectMany(i => i.FieldNames).ToHashSet();
        if (indexed.FirstOrDefault(n => !fieldNames.Contains(n)) is { } unknown)
        {
            return WireStatus.Error("INVALID_ARGUMENT", $"index field '{unknown}' is not a field of {kind} '{name}'");
        }

        schemas[name] = new GraphSchema(
            current + 1,
            fields.Select((f, i) => new GraphLabelSchemaFieldWire
            {
                Name = f.Name,
                WireType = f.WireType,
                Ordinal = (uint)i,
                Nullable = f.Nullable,
                IsPrimaryKey = f.IsPrimaryKey,
                Indexed = indexed.Contains(f.Name),
            }).ToList(),
            indexes.Select(i => new GraphLabelSchemaIndexWire { IsUnique = i.IsUnique, FieldOrdinals = { i.FieldNames.Select(n => (uint)fieldNames.IndexOf(n)) } }).ToList());
        return WireStatus.Ok();
    }

    static GraphGetLabelSchemaResponse LabelSchema(GraphStore s, string name, NexusStatus status)
    {
        var schema = s.LabelSchemas.GetValueOrDefault(name);
        return new GraphGetLabelSchemaResponse
        {
            Status = status,
            LabelName = name,
            SchemaVersion = schema?.Version ?? 0,
            HasSchema = schema != null,
            Fields = { schema?.Fields ?? [] },
            Indexes = { schema?.Indexes ?? [] },
            NativePreview = schema?.Preview(name) ?? string.Empty,
        };
    }

    static GraphGetEdgeSchemaResponse EdgeSchema(GraphStore s, string name, NexusStatus status)
    {
        var schema = s.EdgeSchemas.GetValueOrDefault(name);
        return new GraphGetEdgeSchemaResponse
        {
            Status = status,
            EdgeTypeName = name,
            SchemaVersion = schema?.Version ?? 0,
            HasSchema = schema != null,
            Fields = { schema?.Fields ?? [] },
            Indexes = { schema?.Indexes ?? [] },
            NativePreview = schema?.Preview(name) ?? string.Empty,
        };
    }

    static NexusStatus Known(List<string> names, string kind, string name) => names.Contains(name) ? WireStatus.Ok() : NotFound(kind, name);

    static NexusStatus NotFound(string kind, object name) => WireStatus.Error("NOT_FOUND", $"{kind} '{name}' not found");
}
