/*
 * Declares the data records that the time engine's port exchanges: a doctor snapshot of storage
 * paths, sizes, counts and format versions; catalog and cardinality views of series; series keys
 * and samples; and wide-event table schemas, events, cells and search hits.
 */
namespace Lorrovex.Nexus.Abstractions;

using System.Collections.Immutable;

/// <summary>Wire port of a database's time-series and wide-event engine.</summary>
public interface ITimeEngineWirePort;

/// <summary>
/// PrimaryPath and WalPath each pair with a length in bytes and a format version.
/// </summary>
public sealed record TimeDoctorSnapshot(
    string PrimaryPath,
    string WalPath,
    long ActiveSeriesCount,
    long TotalSampleCount,
    long ActiveEventTableCount,
    long TotalEventCount,
    long PrimaryLengthBytes,
    long WalLengthBytes,
    long MaxActiveSeries,
    ushort PrimaryFormatVersion,
    ushort WalFormatVersion);

public sealed record TimeSeriesCatalogEntryDto(
    ulong SeriesId,
    string MetricName,
    IReadOnlyDictionary<string, string> Labels,
    long SampleCount);

/// <summary>
/// TopMetricsBySeriesCount ranks metric names by how many series each one has.
/// </summary>
public sealed record TimeCardinalitySnapshotDto(
    long ActiveSeriesCount,
    long TotalSampleCount,
    IReadOnlyList<TimeMetricCardinalityDto> TopMetricsBySeriesCount);

public sealed record TimeMetricCardinalityDto(string MetricName, long SeriesCount);

/// <summary>
/// A series is keyed by its metric name together with its label pairs.
/// </summary>
public sealed record TimeSeriesKeyDto(string MetricName, IReadOnlyDictionary<string, string> Labels);

/// <summary>
/// TimestampUnixNanos counts nanoseconds since the Unix epoch.
/// </summary>
public sealed record TimeSampleDto(long TimestampUnixNanos, double Value);

public sealed record TimeEventTableSchemaDto(string TableName, IReadOnlyList<TimeEventFieldDto> Fields);

/// <summary>
/// IndexKind picks how a field is indexed, if at all: None, Inverted or FullText.
/// </summary>
public sealed record TimeEventFieldDto(string Name, string WireTypeName, TimeEventFieldIndexKindDto IndexKind);

public enum TimeEventFieldIndexKindDto
{
    None,
    Inverted,
    FullText,
}

/// <summary>One cell of a wide event; when <see cref="IsNull"/> is set every typed value is null.</summary>
public sealed record TimeCellDto(
    string WireTypeName,
    bool IsNull,
    long? I64,
    ulong? U64,
    string? Utf8,
    double? F64,
    bool? Boolean);

public sealed record TimeWideEventDto(ulong EventId, long TimestampUnixNanos, ImmutableArray<TimeCellDto> Cells);

/// <summary>
/// Score ranks the hit within one search.
/// </summary>
public sealed record TimeSearchHitDto(ulong EventId, long TimestampUnixNanos, double Score);
