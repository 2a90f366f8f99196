/*
 * Exposes a remote vector engine over gRPC and turns each call's outcome into a Result value
 * instead of an exception. Connect builds one channel and one generated client on it, and the
 * instance owns both until Dispose closes the channel. Each public operation copies its arguments
 * into a wire request, runs the blocking stub call inside one of the two Invoke helpers, and maps
 * the response back to abstraction types. The Invoke helpers turn RpcException and
 * InvalidOperationException into failures tagged NXS_WIRE, while any other exception type escapes
 * to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grpc.Core;
using Grpc.Net.Client;
using Lorrovex.Nexus.Abstractions;
using Lorrovex.Nexus.Wire.V1;
using Robotico.Result;
using VectorSearchHit = Lorrovex.Nexus.Abstractions.VectorSearchHit;

namespace Lorrovex.Nexus.Wire.Clients;

/// <summary>
/// gRPC client for <see cref="NexusVectorEngineService"/>.
/// Vector payloads cross as <see cref="VectorPayloadDocument"/>.
/// </summary>
public sealed class NexusRemoteVectorEngine : IVectorEngineWirePort, IDisposable
{
    /// <summary>
    /// Owned by this instance and released only by Dispose; every stub call travels over it.
    /// </summary>
    private readonly GrpcChannel _channel;
    private readonly NexusVectorEngineService.NexusVectorEngineServiceClient _client;

    /// <summary>
    /// Private so instances come only from Connect, which guarantees the channel opened before the
    /// client is built.
    /// </summary>
    private NexusRemoteVectorEngine(GrpcChannel channel, NexusVectorEngineService.NexusVectorEngineServiceClient client)
    {
        _channel = channel;
        _client = client;
    }

    /// <summary>Connect to a parsed endpoint.</summary>
    public static Result<NexusRemoteVectorEngine> Connect(NexusConnectionUri.Parsed parsed)
        => Connect(parsed, null);

    /// <summary>Connect to a parsed endpoint with an explicit TLS material bundle.</summary>
    public static Result<NexusRemoteVectorEngine> Connect(NexusConnectionUri.Parsed parsed, WireTlsMaterial? material)
    {
        var channelResult = NexusWireClientFactory.ConnectChannel(parsed, material);
        // A failed channel result ends the connect here with the factory's error, so no client
        // object is created.
        if (!channelResult.IsSuccess(out var channel, out var err)) return NexusResult.Fail<NexusRemoteVectorEngine>(err);
        // The generated client is built over the same channel kept in the field, so disposing that
        // channel ends this client too.
        return Result.Success(new NexusRemoteVectorEngine(channel!, new NexusVectorEngineService.NexusVectorEngineServiceClient(channel!)));
    }

    public Result<VectorDatabaseCatalogSnapshot> GetDatabaseCatalog(string databaseName) =>
        Invoke(() =>
        {
            // The stub call blocks until the server replies.
            var response = _client.ListCollections(new ListVectorCollectionsRequest { DatabaseName = databaseName });
            var items = response.Collections.Select(c =>
                new VectorCollectionSnapshot(c.CollectionId, c.Name, c.Dimensions, c.Metric)).ToList();
            return new VectorDatabaseCatalogSnapshot(items);
        });

    public Result<long> CountPoints(string databaseName) =>
        Invoke(() => _client.CountPoints(new CountVectorPointsRequest { DatabaseName = databaseName }).PointCount);

    public Result<uint> RegisterCollection(string databaseName, string name, uint dimensions, string metric) =>
        Invoke(() => _client.RegisterCollection(new RegisterVectorCollectionRequest
        {
            DatabaseName = databaseName,
            Name = name,
            Dimensions = dimensions,
            Metric = metric
        }).CollectionId);

    /// <summary>
    /// The reply carries nothing needed, so the lambda is a statement body that selects the
    /// non-generic Invoke and yields a plain Result.
    /// </summary>
    public Result DefinePayloadField(string databaseName, string collectionName, string fieldName, string fieldKind) =>
        Invoke(() => { _client.DefinePayloadField(new DefineVectorPayloadFieldRequest
        {
            DatabaseName = databaseName,
            CollectionName = collectionName,
            FieldName = fieldName,
            FieldKind = fieldKind
        }); });

    public Result CreatePayloadIndex(string databaseName, string collectionName, string fieldName) =>
        Invoke(() => { _client.CreatePayloadIndex(new CreateVectorPayloadIndexRequest
        {
            DatabaseName = databaseName,
            CollectionName = collectionName,
            FieldName = fieldName
        }); });

    public Result ConfigureHnsw(string databaseName, string collectionName, VectorHnswConfig config) =>
        Invoke(() => { _client.ConfigureHnsw(new ConfigureVectorHnswRequest
        {
            DatabaseName = databaseName,
            CollectionName = collectionName,
            M = config.M,
            EfConstruction = config.EfConstruction,
            EfSearch = config.EfSearch
        }); });

    public Result ConfigureIvf(string databaseName, string collectionName, VectorIvfConfig config) =>
        Invoke(() => { _client.ConfigureIvf(new ConfigureVectorIvfRequest
        {
            DatabaseName = databaseName,
            CollectionName = collectionName,
            Nlist = config.Nlist,
            Nprobe = config.Nprobe
        }); });

    /// <summary>
    /// The payload and the sparse vector are optional; each passes through VectorWireClientCodec
    /// before it is set on the request.
    /// </summary>
    public Result<ulong> UpsertPoint(string databaseName, string collectionName, ulong pointId, float[] dense, VectorPayloadDocument? payload = null, VectorSparseVector? sparse = null) =>
        Invoke(() =>
        {
            var request = new UpsertVectorPointRequest
            {
                DatabaseName = databaseName,
                CollectionName = collectionName,
                PointId = pointId,
                Payload = VectorWireClientCodec.ToProto(payload),
                Sparse = VectorWireClientCodec.ToProto(sparse)
            };
            // Repeated protobuf fields have no setter, so the dense values are appended into the
            // request's list, in order.
            request.Dense.AddRange(dense);
            // The id the server returns is the result, not the pointId argument.
            return _client.UpsertPoint(request).PointId;
        });

    /// <summary>
    /// All items go in one request, so the whole batch succeeds or fails as one call.
    /// </summary>
    public Result<int> UpsertPoints(string databaseName, string collectionName, IReadOnlyList<VectorUpsertItem> items) =>
        Invoke(() =>
        {
            var request = new UpsertVectorPointsRequest { DatabaseName = databaseName, CollectionName = collectionName };
            foreach (var item in items)
            {
                var wire = new VectorBulkUpsertItem
                {
                    PointId = item.PointId,
                    Payload = VectorWireClientCodec.ToProto(item.Payload),
                    Sparse = VectorWireClientCodec.ToProto(item.Sparse)
                };
                // Each item's dense values are copied into that item's own repeated field, so one
                // item's vector never mixes with another's.
                wire.Dense.AddRange(item.Dense);
                request.Items.Add(wire);
            }
            // The result is the count the server reports, which need not equal items.Count.
            return _client.UpsertPoints(request).UpsertedCount;
        });

    public Result<VectorPointSnapshot> GetPoint(string databaseName, ulong pointId) =>
        Invoke(() =>
        {
            var response = _client.GetPoint(new GetVectorPointRequest { DatabaseName = databaseName, PointId = pointId });
            return new VectorPointSnapshot(
                response.PointId,
                response.CollectionId,
                response.Dense.ToArray(),
                VectorWireClientCodec.ToDto(response.Payload),
                VectorWireClientCodec.ToDto(response.Sparse));
        });

    public Result DeletePoint(string databaseName, ulong pointId) =>
        Invoke(() => { _client.DeletePoint(new DeleteVectorPointRequest { DatabaseName = databaseName, PointId = pointId }); });

    /// <summary>
    /// Returns the server's count of points removed; the filter is converted to its wire form
    /// first.
    /// </summary>
    public Result<int> DeletePointsByFilter(string databaseName, string collectionName, VectorPayloadFilter filter) =>
        Invoke(() => _client.DeletePointsByFilter(new DeleteVectorPointsByFilterRequest
        {
            DatabaseName = databaseName,
            CollectionName = collectionName,
            Filter = VectorWireClientCodec.ToProto(filter)
        }).DeletedCount);

    /// <summary>
    /// The strategy string is sent as given, with prefilter used when the caller passes none.
    /// </summary>
    public Result<IReadOnlyList<VectorSearchHit>> SearchExact(string databaseName, string collectionName, float[] query, int k, VectorPayloadFilter? filter = null, string strategy = "prefilter") =>
        Invoke(() =>
        {
            var request = new SearchVectorExactRequest
            {
                DatabaseName = databaseName,
                CollectionName = collectionName,
                K = k,
                Filter = VectorWireClientCodec.ToProto(filter),
                Strategy = strategy
            };
            request.Query.AddRange(query);
            var response = _client.SearchExact(request);
            return MapHits(response);
        });

    /// <summary>
    /// Unlike SearchExact this request has no strategy field; only k and the optional filter shape
    /// the search.
    /// </summary>
    public Result<IReadOnlyList<VectorSearchHit>> SearchAnn(string databaseName, string collectionName, float[] query, int k, VectorPayloadFilter? filter = null) =>
        Invoke(() =>
        {
            var request = new SearchVectorAnnRequest
            {
                DatabaseName = databaseName,
                CollectionName = collectionName,
                K = k,
                Filter = VectorWireClientCodec.ToProto(filter)
            };
            request.Query.AddRange(query);
            var response = _client.SearchAnn(request);
            return MapHits(response);
        });

    /// <summary>
    /// The sparse query goes through the same codec as stored sparse vectors, so its wire form
    /// matches them.
    /// </summary>
    public Result<IReadOnlyList<VectorSearchHit>> SearchSparse(string databaseName, string collectionName, VectorSparseVector query, int k, VectorPayloadFilter? filter = null) =>
        Invoke(() =>
        {
            var request = new SearchVectorSparseRequest
            {
                DatabaseName = databaseName,
                CollectionName = collectionName,
                Query = VectorWireClientCodec.ToProto(query),
                K = k,
                Filter = VectorWireClientCodec.ToProto(filter)
            };
            var response = _client.SearchSparse(request);
            return MapHits(response);
        });

    public Result Vacuum(string databaseName) =>
        Invoke(() => { _client.Vacuum(new VacuumVectorRequest { DatabaseName = databaseName }); });

    /// <summary>
    /// Closes the channel shared by every stub call, which leaves the instance unusable for remote
    /// calls.
    /// </summary>
    public void Dispose() => _channel.Dispose();

    /// <summary>
    /// Keeps the hits in the order the server sent them, carrying only each point id and score.
    /// </summary>
    private static IReadOnlyList<VectorSearchHit> MapHits(SearchVectorResponse response) =>
        response.Hits.Select(h => new VectorSearchHit(h.PointId, h.Score)).ToList();

    /// <summary>
    /// Runs a stub call that returns a value; a normal return becomes a success holding that value.
    /// </summary>
    private static Result<TResult> Invoke<TResult>(Func<TResult> action)
    {
        try
        {
            return Result.Success(action());
        }
        catch (RpcException rpc)
        {
            // Only the status detail is kept, not the status code, so two failures with different
            // codes and equal detail text give the same failure message.
            return NexusResult.Fail<TResult>($"NXS_WIRE: {rpc.Status.Detail}", "NXS_WIRE");
        }
        catch (InvalidOperationException ex)
        {
            // The exception message replaces the RPC detail here, but the prefix and code stay the
            // same, so callers cannot tell the two catch paths apart by code.
            return NexusResult.Fail<TResult>($"NXS_WIRE: {ex.Message}", "NXS_WIRE");
        }
    }

    /// <summary>
    /// Twin of the generic helper for calls whose reply is ignored; its failures use the same
    /// prefix and code.
    /// </summary>
    private static Result Invoke(Action action)
    {
        try
        {
            action();
            return Result.Success();
        }
        catch (RpcException rpc)
        {
            return NexusResult.Fail($"NXS_WIRE: {rpc.Status.Detail}", "NXS_WIRE");
        }
        catch (InvalidOperationException ex)
        {
            return NexusResult.Fail($"NXS_WIRE: {ex.Message}", "NXS_WIRE");
        }
    }
}
