// Part of the stand-in for the Nexus server: the time-series and wide-event engine, in memory,
// one store per nexus-database header value.
namespace Lorrovex.Nexus.StandIn;

using System.Globalization;
using System.Text.RegularExpressions;
using Grpc.Core;
using Lorrovex.Nexus.Wire.V1;

/// <summary>The series and event tables of one database; a series or table id is its index + 1.</summary>
sealed class TimeStore
{
    public readonly List<TimeSeries> Series = new();
    public readonly List<TimeTable> Tables = new();
}

sealed class TimeSeries(string metric, List<TimeLabelPair> labels)
{
    public string Metric { get; } = metric;
    public List<TimeLabelPair> Labels { get; } = labels;
    public SortedDictionary<long, double> Samples { get; } = new();
}

sealed class TimeTable(string name, IReadOnlyList<TimeEventFieldWire> fields)
{
    public string Name { get; } = name;
    public IReadOnlyList<TimeEventFieldWire> Fields { get; } = fields;
    public List<TimeWideEventWire> Events { get; } = new();
    public ulong LastEventId { get; set; }
}

sealed class TimeEngineStandIn(PerDatabase<TimeStore> stores) : NexusTimeEngineService.NexusTimeEngineServiceBase
{
    /// <summary>
    /// The stand-in keeps no files: the primary path names the database's in-memory store and its
    /// length is that of the samples (16 bytes each) and events (their wire size) it holds. Writes
    /// apply at once, so there is no WAL (empty path, 0 bytes); there is no series cap (0), and
    /// both formats are the stand-in's version 1.
    /// </summary>
    public override Task<TimeDoctorResponse> Doctor(TimeDoctorRequest request, ServerCallContext context)
    {
        var store = stores.For(context);
        lock (store)
        {
            return Task.FromResult(new TimeDoctorResponse
            {
                Status = WireStatus.Ok(),
                PrimaryPath = $"memory:{context.Database()}/primary",
                WalPath = string.Empty,
                ActiveSeriesCount = store.Series.Count,
                TotalSampleCount = SampleCount(store),
                ActiveEventTableCount = store.Tables.Count,
                TotalEventCount = store.Tables.Sum(t => t.Events.Count),
                PrimaryLengthBytes = 16 * SampleCount(store) + store.Tables.Sum(t => t.Events.Sum(e => (long)e.CalculateSize())),
                WalLengthBytes = 0,
                MaxActiveSeries = 0,
                PrimaryFormatVersion = 1,
                WalFormatVersion = 1,
            });
        }
    }

    public override Task<TimeListSeriesResponse> ListSeries(TimeListSeriesRequest request, ServerCallContext context)
    {
        var store = stores.For(context);
        lock (store)
        {
            var response = new TimeListSeriesResponse { Status = WireStatus.Ok() };
            response.Series.AddRange(store.Series.Take(request.Limit).Select((s, i) => new TimeSeriesCatalogEntryWire
            {
                SeriesId = (ulong)i + 1,
                MetricName = s.Metric,
                Labels = { s.Labels },
                SampleCount = s.Samples.Count,
            }));
            return Task.FromResult(response);
        }
    }

    public override Task<TimeGetCardinalityResponse> GetCardinality(TimeGetCardinalityRequest request, ServerCallContext context)
    {
        var store = stores.For(context);
        lock (store)
        {
            var response = new TimeGetCardinalityResponse
            {
                Status = WireStatus.Ok(),
                ActiveSeriesCount = store.Series.Count,
                TotalSampleCount = SampleCount(store),
            };
            response.TopMetricsBySeriesCount.AddRange(store.Series
                .GroupBy(s => s.Metric, StringComparer.Ordinal)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                .Take(request.TopN)
                .Select(g => new TimeMetricCardinalityWire { MetricName = g.Key, SeriesCount = g.Count() }));
            return Task.FromResult(response);
        }
    }

    /// <summary>Drops the samples and events at or before the bound, of every series and table.</summary>
    public override Task<TimeApplyRetentionResponse> ApplyRetention(TimeApplyRetentionRequest request, ServerCallContext context)
    {
        var bound = request.RetainAfterExclusiveUnixNanos;
        var store = stores.For(context);
        lock (store)
        {
            long removed = 0;
            foreach (var series in store.Series)
            {
                foreach (var timestamp in series.Samples.Keys.TakeWhile(t => t <= bound).ToList())
                {
                    removed += series.Samples.Remove(timestamp) ? 1 : 0;
                }
            }

            removed += store.Tables.Sum(t => t.Events.RemoveAll(e => e.TimestampUnixNanos <= bound));
            return Task.FromResult(new TimeApplyRetentionResponse { Status = WireStatus.Ok(), RemovedCount = removed });
        }
    }

