/*
 * Exposes graph database operations over gRPC by turning each call into a request message for a
 * NexusGraphEngineService client and its reply into a Result. Instances come only from Connect,
 * which opens the channel. Each public method runs its RPC inside InvokeWithAmbientDatabase, which
 * points NexusActiveDatabase.CurrentGraph at the target database for the duration of the call and
 * restores it afterwards. Every reply's NexusStatus is checked by IsOk before any payload is read,
 * so a non-OK status yields an error Result and no snapshot. Transport exceptions of two kinds
 * become NXS_WIRE failures, and Dispose releases the channel.
 */
using Grpc.Core;
using Grpc.Net.Client;
using Lorrovex.Nexus.Abstractions;
using Lorrovex.Nexus.Wire.V1;
using Robotico.Result;
using Robotico.Result.Errors;
using System.Collections.Immutable;

namespace Lorrovex.Nexus.Wire.Clients;

/// <summary>
/// Owns one gRPC channel for its whole lifetime, so every instance returned by Connect must be
/// disposed to release it.
/// </summary>
public sealed class NexusRemoteGraphEngine : IGraphEngineWirePort, IDisposable
{
    /// <summary>
    /// Owned by this instance and disposed only in Dispose; it must stay open while any call
    /// through _client is running.
    /// </summary>
    private readonly GrpcChannel _channel;
    /// <summary>
    /// Generated client bound to _channel at construction; every RPC in this class goes through it.
    /// </summary>
    private readonly NexusGraphEngineService.NexusGraphEngineServiceClient _client;

    /// <summary>
    /// Private so that instances come only from Connect, which builds the client on this same
    /// channel.
    /// </summary>
    private NexusRemoteGraphEngine(GrpcChannel channel, NexusGraphEngineService.NexusGraphEngineServiceClient client)
    {
        _channel = channel;
        _client = client;
    }

    public static Result<NexusRemoteGraphEngine> Connect(NexusConnectionUri.Parsed parsed)
    {
        // Passes null TLS material to the full overload; what a null material means for the
        // channel is left to NexusWireClientFactory.
        return Connect(parsed, null);
    }

    public static Result<NexusRemoteGraphEngine> Connect(NexusConnectionUri.Parsed parsed, WireTlsMaterial? material)
    {
        Result<GrpcChannel> channelResult = NexusWireClientFactory.ConnectChannel(parsed, material);
        // On failure the factory's error is handed to NexusResult.Fail and no client is built, so
        // there is nothing to dispose.
        if (!channelResult.IsSuccess(out GrpcChannel? channel, out IError? err))
        {
            return NexusResult.Fail<NexusRemoteGraphEngine>(err);
        }

        // The client is created on the channel just opened; both are stored together so disposing
        // the channel covers what the client uses.
        NexusGraphEngineService.NexusGraphEngineServiceClient client = new NexusGraphEngineService.NexusGraphEngineServiceClient(channel);
        return Result.Success(new NexusRemoteGraphEngine(channel, client));
    }

    public Result<GraphDatabaseCatalogSnapshot> GetDatabaseCatalog(string databaseName)
    {
        // None of the request messages built in this class carry the database name; it is set only
        // as the ambient NexusActiveDatabase.CurrentGraph around the call.
        return InvokeWithAmbientDatabase<GraphDatabaseCatalogSnapshot>(databaseName, () =>
        {
            GraphGetCatalogSnapshotResponse response = _client.GetCatalogSnapshot(new GraphGetCatalogSnapshotRequest());
            if (!IsOk(response.Status, out IError? err))
            {
                // IsOk always sets err when it returns false, so the null-forgiving operator here
                // and in the other methods never hides a null.
                return Result.Error<GraphDatabaseCatalogSnapshot>(err!);
            }

            // Only the names are kept from the label and edge-type entries, in the order the reply
            // lists them.
            List<string> labels = new List<string>();
            labels.AddRange(from l in response.Labels
                select l.LabelName);
            List<string> edgeTypes = new List<string>();
            edgeTypes.AddRange(from e in response.EdgeTypes
                select e.EdgeTypeName);
            // The snapshot records the databaseName passed in, not a value from the reply, next to
            // the server's last committed transaction id and alive counts.
            return Result.Success(new GraphDatabaseCatalogSnapshot(databaseName, response.LastCommittedTxnId, response.AliveVertexCount, response.AliveEdgeCount, labels.AsReadOnly(), edgeTypes.AsReadOnly()));
        });
    }

