// Part of the stand-in for the Nexus server: the vector engine, in memory, one store per database
// that the requests name. Failures are RpcExceptions, since the responses carry no status.
namespace Lorrovex.Nexus.StandIn;

using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Lorrovex.Nexus.Wire.V1;

/// <summary>The collections (id = index + 1) and points (ids unique in the database) of one database.</summary>
sealed class VectorStore
{
    public readonly List<VectorCollection> Collections = new();
    public readonly SortedDictionary<ulong, GetVectorPointResponse> Points = new();
}

sealed class VectorCollection(VectorCollectionEntry entry)
{
    public VectorCollectionEntry Entry { get; } = entry;
    public Dictionary<string, string> FieldKinds { get; } = new(StringComparer.Ordinal);
    public HashSet<string> IndexedFields { get; } = new(StringComparer.Ordinal);
    public (int M, int EfConstruction, int EfSearch)? Hnsw { get; set; }
    public (int Nlist, int Nprobe)? Ivf { get; set; }
}

sealed class VectorEngineStandIn(PerDatabase<VectorStore> stores) : NexusVectorEngineService.NexusVectorEngineServiceBase
{
    static readonly string[] Metrics = ["cosine", "dot", "euclidean"];
    static readonly Empty Done = new();

    public override Task<ListVectorCollectionsResponse> ListCollections(ListVectorCollectionsRequest request, ServerCallContext context) =>
        Locked(request.DatabaseName, store => new ListVectorCollectionsResponse { Collections = { store.Collections.Select(c => c.Entry) } });

    public override Task<CountVectorPointsResponse> CountPoints(CountVectorPointsRequest request, ServerCallContext context) =>
        Locked(request.DatabaseName, store => new CountVectorPointsResponse { PointCount = store.Points.Count });

    /// <summary>The metric is cosine, dot or euclidean.</summary>
    public override Task<RegisterVectorCollectionResponse> RegisterCollection(RegisterVectorCollectionRequest request, ServerCallContext context) =>
        Locked(request.DatabaseName, store =>
        {
            if (request.Dimensions == 0 || !Metrics.Contains(request.Metric))
            {
                throw Fail(StatusCode.InvalidArgument, $"a collection needs dimensions and a metric of {string.Join(", ", Metrics)}");
            }

            if (store.Collections.Any(c => c.Entry.Name == request.Name))
            {
                throw Fail(StatusCode.AlreadyExists, $"collection '{request.Name}' already exists");
            }

            var entry = new VectorCollectionEntry
            {
                CollectionId = (uint)store.Collections.Count + 1,
                Name = request.Name,
                Dimensions = request.Dimensions,
                Metric = request.Metric,
            };
            store.Collections.Add(new VectorCollection(entry));
            return new RegisterVectorCollectionResponse { CollectionId = entry.CollectionId };
        });

    public override Task<Empty> DefinePayloadField(DefineVectorPayloadFieldRequest request, ServerCallContext context) =>
        Locked(request.DatabaseName, store =>
        {
            CollectionOf(store, request.CollectionName).FieldKinds[request.FieldName] = request.FieldKind;
            return Done;
        });

    /// <summary>Searches scan every point, so an index only records its field, which must be defined.</summary>
    public override Task<Empty> CreatePayloadIndex(CreateVectorPayloadIndexRequest request, ServerCallContext context) =>
        Locked(request.DatabaseName, store =>
        {
            var collection = CollectionOf(store, request.CollectionName);
            if (!collection.FieldKinds.ContainsKey(request.FieldName))
            {
                throw Fail(StatusCode.FailedPrecondition, $"payload field '{request.FieldName}' is not defined");
            }

            collection.IndexedFields.Add(request.FieldName);
            return Done;
        });

    /// <summary>The stand-in builds no graph: the settings are stored.</summary>
    public override Task<Empty> ConfigureHnsw(ConfigureVectorHnswRequest request, ServerCallContext context) =>
        Locked(request.DatabaseName, store =>
        {
            CollectionOf(store, request.CollectionName).Hnsw = (request.M, request.EfConstruction, request.EfSearch);
            return Done;
        });

    /// <summary>The stand-in builds no clusters: the settings are stored.</summary>
    public override Task<Empty> ConfigureIvf(ConfigureVectorIvfRequest request, ServerCallContext context) =>
        Locked(request.DatabaseName, store =>
        {
            CollectionOf(store, request.CollectionName).Ivf = (request.Nlist, request.Nprobe);
            return Done;
        });