    /// <summary>A series is its metric and label set: the same key, in any label order, gives the same id.</summary>
    public override Task<TimeRegisterSeriesResponse> RegisterSeries(TimeRegisterSeriesRequest request, ServerCallContext context)
    {
        var labels = request.Labels.OrderBy(l => l.Key, StringComparer.Ordinal).ToList();
        var store = stores.For(context);
        lock (store)
        {
            var index = store.Series.FindIndex(s => s.Metric == request.MetricName && s.Labels.SequenceEqual(labels));
            if (index < 0)
            {
                store.Series.Add(new TimeSeries(request.MetricName, labels));
                index = store.Series.Count - 1;
            }

            return Task.FromResult(new TimeRegisterSeriesResponse { Status = WireStatus.Ok(), SeriesId = (ulong)index + 1 });
        }
    }

    public override Task<TimeAppendSampleResponse> AppendSample(TimeAppendSampleRequest request, ServerCallContext context) =>
        Task.FromResult(new TimeAppendSampleResponse
        {
            Status = Append(stores.For(context), request.SeriesId,
                [new TimeSampleWire { TimestampUnixNanos = request.TimestampUnixNanos, Value = request.Value }]),
        });

    public override Task<TimeAppendSampleBatchResponse> AppendSampleBatch(TimeAppendSampleBatchRequest request, ServerCallContext context) =>
        Task.FromResult(new TimeAppendSampleBatchResponse { Status = Append(stores.For(context), request.SeriesId, request.Samples) });

    public override Task<TimeQueryRangeResponse> QueryRange(TimeQueryRangeRequest request, ServerCallContext context)
    {
        var store = stores.For(context);
        lock (store)
        {
            if (SeriesOf(store, request.SeriesId) is not { } series)
            {
                return Task.FromResult(new TimeQueryRangeResponse { Status = NoSeries(request.SeriesId) });
            }

            var response = new TimeQueryRangeResponse { Status = WireStatus.Ok() };
            response.Samples.AddRange(series.Samples
                .Where(s => s.Key >= request.FromInclusive && s.Key < request.ToExclusive)
                .Take(request.Limit)
                .Select(s => new TimeSampleWire { TimestampUnixNanos = s.Key, Value = s.Value }));
            return Task.FromResult(response);
        }
    }

    public override Task<TimeLastResponse> Last(TimeLastRequest request, ServerCallContext context)
    {
        var store = stores.For(context);
        lock (store)
        {
            if (SeriesOf(store, request.SeriesId) is not { } series)
            {
                return Task.FromResult(new TimeLastResponse { Status = NoSeries(request.SeriesId) });
            }

            var response = new TimeLastResponse { Status = WireStatus.Ok(), HasSample = series.Samples.Count > 0 };
            if (response.HasSample)
            {
                var last = series.Samples.Last();
                response.Sample = new TimeSampleWire { TimestampUnixNanos = last.Key, Value = last.Value };
            }

            return Task.FromResult(response);
        }
    }

    public override Task<TimeRegisterEventTableResponse> RegisterEventTable(TimeRegisterEventTableRequest request, ServerCallContext context)
    {
        var store = stores.For(context);
        lock (store)
        {
            if (store.Tables.Any(t => t.Name == request.TableName))
            {
                return Task.FromResult(new TimeRegisterEventTableResponse
                {
                    Status = WireStatus.Error("ALREADY_EXISTS", $"event table '{request.TableName}' already exists"),
                });
            }

            store.Tables.Add(new TimeTable(request.TableName, request.Fields.ToList()));
            return Task.FromResult(new TimeRegisterEventTableResponse { Status = WireStatus.Ok(), TableId = (ulong)store.Tables.Count });
        }
    }

    /// <summary>An event has one cell per field, each of its field's wire type or null.</summary>
    public override Task<TimeAppendEventResponse> AppendEvent(TimeAppendEventRequest request, ServerCallContext context)
    {
        var store = stores.For(context);
        lock (store)
        {
            if (TableOf(store, request.TableId) is not { } table)
            {
                return Task.FromResult(new TimeAppendEventResponse { Status = NoTable(request.TableId) });
            }

            if (request.Cells.Count != table.Fields.Count
                || request.Cells.Zip(table.Fields).Any(p => p.First.WireTypeName != p.Second.WireTypeName))
            {
                return Task.FromResult(new TimeAppendEventResponse
                {
                    Status = WireStatus.Error("INVALID_ARGUMENT", $"cells do not match the fields of event table '{table.Name}'"),
                });
            }

            table.LastEventId++;
            table.Events.Add(new TimeWideEventWire
            {
                EventId = table.LastEventId,
                TimestampUnixNanos = request.TimestampUnixNanos,
                Cells = { request.Cells },
            });
            return Task.FromResult(new TimeAppendEventResponse { Status = WireStatus.Ok(), EventId = table.LastEventId });
        }
    }

    public override Task<TimeQueryEventsResponse> QueryEvents(TimeQueryEventsRequest request, ServerCallContext context) =>
        Task.FromResult(FindEvents(stores.For(context), request.TableId, 0, null, request.Limit,
            e => e.TimestampUnixNanos >= request.FromInclusive && e.TimestampUnixNanos < request.ToExclusive));