    public Result<int> CountVertices(string databaseName)
    {
        return InvokeWithAmbientDatabase<int>(databaseName, () =>
        {
            GraphTryCountVerticesResponse response = _client.TryCountVertices(new GraphTryCountVerticesRequest());
            if (!IsOk(response.Status, out IError? err))
            {
                return Result.Error<int>(err!);
            }

            // Vertex counts come back as int while CountEdges returns long, each matching its
            // response field type.
            return Result.Success(response.Count);
        });
    }

    public Result<long> CountEdges(string databaseName)
    {
        return InvokeWithAmbientDatabase<long>(databaseName, () =>
        {
            GraphTryCountEdgesResponse response = _client.TryCountEdges(new GraphTryCountEdgesRequest());
            if (!IsOk(response.Status, out IError? err))
            {
                return Result.Error<long>(err!);
            }

            return Result.Success(response.Count);
        });
    }

    public Result RegisterLabel(string databaseName, string labelName)
    {
        // Uses the non-generic wrapper because registration replies carry only a status, which
        // ToResult turns into success or error.
        return InvokeWithAmbientDatabase(databaseName, () =>
        {
            GraphRegisterLabelRequest request = new GraphRegisterLabelRequest
            {
                LabelName = labelName
            };
            return ToResult(_client.RegisterLabel(request).Status);
        });
    }

    public Result RegisterEdgeType(string databaseName, string edgeTypeName)
    {
        // Same shape as RegisterLabel, for edge types.
        return InvokeWithAmbientDatabase(databaseName, () =>
        {
            GraphRegisterEdgeTypeRequest request = new GraphRegisterEdgeTypeRequest
            {
                EdgeTypeName = edgeTypeName
            };
            return ToResult(_client.RegisterEdgeType(request).Status);
        });
    }

    public Result<ulong> UpsertVertex(string databaseName, ulong vertexId, IReadOnlyList<string> labelNames)
    {
        return InvokeWithAmbientDatabase<ulong>(databaseName, () =>
        {
            GraphUpsertVertexRequest request = new GraphUpsertVertexRequest
            {
                VertexId = vertexId
            };
            // Label names are copied as given, so an empty list sends no labels.
            request.LabelNames.AddRange(labelNames);
            GraphUpsertVertexResponse response = _client.UpsertVertex(request);
            if (!IsOk(response.Status, out IError? err))
            {
                return Result.Error<ulong>(err!);
            }

            // Mutation methods return the reply's CommittedTxnId as their success value.
            return Result.Success(response.CommittedTxnId);
        });
    }

    public Result<ulong> DeleteVertex(string databaseName, ulong vertexId)
    {
        return InvokeWithAmbientDatabase<ulong>(databaseName, () =>
        {
            GraphDeleteVertexRequest request = new GraphDeleteVertexRequest
            {
                VertexId = vertexId
            };
            // The request holds only the vertex id; the reply's committed transaction id is
            // returned as for an upsert.
            GraphDeleteVertexResponse response = _client.DeleteVertex(request);
            if (!IsOk(response.Status, out IError? err))
            {
                return Result.Error<ulong>(err!);
            }

            return Result.Success(response.CommittedTxnId);
        });
    }

    public Result<ulong> UpsertEdge(string databaseName, ulong sourceVertexId, ulong targetVertexId, string edgeTypeName)
    {
        return InvokeWithAmbientDatabase<ulong>(databaseName, () =>
        {
            // An edge is addressed by its source, target and type name together; DeleteEdge and
            // GetEdge use the same three values.
            GraphUpsertEdgeRequest request = new GraphUpsertEdgeRequest
            {
                SourceVertexId = sourceVertexId,
                TargetVertexId = targetVertexId,
                EdgeTypeName = edgeTypeName
            };
            GraphUpsertEdgeResponse response = _client.UpsertEdge(request);
            if (!IsOk(response.Status, out IError? err))
            {
                return Result.Error<ulong>(err!);
            }

            return Result.Success(response.CommittedTxnId);
        });
    }

    public Result<ulong> DeleteEdge(string databaseName, ulong sourceVertexId, ulong targetVertexId, string edgeTypeName)
    {
        return InvokeWithAmbientDatabase<ulong>(databaseName, () =>
        {
            GraphDeleteEdgeRequest request = new GraphDeleteEdgeRequest
            {
                SourceVertexId = sourceVertexId,
                TargetVertexId = targetVertexId,
                EdgeTypeName = edgeTypeName
            };
            GraphDeleteEdgeResponse response = _client.DeleteEdge(request);
            if (!IsOk(response.Status, out IError? err))
            {
                return Result.Error<ulong>(err!);
            }

            return Result.Success(response.CommittedTxnId);
        });
    }