    public override Task<UpsertVectorPointResponse> UpsertPoint(UpsertVectorPointRequest request, ServerCallContext context) =>
        Locked(request.DatabaseName, store =>
        {
            Upsert(store, request.CollectionName, [new VectorBulkUpsertItem
            {
                PointId = request.PointId,
                Payload = request.Payload,
                Sparse = request.Sparse,
                Dense = { request.Dense },
            }]);
            return new UpsertVectorPointResponse { PointId = request.PointId };
        });

    public override Task<UpsertVectorPointsResponse> UpsertPoints(UpsertVectorPointsRequest request, ServerCallContext context) =>
        Locked(request.DatabaseName, store => new UpsertVectorPointsResponse
        {
            UpsertedCount = Upsert(store, request.CollectionName, request.Items),
        });

    public override Task<GetVectorPointResponse> GetPoint(GetVectorPointRequest request, ServerCallContext context) =>
        Locked(request.DatabaseName, store => store.Points.TryGetValue(request.PointId, out var point)
            ? point
            : throw Fail(StatusCode.NotFound, $"point {request.PointId} not found"));

    public override Task<Empty> DeletePoint(DeleteVectorPointRequest request, ServerCallContext context) =>
        Locked(request.DatabaseName, store => store.Points.Remove(request.PointId)
            ? Done
            : throw Fail(StatusCode.NotFound, $"point {request.PointId} not found"));

    public override Task<DeleteVectorPointsByFilterResponse> DeletePointsByFilter(DeleteVectorPointsByFilterRequest request, ServerCallContext context) =>
        Locked(request.DatabaseName, store =>
        {
            var doomed = PointsOf(store, CollectionOf(store, request.CollectionName), request.Filter).ToList();
            doomed.ForEach(p => store.Points.Remove(p.PointId));
            return new DeleteVectorPointsByFilterResponse { DeletedCount = doomed.Count };
        });

    /// <summary>
    /// Ranks by the collection's metric (cosine and dot: highest first; euclidean: distance, lowest
    /// first). "prefilter" ranks the points that pass the filter; "postfilter" filters the k best.
    /// </summary>
    public override Task<SearchVectorResponse> SearchExact(SearchVectorExactRequest request, ServerCallContext context) =>
        Locked(request.DatabaseName, store =>
        {
            var collection = CollectionOf(store, request.CollectionName);
            var hits = request.Strategy switch
            {
                "prefilter" => Rank(collection, PointsOf(store, collection, request.Filter), request.Query).Take(request.K),
                "postfilter" => Rank(collection, PointsOf(store, collection, null), request.Query).Take(request.K)
                    .Where(h => Matches(request.Filter, store.Points[h.PointId].Payload)),
                _ => throw Fail(StatusCode.InvalidArgument, $"unknown search strategy '{request.Strategy}'"),
            };
            return new SearchVectorResponse { Hits = { hits.ToList() } };
        });

    /// <summary>The stand-in has no approximate index: this runs the exact search, prefiltered.</summary>
    public override Task<SearchVectorResponse> SearchAnn(SearchVectorAnnRequest request, ServerCallContext context) =>
        SearchExact(new SearchVectorExactRequest
        {
            DatabaseName = request.DatabaseName,
            CollectionName = request.CollectionName,
            K = request.K,
            Filter = request.Filter,
            Strategy = "prefilter",
            Query = { request.Query },
        }, context);

    /// <summary>Points with a sparse vector, by the dot product of their terms with the query's, highest first.</summary>
    public override Task<SearchVectorResponse> SearchSparse(SearchVectorSparseRequest request, ServerCallContext context) =>
        Locked(request.DatabaseName, store =>
        {
            var queryTerms = request.Query?.Terms ?? [];
            var hits = PointsOf(store, CollectionOf(store, request.CollectionName), request.Filter)
                .Where(p => p.Sparse is not null)
                .Select(p => new VectorSearchHit
                {
                    PointId = p.PointId,
                    Score = p.Sparse.Terms.Sum(t => queryTerms.Where(q => q.Term == t.Term).Sum(q => q.Weight * t.Weight)),
                })
                .OrderByDescending(h => h.Score)
                .ThenBy(h => h.PointId)
                .Take(request.K);
            return new SearchVectorResponse { Hits = { hits.ToList() } };
        });