    /// <summary>Events whose cell of an inverted field reads exactly the value (a scan, not an index).</summary>
    public override Task<TimeQueryEventsResponse> LookupInverted(TimeLookupInvertedRequest request, ServerCallContext context) =>
        Task.FromResult(FindEvents(stores.For(context), request.TableId, request.FieldOrdinal, TimeEventFieldIndexKind.TimeIndexInverted, request.Limit,
            e => CellText(e.Cells[(int)request.FieldOrdinal]) == request.ExactValue));

    /// <summary>
    /// Hits are the events whose cell of a full-text field holds a word of the query (words are
    /// runs of letters and digits, compared ignoring case); the score counts the matching words.
    /// </summary>
    public override Task<TimeSearchFullTextResponse> SearchFullText(TimeSearchFullTextRequest request, ServerCallContext context)
    {
        var store = stores.For(context);
        lock (store)
        {
            if (FieldStatus(store, request.TableId, request.FieldOrdinal, TimeEventFieldIndexKind.TimeIndexFullText) is { } status)
            {
                return Task.FromResult(new TimeSearchFullTextResponse { Status = status });
            }

            var words = Words(request.Query).ToHashSet();
            var response = new TimeSearchFullTextResponse { Status = WireStatus.Ok() };
            response.Hits.AddRange(TableOf(store, request.TableId)!.Events
                .Select(e => new TimeSearchHitWire
                {
                    EventId = e.EventId,
                    TimestampUnixNanos = e.TimestampUnixNanos,
                    Score = Words(CellText(e.Cells[(int)request.FieldOrdinal])).Count(words.Contains),
                })
                .Where(h => h.Score > 0)
                .OrderByDescending(h => h.Score)
                .ThenBy(h => h.TimestampUnixNanos)
                .ThenBy(h => h.EventId)
                .Take(request.Limit));
            return Task.FromResult(response);
        }
    }

    static TimeQueryEventsResponse FindEvents(
        TimeStore store,
        ulong tableId,
        uint ordinal,
        TimeEventFieldIndexKind? kind,
        int limit,
        Func<TimeWideEventWire, bool> match)
    {
        lock (store)
        {
            if (FieldStatus(store, tableId, ordinal, kind) is { } status)
            {
                return new TimeQueryEventsResponse { Status = status };
            }

            var table = TableOf(store, tableId)!;
            var response = new TimeQueryEventsResponse { Status = WireStatus.Ok() };
            response.Events.AddRange(table.Events
                .Where(match)
                .OrderBy(e => e.TimestampUnixNanos)
                .ThenBy(e => e.EventId)
                .Take(limit));
            return response;
        }
    }

    /// <summary>Null when the table exists and, when a kind is asked for, has the field with that index kind.</summary>
    static NexusStatus? FieldStatus(TimeStore store, ulong tableId, uint ordinal, TimeEventFieldIndexKind? kind)
    {
        if (TableOf(store, tableId) is not { } table)
        {
            return NoTable(tableId);
        }

        if (kind is null)
        {
            return null;
        }

        if (ordinal >= table.Fields.Count)
        {
            return WireStatus.Error("INVALID_ARGUMENT", $"event table '{table.Name}' has no field {ordinal}");
        }

        return table.Fields[(int)ordinal].IndexKind == kind
            ? null
            : WireStatus.Error("FAILED_PRECONDITION", $"field '{table.Fields[(int)ordinal].Name}' has no {kind} index");
    }

    static NexusStatus Append(TimeStore store, ulong seriesId, IEnumerable<TimeSampleWire> samples)
    {
        lock (store)
        {
            if (SeriesOf(store, seriesId) is not { } series)
            {
                return NoSeries(seriesId);
            }

            foreach (var sample in samples)
            {
                series.Samples[sample.TimestampUnixNanos] = sample.Value;
            }

            return WireStatus.Ok();
        }
    }

    /// <summary>A cell's value as text, read from the slot its wire type names; null for a null cell.</summary>
    static string? CellText(TimeCellWire cell) => cell.IsNull ? null : cell.WireTypeName switch
    {
        "i64" => cell.I64.ToString(CultureInfo.InvariantCulture),
        "u64" => cell.U64.ToString(CultureInfo.InvariantCulture),
        "f64" => cell.F64.ToString(CultureInfo.InvariantCulture),
        "boolean" => cell.Boolean ? "true" : "false",
        _ => cell.Utf8,
    };

    static IEnumerable<string> Words(string? text) =>
        Regex.Split(text ?? string.Empty, @"[^\p{L}\p{Nd}]+").Where(w => w.Length > 0).Select(w => w.ToLowerInvariant());

    static long SampleCount(TimeStore store) => store.Series.Sum(s => (long)s.Samples.Count);

    static TimeSeries? SeriesOf(TimeStore store, ulong id) =>
        id >= 1 && id <= (ulong)store.Series.Count ? store.Series[(int)id - 1] : null;

    static TimeTable? TableOf(TimeStore store, ulong id) =>
        id >= 1 && id <= (ulong)store.Tables.Count ? store.Tables[(int)id - 1] : null;

    static NexusStatus NoSeries(ulong id) => WireStatus.Error("NOT_FOUND", $"series {id} not found");

    static NexusStatus NoTable(ulong id) => WireStatus.Error("NOT_FOUND", $"event table {id} not found");
}