    public Result<GraphNeighborhoodSnapshot> BreadthFirst(string databaseName, ulong startVertexId, int? maxDepth, string? edgeTypeName)
    {
        return InvokeWithAmbientDatabase<GraphNeighborhoodSnapshot>(databaseName, () =>
        {
            GraphBreadthFirstRequest request = new GraphBreadthFirstRequest
            {
                StartVertexId = startVertexId
            };
            // MaxDepth and EdgeTypeName are assigned only when supplied, so an unspecified value
            // stays unset on the request rather than being sent as 0 or an empty string.
            if (maxDepth.HasValue)
            {
                request.MaxDepth = maxDepth.Value;
            }

            if (edgeTypeName != null)
            {
                request.EdgeTypeName = edgeTypeName;
            }

            GraphBreadthFirstResponse response = _client.BreadthFirst(request);
            if (!IsOk(response.Status, out IError? err))
            {
                return Result.Error<GraphNeighborhoodSnapshot>(err!);
            }

            // VisitOrder is passed through as received, while the distance map is copied into an
            // immutable dictionary.
            return Result.Success(new GraphNeighborhoodSnapshot(startVertexId, response.VisitOrder, response.DistanceByVertex.ToImmutableDictionary()));
        });
    }

    public Result<GraphVertexListSnapshot> ListVerticesByLabel(string databaseName, string labelName, int skip, int limit)
    {
        return InvokeWithAmbientDatabase<GraphVertexListSnapshot>(databaseName, () =>
        {
            // Skip and limit are sent exactly as given; no range check is made here.
            GraphListVerticesByLabelRequest request = new GraphListVerticesByLabelRequest
            {
                LabelName = labelName,
                Skip = skip,
                Limit = limit
            };
            GraphListVerticesByLabelResponse response = _client.ListVerticesByLabel(request);
            if (!IsOk(response.Status, out IError? err))
            {
                return Result.Error<GraphVertexListSnapshot>(err!);
            }

            List<GraphVertexListEntry> entries = new List<GraphVertexListEntry>();
            entries.AddRange(from v in response.Vertices
                select new GraphVertexListEntry(v.VertexId, v.LabelNames));
            // Label name, total, skip and limit are taken from the reply rather than the request,
            // so the snapshot shows the values as the server echoed them.
            return Result.Success(new GraphVertexListSnapshot(databaseName, response.LabelName, response.TotalMatching, response.Skip, response.Limit, entries.AsReadOnly()));
        });
    }

    public Result<GraphEdgeListSnapshot> ListEdgesByType(string databaseName, string edgeTypeName, int skip, int limit)
    {
        return InvokeWithAmbientDatabase<GraphEdgeListSnapshot>(databaseName, () =>
        {
            GraphListEdgesByTypeRequest request = new GraphListEdgesByTypeRequest
            {
                EdgeTypeName = edgeTypeName,
                Skip = skip,
                Limit = limit
            };
            GraphListEdgesByTypeResponse response = _client.ListEdgesByType(request);
            if (!IsOk(response.Status, out IError? err))
            {
                return Result.Error<GraphEdgeListSnapshot>(err!);
            }

            List<GraphEdgeListEntry> entries = new List<GraphEdgeListEntry>();
            entries.AddRange(from e in response.Edges
                select new GraphEdgeListEntry(e.SourceVertexId, e.TargetVertexId, e.EdgeTypeName));
            // As with vertices, the paging values in the snapshot come from the reply, and each
            // entry keeps source, target and type.
            return Result.Success(new GraphEdgeListSnapshot(databaseName, response.EdgeTypeName, response.TotalMatching, response.Skip, response.Limit, entries.AsReadOnly()));
        });
    }

    public Result<GraphEdgeSchemaSnapshot> GetEdgeSchema(string databaseName, string edgeTypeName)
    {
        return InvokeWithAmbientDatabase<GraphEdgeSchemaSnapshot>(databaseName, () =>
        {
            GraphGetEdgeSchemaRequest request = new GraphGetEdgeSchemaRequest
            {
                EdgeTypeName = edgeTypeName
            };
            GraphGetEdgeSchemaResponse response = _client.GetEdgeSchema(request);
            // The status check and mapping are shared with PutEdgeSchema through
            // ToEdgeSchemaSnapshot, because both RPCs reply with GraphGetEdgeSchemaResponse.
            return ToEdgeSchemaSnapshot(databaseName, response);
        });
    }

