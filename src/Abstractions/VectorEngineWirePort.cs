/*
 * Declares the records that the vector engine's port exchanges: collection catalogs, index tuning
 * settings, points with dense vectors and optional payload and sparse parts, search hits, and
 * payload filters that nest into a tree.
 */
namespace Lorrovex.Nexus.Abstractions;

/// <summary>Wire port of a database's vector engine.</summary>
public interface IVectorEngineWirePort;

public sealed record VectorDatabaseCatalogSnapshot(IReadOnlyList<VectorCollectionSnapshot> Collections);

/// <summary>
/// Metric names the distance used by the collection, as a string such as "cosine".
/// </summary>
public sealed record VectorCollectionSnapshot(uint CollectionId, string Name, uint Dimensions, string Metric);

public sealed record VectorHnswConfig(int M, int EfConstruction, int EfSearch);

public sealed record VectorIvfConfig(int Nlist, int Nprobe);

/// <summary>
/// Dense is required, while Payload and Sparse may be null when a point has neither.
/// </summary>
public sealed record VectorUpsertItem(
    ulong PointId,
    float[] Dense,
    VectorPayloadDocument? Payload,
    VectorSparseVector? Sparse);

public sealed record VectorPointSnapshot(
    ulong PointId,
    uint CollectionId,
    float[] Dense,
    VectorPayloadDocument? Payload,
    VectorSparseVector? Sparse);

/// <summary>
/// Score ranks the point within one search.
/// </summary>
public sealed record VectorSearchHit(ulong PointId, float Score);

public sealed record VectorPayloadDocument(IReadOnlyDictionary<string, VectorPayloadValue> Fields);

/// <summary>A payload value: <see cref="Kind"/> names the slot that holds it (e.g. "utf8string").</summary>
public sealed record VectorPayloadValue(string Kind, string? Utf8String, long I64, double F64, bool Boolean);

/// <summary>
/// A sparse vector lists only the terms that have a weight.
/// </summary>
public sealed record VectorSparseVector(IReadOnlyList<VectorSparseTerm> Terms);

public sealed record VectorSparseTerm(uint Term, float Weight);

/// <summary>
/// Filters form a tree: Eq and In test a single field, while And, Or and Not combine child filters.
/// </summary>
public abstract record VectorPayloadFilter;

public sealed record VectorPayloadEqFilter(string Field, VectorPayloadValue Value) : VectorPayloadFilter;

public sealed record VectorPayloadInFilter(string Field, IReadOnlyList<VectorPayloadValue> Values) : VectorPayloadFilter;

public sealed record VectorPayloadAndFilter(IReadOnlyList<VectorPayloadFilter> Children) : VectorPayloadFilter;

public sealed record VectorPayloadOrFilter(IReadOnlyList<VectorPayloadFilter> Children) : VectorPayloadFilter;

public sealed record VectorPayloadNotFilter(VectorPayloadFilter Child) : VectorPayloadFilter;