    /// <summary>Deletes drop points at once in the stand-in, so a vacuum finds nothing to reclaim.</summary>
    public override Task<Empty> Vacuum(VacuumVectorRequest request, ServerCallContext context) =>
        Locked(request.DatabaseName, _ => Done);

    Task<T> Locked<T>(string databaseName, Func<VectorStore, T> action)
    {
        var store = stores.For(databaseName);
        lock (store)
        {
            return Task.FromResult(action(store));
        }
    }

    /// <summary>All items are checked before any is stored; a point id already held is replaced.</summary>
    static int Upsert(VectorStore store, string collectionName, IReadOnlyList<VectorBulkUpsertItem> items)
    {
        var collection = CollectionOf(store, collectionName);
        if (items.FirstOrDefault(i => i.Dense.Count != collection.Entry.Dimensions) is { } wrong)
        {
            throw Fail(StatusCode.InvalidArgument, $"point {wrong.PointId} has {wrong.Dense.Count} dimensions, not {collection.Entry.Dimensions}");
        }

        foreach (var item in items)
        {
            store.Points[item.PointId] = new GetVectorPointResponse
            {
                PointId = item.PointId,
                CollectionId = collection.Entry.CollectionId,
                Dense = { item.Dense },
                Payload = item.Payload,
                Sparse = item.Sparse,
            };
        }

        return items.Count;
    }

    static IEnumerable<VectorSearchHit> Rank(VectorCollection collection, IEnumerable<GetVectorPointResponse> points, IList<float> query)
    {
        if (query.Count != collection.Entry.Dimensions)
        {
            throw Fail(StatusCode.InvalidArgument, $"the query has {query.Count} dimensions, not {collection.Entry.Dimensions}");
        }

        var hits = points.Select(p => new VectorSearchHit { PointId = p.PointId, Score = Score(collection.Entry.Metric, p.Dense, query) });
        return collection.Entry.Metric == "euclidean"
            ? hits.OrderBy(h => h.Score).ThenBy(h => h.PointId)
            : hits.OrderByDescending(h => h.Score).ThenBy(h => h.PointId);
    }

    static float Score(string metric, IList<float> a, IList<float> b)
    {
        var dot = a.Zip(b, (x, y) => x * y).Sum();
        return metric switch
        {
            "dot" => dot,
            "euclidean" => MathF.Sqrt(a.Zip(b, (x, y) => (x - y) * (x - y)).Sum()),
            _ => MathF.Sqrt(a.Sum(x => x * x) * b.Sum(x => x * x)) is var norms && norms > 0 ? dot / norms : 0,
        };
    }

    static IEnumerable<GetVectorPointResponse> PointsOf(VectorStore store, VectorCollection collection, PayloadFilter? filter) =>
        store.Points.Values.Where(p => p.CollectionId == collection.Entry.CollectionId && Matches(filter, p.Payload));

    /// <summary>
    /// No filter matches every point. Values are equal when their kind and every slot are (the
    /// client writes every slot); a point without the field matches no eq or in.
    /// </summary>
    static bool Matches(PayloadFilter? filter, PayloadDocument? payload) => filter is null || filter.PartCase switch
    {
        PayloadFilter.PartOneofCase.Eq => Field(payload, filter.Eq.Field) is { } value && value.Equals(filter.Eq.Value),
        PayloadFilter.PartOneofCase.In => Field(payload, filter.In.Field) is { } value && filter.In.Values.Contains(value),
        PayloadFilter.PartOneofCase.And => filter.And.Children.All(c => Matches(c, payload)),
        PayloadFilter.PartOneofCase.Or => filter.Or.Children.Any(c => Matches(c, payload)),
        PayloadFilter.PartOneofCase.Not => !Matches(filter.Not.Child, payload),
        _ => throw Fail(StatusCode.InvalidArgument, $"filter of kind '{filter.Kind}' has no part"),
    };

    static PayloadValue? Field(PayloadDocument? payload, string name) =>
        payload?.Fields.FirstOrDefault(f => f.Name == name)?.Value;

    static VectorCollection CollectionOf(VectorStore store, string name) =>
        store.Collections.FirstOrDefault(c => c.Entry.Name == name)
            ?? throw Fail(StatusCode.NotFound, $"collection '{name}' not found");

    static RpcException Fail(StatusCode code, string detail) => new(new Status(code, detail));
}