    public Result<GraphEdgeSchemaSnapshot> PutEdgeSchema(string databaseName, string edgeTypeName, GraphLabelSchemaDefinition definition)
    {
        return InvokeWithAmbientDatabase<GraphEdgeSchemaSnapshot>(databaseName, () =>
        {
            // Edge schemas reuse the label schema definition type, so one
            // GraphLabelSchemaDefinition can describe either kind.
            GraphPutEdgeSchemaRequest request = ToPutEdgeSchemaRequest(edgeTypeName, definition);
            GraphGetEdgeSchemaResponse response = _client.PutEdgeSchema(request);
            return ToEdgeSchemaSnapshot(databaseName, response);
        });
    }

    public Result<GraphEdgeDetailSnapshot> GetEdge(string databaseName, ulong sourceVertexId, ulong targetVertexId, string edgeTypeName)
    {
        return InvokeWithAmbientDatabase<GraphEdgeDetailSnapshot>(databaseName, () =>
        {
            GraphGetEdgeRequest request = new GraphGetEdgeRequest
            {
                SourceVertexId = sourceVertexId,
                TargetVertexId = targetVertexId,
                EdgeTypeName = edgeTypeName
            };
            GraphGetEdgeResponse response = _client.GetEdge(request);
            if (!IsOk(response.Status, out IError? err))
            {
                return Result.Error<GraphEdgeDetailSnapshot>(err!);
            }

            // SchemaVersion is read only when its presence flag is set, giving null rather than 0
            // when the reply carries no version.
            uint? schemaVersion = response.HasSchemaVersion ? response.SchemaVersion : null;
            List<GraphPropertyCellValue> cells = new List<GraphPropertyCellValue>();
            cells.AddRange(from p in response.Properties
                select new GraphPropertyCellValue(p.Name, p.WireType, p.Value));
            return Result.Success(new GraphEdgeDetailSnapshot(databaseName, response.SourceVertexId, response.TargetVertexId, response.EdgeTypeName, schemaVersion, cells.AsReadOnly()));
        });
    }

    public Result<ulong> UpsertEdgeCells(string databaseName, ulong sourceVertexId, ulong targetVertexId, string edgeTypeName, IReadOnlyList<GraphPropertyCellValue> cells)
    {
        return InvokeWithAmbientDatabase<ulong>(databaseName, () =>
        {
            GraphUpsertEdgeCellsRequest request = new GraphUpsertEdgeCellsRequest
            {
                SourceVertexId = sourceVertexId,
                TargetVertexId = targetVertexId,
                EdgeTypeName = edgeTypeName
            };
            // Protobuf string fields do not accept null, so a missing cell value is sent as an
            // empty string; on the wire the two look the same.
            request.Cells.AddRange(from c in cells
                select new GraphPropertyCellWire
                {
                    Name = c.Name,
                    WireType = c.WireType,
                    Value = c.Value ?? string.Empty
                });
            GraphUpsertEdgeResponse response = _client.UpsertEdgeCells(request);
            if (!IsOk(response.Status, out IError? err))
            {
                return Result.Error<ulong>(err!);
            }

            return Result.Success(response.CommittedTxnId);
        });
    }

    public Result<GraphVacuumSnapshot> Vacuum(string databaseName)
    {
        return InvokeWithAmbientDatabase<GraphVacuumSnapshot>(databaseName, () =>
        {
            GraphVacuumResponse response = _client.Vacuum(new GraphVacuumRequest());
            if (!IsOk(response.Status, out IError? err))
            {
                return Result.Error<GraphVacuumSnapshot>(err!);
            }

            // Counts and the two flags are copied as returned; unlike most snapshots here, this
            // one does not record the database name.
            return Result.Success(new GraphVacuumSnapshot(response.TombstoneVerticesBefore, response.AliveVertices, response.AliveEdges, response.PreparedSidecarCompacted, response.Checkpointed));
        });
    }

    public Result<GraphLabelSchemaSnapshot> GetLabelSchema(string databaseName, string labelName)
    {
        return InvokeWithAmbientDatabase<GraphLabelSchemaSnapshot>(databaseName, () =>
        {
            GraphGetLabelSchemaRequest request = new GraphGetLabelSchemaRequest
            {
                LabelName = labelName
            };
            GraphGetLabelSchemaResponse response = _client.GetLabelSchema(request);
            // Shares the status check and mapping with PutLabelSchema through
            // ToLabelSchemaSnapshot, since both reply with GraphGetLabelSchemaResponse.
            return ToLabelSchemaSnapshot(databaseName, response);
        });
    }

    public Result<GraphLabelSchemaSnapshot> PutLabelSchema(string databaseName, string labelName, GraphLabelSchemaDefinition definition)
    {
        return InvokeWithAmbientDatabase<GraphLabelSchemaSnapshot>(databaseName, () =>
        {
            GraphPutLabelSchemaRequest request = ToPutSchemaRequest(labelName, definition);
            GraphGetLabelSchemaResponse response = _client.PutLabelSchema(request);
            return ToLabelSchemaSnapshot(databaseName, response);
        });
    }

    public Result<GraphVertexDetailSnapshot> GetVertex(string databaseName, ulong vertexId, string? primaryLabelName)
    {
        return InvokeWithAmbientDatabase<GraphVertexDetailSnapshot>(databaseName, () =>
        {
            GraphGetVertexRequest request = new GraphGetVertexRequest
            {
                VertexId = vertexId
            };
            // The primary label is sent only when given, leaving the field unset otherwise.
            if (primaryLabelName != null)
            {
                request.PrimaryLabelName = primaryLabelName;
            }

            GraphGetVertexResponse response = _client.GetVertex(request);
            if (!IsOk(response.Status, out IError? err))
            {
                return Result.Error<GraphVertexDetailSnapshot>(err!);
            }

            // Both optional reply fields are read through their presence flags, so absence maps to
            // null rather than an empty string or 0.
            string? primary = response.HasPrimaryLabel ? response.PrimaryLabel : null;
            uint? schemaVersion = response.HasSchemaVersion ? response.SchemaVersion : null;
            List<GraphPropertyCellValue> cells = new List<GraphPropertyCellValue>();
            cells.AddRange(from p in response.Properties
                select new GraphPropertyCellValue(p.Name, p.WireType, p.Value));
            return Result.Success(new GraphVertexDetailSnapshot(databaseName, response.VertexId, response.LabelNames, primary, schemaVersion, cells.AsReadOnly()));
        });
    }

    public Result<ulong> UpsertVertexCells(string databaseName, ulong vertexId, IReadOnlyList<string> labelNames, IReadOnlyList<GraphPropertyCellValue> cells)
    {
        return InvokeWithAmbientDatabase<ulong>(databaseName, () =>
        {
            GraphUpsertVertexCellsRequest request = new GraphUpsertVertexCellsRequest
            {
                VertexId = vertexId
            };
            // Labels and cells travel in one request, with null cell values sent as empty strings
            // as in UpsertEdgeCells.
            request.LabelNames.AddRange(labelNames);
            request.Cells.AddRange(from c in cells
                select new GraphPropertyCellWire
                {
                    Name = c.Name,
                    WireType = c.WireType,
                    Value = c.Value ?? string.Empty
                });
            GraphUpsertVertexResponse response = _client.UpsertVertexCells(request);
            if (!IsOk(response.Status, out IError? err))
            {
                return Result.Error<ulong>(err!);
            }

            return Result.Success(response.CommittedTxnId);
        });
    }

    /// <summary>
    /// The cancellation token is passed to the call options, so cancelling aborts the RPC and
    /// throws OperationCanceledException to the caller.
    /// </summary>
    public Result<GraphTabularQuerySnapshot> ExecuteNativeAlgo(string databaseName, GraphNativeAlgoRequest request, CancellationToken cancellationToken = default)
    {
        return InvokeWithAmbientDatabase<GraphTabularQuerySnapshot>(databaseName, () =>
        {
            // Mode is always sent; the four optional inputs are set only when present and
            // otherwise left absent on the request.
            GraphRunNativeQueryRequest query = new GraphRunNativeQueryRequest
            {
                Mode = request.Mode
            };
            if (request.StartVertexId.HasValue)
            {
                query.StartVertexId = request.StartVertexId.Value;
            }

            if (request.TargetVertexId.HasValue)
            {
                query.TargetVertexId = request.TargetVertexId.Value;
            }

            if (request.MaxDepth.HasValue)
            {
                query.MaxDepth = request.MaxDepth.Value;
            }

            if (request.EdgeTypeName != null)
            {
                query.EdgeTypeName = request.EdgeTypeName;
            }

            // Only the four query methods pass CallOptions; the other methods send no token, so
            // their calls cannot be cancelled this way.
            GraphRunNativeQueryResponse response = _client.RunNativeQuery(query, new CallOptions(cancellationToken: cancellationToken));
            // The whole native reply is passed because its Columns are copied by a separate
            // overload, unlike the replies of the other query languages.
            return ToTabularQuerySnapshot(response.Status, response.Mode, response.ElapsedMilliseconds, response);
        });
    }

    public Result<GraphTabularQuerySnapshot> ExecuteCypher(string databaseName, string cypher, CancellationToken cancellationToken = default)
    {
        return InvokeWithAmbientDatabase<GraphTabularQuerySnapshot>(databaseName, () =>
        {
            // The Cypher text is sent unchanged; parsing and errors come back through the status
            // checked in ToTabularQuerySnapshot.
            GraphRunCypherQueryResponse response = _client.RunCypherQuery(new GraphRunCypherQueryRequest
            {
                Cypher = cypher
            }, new CallOptions(cancellationToken: cancellationToken));
            return ToTabularQuerySnapshot(response.Status, response.Mode, response.ElapsedMilliseconds, response.Columns, response.Rows);
        });
    }

    public Result<GraphTabularQuerySnapshot> ExecuteGremlin(string databaseName, string gremlin, CancellationToken cancellationToken = default)
    {
        return InvokeWithAmbientDatabase<GraphTabularQuerySnapshot>(databaseName, () =>
        {
            // Gremlin and SPARQL queries reply with the same response type as Cypher, so all three
            // share one converter.
            GraphRunCypherQueryResponse response = _client.RunGremlinQuery(new GraphRunGremlinQueryRequest
            {
                Gremlin = gremlin
            }, new CallOptions(cancellationToken: cancellationToken));
            return ToTabularQuerySnapshot(response.Status, response.Mode, response.ElapsedMilliseconds, response.Columns, response.Rows);
        });
    }

    public Result<GraphTabularQuerySnapshot> ExecuteSparql(string databaseName, string sparql, CancellationToken cancellationToken = default)
    {
        return InvokeWithAmbientDatabase<GraphTabularQuerySnapshot>(databaseName, () =>
        {
            GraphRunCypherQueryResponse response = _client.RunSparqlQuery(new GraphRunSparqlQueryRequest
            {
                Sparql = sparql
            }, new CallOptions(cancellationToken: cancellationToken));
            return ToTabularQuerySnapshot(response.Status, response.Mode, response.ElapsedMilliseconds, response.Columns, response.Rows);
        });
    }

    public void Dispose()
    {
        // Disposes the channel shared by every method; later calls would run on a disposed
        // channel.
        _channel.Dispose();
    }

    /// <summary>
    /// Saves the ambient graph, sets it to databaseName for the action and restores the saved value
    /// in finally, so a nested call or an exception leaves the outer value as it was. RpcException
    /// and InvalidOperationException, which also covers its subclass ObjectDisposedException,
    /// become failures with code NXS_WIRE and a message prefixed "NXS_WIRE: "; an RpcException
    /// whose Status.Detail is "deadline" yields "NXS_WIRE: deadline". Any other exception
    /// propagates after the restore.
    /// </summary>
    private static Result<T> InvokeWithAmbientDatabase<T>(string databaseName, Func<Result<T>> action)
    {
        string previous = NexusActiveDatabase.CurrentGraph;
        try
        {
            NexusActiveDatabase.CurrentGraph = databaseName;
            return action();
        }
        catch (RpcException grpcEx)
        {
            return NexusResult.Fail<T>("NXS_WIRE: " + grpcEx.Status.Detail, "NXS_WIRE");
        }
        catch (InvalidOperationException invEx)
        {
            return NexusResult.Fail<T>("NXS_WIRE: " + invEx.Message, "NXS_WIRE");
        }
        finally
        {
            NexusActiveDatabase.CurrentGraph = previous;
        }
    }

    /// <summary>
    /// Same save, set, restore and exception mapping as the generic overload, for actions that
    /// return a plain Result.
    /// </summary>
    private static Result InvokeWithAmbientDatabase(string databaseName, Func<Result> action)
    {
        string previous = NexusActiveDatabase.CurrentGraph;
        try
        {
            NexusActiveDatabase.CurrentGraph = databaseName;
            return action();
        }
        catch (RpcException grpcEx)
        {
            return NexusResult.Fail("NXS_WIRE: " + grpcEx.Status.Detail, "NXS_WIRE");
        }
        catch (InvalidOperationException invEx)
        {
            return NexusResult.Fail("NXS_WIRE: " + invEx.Message, "NXS_WIRE");
        }
        finally
        {
            NexusActiveDatabase.CurrentGraph = previous;
        }
    }

    /// <summary>
    /// Checks the status first so nothing from a failed reply is read. Field ordinals and each
    /// index's field ordinals are cast to ushort; indexes here refer to fields by ordinal, while
    /// put requests name them by field name.
    /// </summary>
    private static Result<GraphLabelSchemaSnapshot> ToLabelSchemaSnapshot(string databaseName, GraphGetLabelSchemaResponse response)
    {
        if (!IsOk(response.Status, out IError? err))
        {
            return Result.Error<GraphLabelSchemaSnapshot>(err!);
        }

        List<GraphLabelSchemaField> fields = new List<GraphLabelSchemaField>();
        fields.AddRange(from f in response.Fields
            select new GraphLabelSchemaField(f.Name, f.WireType, (ushort)f.Ordinal, f.Nullable, f.IsPrimaryKey, f.Indexed));
        List<GraphLabelSchemaIndex> indexes = new List<GraphLabelSchemaIndex>();
        indexes.AddRange(from i in response.Indexes
            select new GraphLabelSchemaIndex(i.IsUnique, (from o in i.FieldOrdinals
                select (ushort)o).ToList().AsReadOnly()));
        // The label name in the snapshot comes from the reply, and the HasSchema and NativePreview
        // values are copied without interpretation.
        return Result.Success(new GraphLabelSchemaSnapshot(databaseName, response.LabelName, response.SchemaVersion, response.HasSchema, fields.AsReadOnly(), indexes.AsReadOnly(), response.NativePreview));
    }

    /// <summary>
    /// Mirrors ToLabelSchemaSnapshot for edge types and fills the same field and index types, so
    /// changes to one mapping need the same change here.
    /// </summary>
    private static Result<GraphEdgeSchemaSnapshot> ToEdgeSchemaSnapshot(string databaseName, GraphGetEdgeSchemaResponse response)
    {
        if (!IsOk(response.Status, out IError? err))
        {
            return Result.Error<GraphEdgeSchemaSnapshot>(err!);
        }

        List<GraphLabelSchemaField> fields = new List<GraphLabelSchemaField>();
        fields.AddRange(from f in response.Fields
            select new GraphLabelSchemaField(f.Name, f.WireType, (ushort)f.Ordinal, f.Nullable, f.IsPrimaryKey, f.Indexed));
        List<GraphLabelSchemaIndex> indexes = new List<GraphLabelSchemaIndex>();
        indexes.AddRange(from i in response.Indexes
            select new GraphLabelSchemaIndex(i.IsUnique, (from o in i.FieldOrdinals
                select (ushort)o).ToList().AsReadOnly()));
        return Result.Success(new GraphEdgeSchemaSnapshot(databaseName, response.EdgeTypeName, response.SchemaVersion, response.HasSchema, fields.AsReadOnly(), indexes.AsReadOnly(), response.NativePreview));
    }

    /// <summary>
    /// Sends only name, wire type, nullability and the primary-key flag per field; ordinals and the
    /// Indexed flag are not part of a put. definition.Fields is enumerated unconditionally, while a
    /// null Indexes just sends no indexes.
    /// </summary>
    private static GraphPutLabelSchemaRequest ToPutSchemaRequest(string name, GraphLabelSchemaDefinition definition)
    {
        GraphPutLabelSchemaRequest request = new GraphPutLabelSchemaRequest
        {
            LabelName = name
        };
        request.Fields.AddRange(from f in definition.Fields
            select new GraphPutLabelSchemaFieldWire
            {
                Name = f.Name,
                WireType = f.WireType,
                Nullable = f.Nullable,
                IsPrimaryKey = f.IsPrimaryKey
            });
        // Left unset when ExpectedSchemaVersion is null, so the request then carries no expected
        // version.
        if (definition.ExpectedSchemaVersion.HasValue)
        {
            request.ExpectedSchemaVersion = definition.ExpectedSchemaVersion.Value;
        }

        if (definition.Indexes != null)
        {
            request.Indexes.AddRange(from i in definition.Indexes
                select new GraphPutLabelSchemaIndexWire
                {
                    IsUnique = i.IsUnique,
                    FieldNames = { i.FieldNames }
                });
        }

        return request;
    }

    /// <summary>
    /// Identical to ToPutSchemaRequest except that EdgeTypeName is set on an edge request; keep the
    /// two field and index mappings in step.
    /// </summary>
    private static GraphPutEdgeSchemaRequest ToPutEdgeSchemaRequest(string name, GraphLabelSchemaDefinition definition)
    {
        GraphPutEdgeSchemaRequest request = new GraphPutEdgeSchemaRequest
        {
            EdgeTypeName = name
        };
        request.Fields.AddRange(from f in definition.Fields
            select new GraphPutLabelSchemaFieldWire
            {
                Name = f.Name,
                WireType = f.WireType,
                Nullable = f.Nullable,
                IsPrimaryKey = f.IsPrimaryKey
            });
        if (definition.ExpectedSchemaVersion.HasValue)
        {
            request.ExpectedSchemaVersion = definition.ExpectedSchemaVersion.Value;
        }

        if (definition.Indexes != null)
        {
            request.Indexes.AddRange(from i in definition.Indexes
                select new GraphPutLabelSchemaIndexWire
                {
                    IsUnique = i.IsUnique,
                    FieldNames = { i.FieldNames }
                });
        }

        return request;
    }

    /// <summary>
    /// Returns the error for a non-OK status before reading any row. Cells and CellIsNull are
    /// parallel per row: a true flag turns the cell into null whatever its text, so Cells ["a", ""]
    /// with CellIsNull [false, true] becomes ["a", null], keeping an empty string distinct from a
    /// missing value. CellIsNull needs at least as many entries as Cells because it is indexed by
    /// the same i.
    /// </summary>
    private static Result<GraphTabularQuerySnapshot> ToTabularQuerySnapshot(NexusStatus status, string mode, long elapsedMilliseconds, IReadOnlyList<string> columns, IReadOnlyList<GraphTabularRowWire> rows)
    {
        if (!IsOk(status, out IError? err))
        {
            return Result.Error<GraphTabularQuerySnapshot>(err!);
        }

        // Lists are presized to the row and cell counts, since every row and cell is copied.
        List<IReadOnlyList<string?>> list = new List<IReadOnlyList<string?>>(rows.Count);
        foreach (GraphTabularRowWire row in rows)
        {
            List<string?> cells = new List<string?>(row.Cells.Count);
            for (int i = 0; i < row.Cells.Count; i++)
            {
                cells.Add(row.CellIsNull[i] ? null : row.Cells[i]);
            }

            list.Add(cells);
        }

        // Columns are passed on as the reply's list, without copying.
        return Result.Success(new GraphTabularQuerySnapshot(mode, elapsedMilliseconds, columns, list));
    }

    /// <summary>
    /// Same status check and row decoding as the other overload; the columns are copied into an
    /// array and wrapped read-only, so the snapshot does not hold the reply's own column list.
    /// </summary>
    private static Result<GraphTabularQuerySnapshot> ToTabularQuerySnapshot(NexusStatus status, string mode, long elapsedMilliseconds, GraphRunNativeQueryResponse response)
    {
        if (!IsOk(status, out IError? err))
        {
            return Result.Error<GraphTabularQuerySnapshot>(err!);
        }

        List<IReadOnlyList<string?>> list = new List<IReadOnlyList<string?>>(response.Rows.Count);
        foreach (GraphTabularRowWire row in response.Rows)
        {
            List<string?> cells = new List<string?>(row.Cells.Count);
            for (int i = 0; i < row.Cells.Count; i++)
            {
                cells.Add(row.CellIsNull[i] ? null : row.Cells[i]);
            }

            list.Add(cells);
        }

        return Result.Success(new GraphTabularQuerySnapshot(mode, elapsedMilliseconds, Array.AsReadOnly(response.Columns.ToArray()), list));
    }

    /// <summary>
    /// Turns a bare status into a non-generic Result, carrying IsOk's error on failure.
    /// </summary>
    private static Result ToResult(NexusStatus status)
    {
        if (!IsOk(status, out IError? err))
        {
            return Result.Error(err!);
        }

        return Result.Success();
    }

    /// <summary>
    /// A status counts as OK only when it is present and its Code equals "OK" by ordinal
    /// comparison, so "ok" or "OK " fail. The error takes the status message and code, with
    /// defaults for blank ones: a null status gives message "NXS_WIRE: remote engine returned
    /// non-OK status" and code NXS_WIRE, while Code "NOT_FOUND" with an empty Message gives that
    /// default message with code NOT_FOUND.
    /// </summary>
    private static bool IsOk(NexusStatus? status, out IError? error)
    {
        if (status == null || !string.Equals(status.Code, "OK", StringComparison.Ordinal))
        {
            error = new SimpleError(string.IsNullOrWhiteSpace(status?.Message) ? "NXS_WIRE: remote engine returned non-OK status" : status.Message, string.IsNullOrWhiteSpace(status?.Code) ? "NXS_WIRE" : status.Code);
            return false;
        }

        error = null;
        return true;
    }
}
