/*
 * Implements the time-engine wire port as a gRPC client: each public operation converts its DTO
 * arguments into a request message, calls the generated stub, checks the returned NexusStatus with
 * IsOk, and converts the wire reply back into DTOs wrapped in a Result. Every call runs inside
 * InvokeWithAmbientDatabase, which sets NexusActiveDatabase.CurrentTime to the requested database
 * name for the call and restores the earlier value afterwards. Gateway exceptions and remote
 * non-OK statuses both come back as failed Results, not as thrown exceptions. Instances come only
 * from Connect, and Dispose releases the channel that every call shares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grpc.Net.Client;
using Lorrovex.Nexus.Abstractions;
using Lorrovex.Nexus.Wire.V1;
using Robotico.Result;
using Robotico.Result.Errors;

namespace Lorrovex.Nexus.Wire.Clients;

/// <summary>
/// Holds no per-call state; the only shared mutable value it touches is
/// NexusActiveDatabase.CurrentTime, which is saved and restored around each call.
/// </summary>
public sealed class NexusRemoteTimeEngine : ITimeEngineWirePort, IDisposable
{
    /// <summary>
    /// Owned by this instance and closed in Dispose; the stub in _client is built on it, so no call
    /// can succeed once it is disposed.
    /// </summary>
    private readonly GrpcChannel _channel;
    private readonly NexusTimeEngineService.NexusTimeEngineServiceClient _client;

    /// <summary>
    /// Private so that the only way to get an instance is through Connect, which guarantees the
    /// stub and the channel belong together.
    /// </summary>
    private NexusRemoteTimeEngine(GrpcChannel channel, NexusTimeEngineService.NexusTimeEngineServiceClient client)
    {
        _channel = channel;
        _client = client;
    }

    /// <summary>
    /// Passes null TLS material on to the factory; what that means for the transport is decided in
    /// NexusWireClientFactory.ConnectChannel.
    /// </summary>
    public static Result<NexusRemoteTimeEngine> Connect(NexusConnectionUri.Parsed parsed)
        => Connect(parsed, null);

    public static Result<NexusRemoteTimeEngine> Connect(NexusConnectionUri.Parsed parsed, WireTlsMaterial? material)
    {
        Result<GrpcChannel> channelResult = NexusWireClientFactory.ConnectChannel(parsed, material);
        // If the channel cannot be built, the factory's error is passed through unchanged and no
        // client object is created.
        if (!channelResult.IsSuccess(out GrpcChannel? channel, out IError? err))
        {
            return NexusResult.Fail<NexusRemoteTimeEngine>(err);
        }

        // The null-forgiving operator is sound here because IsSuccess returned true, which means
        // the channel was produced.
        return Result.Success(new NexusRemoteTimeEngine(
            channel!,
            new NexusTimeEngineService.NexusTimeEngineServiceClient(channel!)));
    }

    public Result<TimeDoctorSnapshot> Doctor(string databaseName)
    {
        return InvokeWithAmbientDatabase(databaseName, () =>
        {
            // The request carries no fields; which database is inspected is selected only through
            // NexusActiveDatabase.CurrentTime, set by the wrapper.
            TimeDoctorResponse response = _client.Doctor(new TimeDoctorRequest());
            if (!IsOk(response.Status, out IError? error))
            {
                return Result.Error<TimeDoctorSnapshot>(error!);
            }

            // The format versions are narrowed with a ushort cast, which in the default unchecked
            // context keeps only the low 16 bits, so 65537 would read as 1.
            return Result.Success(new TimeDoctorSnapshot(
                response.PrimaryPath,
                response.WalPath,
                response.ActiveSeriesCount,
                response.TotalSampleCount,
                response.ActiveEventTableCount,
                response.TotalEventCount,
                response.PrimaryLengthBytes,
                response.WalLengthBytes,
                response.MaxActiveSeries,
                (ushort)response.PrimaryFormatVersion,
                (ushort)response.WalFormatVersion));
        });
    }

    public Result<IReadOnlyList<TimeSeriesCatalogEntryDto>> ListSeries(string databaseName, int limit)
    {
        return InvokeWithAmbientDatabase(databaseName, () =>
        {
            // The limit is passed to the server as given, with no check here for zero or negative
            // values.
            TimeListSeriesResponse response = _client.ListSeries(new TimeListSeriesRequest { Limit = limit });
            if (!IsOk(response.Status, out IError? error))
            {
                return Result.Error<IReadOnlyList<TimeSeriesCatalogEntryDto>>(error!);
            }

            List<TimeSeriesCatalogEntryDto> list = new();
            foreach (TimeSeriesCatalogEntryWire wire in response.Series)
            {
                // Ordinal comparison keeps label keys case-sensitive; if the wire repeats a key,
                // the indexer assignment lets the later value replace the earlier one.
                Dictionary<string, string> labels = new(StringComparer.Ordinal);
                foreach (TimeLabelPair label in wire.Labels)
                {
                    labels[label.Key] = label.Value;
                }

                list.Add(new TimeSeriesCatalogEntryDto(wire.SeriesId, wire.MetricName, labels, wire.SampleCount));
            }

            return Result.Success<IReadOnlyList<TimeSeriesCatalogEntryDto>>(list);
        });
    }

    public Result<TimeCardinalitySnapshotDto> GetCardinality(string databaseName, int topN)
    {
        return InvokeWithAmbientDatabase(databaseName, () =>
        {
            // The top-metrics list is copied in the order the server sends it, so any ranking
            // comes from the server.
            TimeGetCardinalityResponse response = _client.GetCardinality(new TimeGetCardinalityRequest { TopN = topN });
            if (!IsOk(response.Status, out IError? error))
            {
                return Result.Error<TimeCardinalitySnapshotDto>(error!);
            }

            List<TimeMetricCardinalityDto> top = new();
            foreach (TimeMetricCardinalityWire item in response.TopMetricsBySeriesCount)
            {
                top.Add(new TimeMetricCardinalityDto(item.MetricName, item.SeriesCount));
            }

            return Result.Success(new TimeCardinalitySnapshotDto(response.ActiveSeriesCount, response.TotalSampleCount, top));
        });
    }

    /// <summary>
    /// On success the Result carries the server's count of removed entries; the exclusive bound
    /// means a sample stamped exactly at the given nanosecond is retained.
    /// </summary>
    public Result<long> ApplyRetention(string databaseName, long retainAfterExclusiveUnixNanos)
    {
        return InvokeWithAmbientDatabase(databaseName, () =>
        {
            TimeApplyRetentionResponse response = _client.ApplyRetention(new TimeApplyRetentionRequest
            {
                RetainAfterExclusiveUnixNanos = retainAfterExclusiveUnixNanos
            });
            if (!IsOk(response.Status, out IError? error))
            {
                return Result.Error<long>(error!);
            }

            return Result.Success(response.RemovedCount);
        });
    }

    public Result<ulong> RegisterSeries(string databaseName, TimeSeriesKeyDto key)
    {
        return InvokeWithAmbientDatabase(databaseName, () =>
        {
            TimeRegisterSeriesRequest request = new()
            {
                MetricName = key.MetricName
            };

            // Labels are copied in the enumeration order of key.Labels, so the order on the wire
            // depends on the DTO's collection.
            foreach (KeyValuePair<string, string> label in key.Labels)
            {
                request.Labels.Add(new TimeLabelPair { Key = label.Key, Value = label.Value });
            }

            TimeRegisterSeriesResponse response = _client.RegisterSeries(request);
            if (!IsOk(response.Status, out IError? error))
            {
                return Result.Error<ulong>(error!);
            }

            return Result.Success(response.SeriesId);
        });
    }

    /// <summary>
    /// A single-sample append has no payload to return, so the status alone is turned into a plain
    /// Result through ToResult.
    /// </summary>
    public Result AppendSample(string databaseName, ulong seriesId, long timestampUnixNanos, double value)
    {
        return InvokeWithAmbientDatabase(databaseName, () =>
        {
            return ToResult(_client.AppendSample(new TimeAppendSampleRequest
            {
                SeriesId = seriesId,
                TimestampUnixNanos = timestampUnixNanos,
                Value = value
            }).Status);
        });
    }

    public Result AppendSampleBatch(string databaseName, ulong seriesId, IReadOnlyList<TimeSampleDto> samples)
    {
        return InvokeWithAmbientDatabase(databaseName, () =>
        {
            TimeAppendSampleBatchRequest request = new()
            {
                SeriesId = seriesId
            };
            // An empty sample list still sends one request for the series, carrying zero samples.
            foreach (TimeSampleDto s in samples)
            {
                request.Samples.Add(new TimeSampleWire
                {
                    TimestampUnixNanos = s.TimestampUnixNanos,
                    Value = s.Value
                });
            }

            TimeAppendSampleBatchResponse response = _client.AppendSampleBatch(request);
            return ToResult(response.Status);
        });
    }

    public Result<IReadOnlyList<TimeSampleDto>> QueryRange(string databaseName, ulong seriesId, long fromInclusive, long toExclusive, int limit)
    {
        return InvokeWithAmbientDatabase(databaseName, () =>
        {
            // The range is half-open: fromInclusive is included and toExclusive is not, so
            // from=100 and to=200 covers timestamps 100 through 199.
            TimeQueryRangeResponse response = _client.QueryRange(new TimeQueryRangeRequest
            {
                SeriesId = seriesId,
                FromInclusive = fromInclusive,
                ToExclusive = toExclusive,
                Limit = limit
            });
            if (!IsOk(response.Status, out IError? error))
            {
                return Result.Error<IReadOnlyList<TimeSampleDto>>(error!);
            }

            // ToList materialises the samples before returning, so the Result holds its own list
            // of DTOs and not a lazy query over the response.
            return Result.Success<IReadOnlyList<TimeSampleDto>>(response.Samples
                .Select(s => new TimeSampleDto(s.TimestampUnixNanos, s.Value))
                .ToList());
        });
    }

    public Result<TimeSampleDto?> Last(string databaseName, ulong seriesId)
    {
        return InvokeWithAmbientDatabase(databaseName, () =>
        {
            TimeLastResponse response = _client.Last(new TimeLastRequest { SeriesId = seriesId });
            if (!IsOk(response.Status, out IError? error))
            {
                return Result.Error<TimeSampleDto?>(error!);
            }

            // When HasSample is false the call still succeeds, with a null value, which keeps
            // "series has no samples" apart from a failed call.
            return Result.Success(response.HasSample
                ? new TimeSampleDto(response.Sample.TimestampUnixNanos, response.Sample.Value)
                : null);
        });
    }

    public Result<ulong> RegisterEventTable(string databaseName, TimeEventTableSchemaDto schema)
    {
        return InvokeWithAmbientDatabase(databaseName, () =>
        {
            TimeRegisterEventTableRequest request = new()
            {
                TableName = schema.TableName
            };
            // Each field's index kind is translated through MapIndexKind, so DTO values with no
            // mapping are registered as unindexed.
            foreach (TimeEventFieldDto field in schema.Fields)
            {
                request.Fields.Add(new TimeEventFieldWire
                {
                    Name = field.Name,
                    WireTypeName = field.WireTypeName,
                    IndexKind = MapIndexKind(field.IndexKind)
                });
            }

            TimeRegisterEventTableResponse response = _client.RegisterEventTable(request);
            if (!IsOk(response.Status, out IError? error))
            {
                return Result.Error<ulong>(error!);
            }

            return Result.Success(response.TableId);
        });
    }

    public Result<ulong> AppendEvent(string databaseName, ulong tableId, long timestampUnixNanos, IReadOnlyList<TimeCellDto> cells)
    {
        return InvokeWithAmbientDatabase(databaseName, () =>
        {
            TimeAppendEventRequest request = new()
            {
                TableId = tableId,
                TimestampUnixNanos = timestampUnixNanos
            };
            foreach (TimeCellDto cell in cells)
            {
                // Cells go through ToWire, which turns null value slots into defaults and relies
                // on IsNull to carry the null flag.
                request.Cells.Add(ToWire(cell));
            }

            TimeAppendEventResponse response = _client.AppendEvent(request);
            if (!IsOk(response.Status, out IError? error))
            {
                return Result.Error<ulong>(error!);
            }

            return Result.Success(response.EventId);
        });
    }

    public Result<IReadOnlyList<TimeWideEventDto>> QueryEvents(string databaseName, ulong tableId, long fromInclusive, long toExclusive, int limit)
    {
        return InvokeWithAmbientDatabase(databaseName, () =>
        {
            // QueryEvents and LookupInverted both receive a TimeQueryEventsResponse and share
            // ToEventsResult for the status check and conversion.
            TimeQueryEventsResponse response = _client.QueryEvents(new TimeQueryEventsRequest
            {
                TableId = tableId,
                FromInclusive = fromInclusive,
                ToExclusive = toExclusive,
                Limit = limit
            });
            return ToEventsResult(response);
        });
    }

    public Result<IReadOnlyList<TimeWideEventDto>> LookupInverted(
        string databaseName,
        ulong tableId,
        ushort fieldOrdinal,
        string exactValue,
        int limit)
    {
        return InvokeWithAmbientDatabase(databaseName, () =>
        {
            TimeQueryEventsResponse response = _client.LookupInverted(new TimeLookupInvertedRequest
            {
                TableId = tableId,
                FieldOrdinal = fieldOrdinal,
                ExactValue = exactValue,
                Limit = limit
            });
            // The field ordinal selects which column of the table is matched exactly against
            // exactValue.
            return ToEventsResult(response);
        });
    }

    public Result<IReadOnlyList<TimeSearchHitDto>> SearchFullText(
        string databaseName,
        ulong tableId,
        ushort fieldOrdinal,
        string query,
        int limit)
    {
        return InvokeWithAmbientDatabase(databaseName, () =>
        {
            TimeSearchFullTextResponse response = _client.SearchFullText(new TimeSearchFullTextRequest
            {
                TableId = tableId,
                FieldOrdinal = fieldOrdinal,
                Query = query,
                Limit = limit
            });
            if (!IsOk(response.Status, out IError? error))
            {
                return Result.Error<IReadOnlyList<TimeSearchHitDto>>(error!);
            }

            // Each hit is reduced to its event id, timestamp and score, kept in server order.
            return Result.Success<IReadOnlyList<TimeSearchHitDto>>(response.Hits
                .Select(h => new TimeSearchHitDto(h.EventId, h.TimestampUnixNanos, h.Score))
                .ToList());
        });
    }

    /// <summary>
    /// Closes the shared channel; afterwards calls through _client fail, and the wrapper reports
    /// that failure as an NXS_WIRE error.
    /// </summary>
    public void Dispose() => _channel.Dispose();

    /// <summary>
    /// Saves the current database name, installs databaseName, runs the call, and restores the
    /// saved value in finally, so the earlier value returns even after an exception or a nested
    /// call. Only RpcException (reported with its status detail) and InvalidOperationException
    /// (reported with its message) become NXS_WIRE failures; any other exception still propagates,
    /// but only after the restore.
    /// </summary>
    private static Result<T> InvokeWithAmbientDatabase<T>(string databaseName, Func<Result<T>> action)
    {
        string? previous = NexusActiveDatabase.CurrentTime;
        try
        {
            NexusActiveDatabase.CurrentTime = databaseName;
            return action();
        }
        catch (Grpc.Core.RpcException ex)
        {
            return NexusResult.Fail<T>("NXS_WIRE: " + ex.Status.Detail, "NXS_WIRE");
        }
        catch (InvalidOperationException ex)
        {
            return NexusResult.Fail<T>("NXS_WIRE: " + ex.Message, "NXS_WIRE");
        }
        finally
        {
            NexusActiveDatabase.CurrentTime = previous;
        }
    }

    /// <summary>
    /// Same save, set and restore sequence as the generic overload, for operations whose Result
    /// carries no value.
    /// </summary>
    private static Result InvokeWithAmbientDatabase(string databaseName, Func<Result> action)
    {
        string? previous = NexusActiveDatabase.CurrentTime;
        try
        {
            NexusActiveDatabase.CurrentTime = databaseName;
            return action();
        }
        catch (Grpc.Core.RpcException ex)
        {
            return NexusResult.Fail("NXS_WIRE: " + ex.Status.Detail, "NXS_WIRE");
        }
        catch (InvalidOperationException ex)
        {
            return NexusResult.Fail("NXS_WIRE: " + ex.Message, "NXS_WIRE");
        }
        finally
        {
            NexusActiveDatabase.CurrentTime = previous;
        }
    }

    /// <summary>
    /// Shared by QueryEvents and LookupInverted; a non-OK status returns the remote error before
    /// any events are converted.
    /// </summary>
    private static Result<IReadOnlyList<TimeWideEventDto>> ToEventsResult(TimeQueryEventsResponse response)
    {
        if (!IsOk(response.Status, out IError? error))
        {
            return Result.Error<IReadOnlyList<TimeWideEventDto>>(error!);
        }

        List<TimeWideEventDto> events = new(response.Events.Count);
        foreach (TimeWideEventWire e in response.Events)
        {
            // The builder is created with capacity equal to the cell count; MoveToImmutable
            // requires Count to equal Capacity and throws InvalidOperationException otherwise,
            // which holds here because exactly one cell is added per wire cell.
            System.Collections.Immutable.ImmutableArray<TimeCellDto>.Builder cells = System.Collections.Immutable.ImmutableArray.CreateBuilder<TimeCellDto>(e.Cells.Count);
            foreach (TimeCellWire c in e.Cells)
            {
                cells.Add(ToDto(c));
            }

            events.Add(new TimeWideEventDto(e.EventId, e.TimestampUnixNanos, cells.MoveToImmutable()));
        }

        return Result.Success<IReadOnlyList<TimeWideEventDto>>(events);
    }

    /// <summary>
    /// Protobuf fields cannot be null, so each missing value becomes 0, an empty string or false;
    /// for example, a null text cell is sent as Utf8 "" with IsNull true.
    /// </summary>
    private static TimeCellWire ToWire(TimeCellDto cell) => new()
    {
        WireTypeName = cell.WireTypeName,
        IsNull = cell.IsNull,
        I64 = cell.I64 ?? 0,
        U64 = cell.U64 ?? 0,
        Utf8 = cell.Utf8 ?? string.Empty,
        F64 = cell.F64 ?? 0,
        Boolean = cell.Boolean ?? false
    };

    /// <summary>
    /// When IsNull is set every value slot becomes null; otherwise all five slots are filled from
    /// the wire, so an integer cell holding 5 yields I64 5 with U64 0, Utf8 "", F64 0 and Boolean
    /// false beside it.
    /// </summary>
    private static TimeCellDto ToDto(TimeCellWire wire)
    {
        return new TimeCellDto(
            wire.WireTypeName,
            wire.IsNull,
            wire.IsNull ? null : wire.I64,
            wire.IsNull ? null : wire.U64,
            wire.IsNull ? null : wire.Utf8,
            wire.IsNull ? null : wire.F64,
            wire.IsNull ? null : wire.Boolean);
    }

    /// <summary>
    /// Any DTO value outside the three listed ones falls back to no index instead of failing.
    /// </summary>
    private static TimeEventFieldIndexKind MapIndexKind(TimeEventFieldIndexKindDto kind)
        => kind switch
        {
            TimeEventFieldIndexKindDto.Inverted => TimeEventFieldIndexKind.TimeIndexInverted,
            TimeEventFieldIndexKindDto.FullText => TimeEventFieldIndexKind.TimeIndexFullText,
            TimeEventFieldIndexKindDto.None => TimeEventFieldIndexKind.TimeIndexNone,
            _ => TimeEventFieldIndexKind.TimeIndexNone
        };

    /// <summary>
    /// Adapts IsOk to the valueless Result used by the append operations.
    /// </summary>
    private static Result ToResult(NexusStatus status)
    {
        if (!IsOk(status, out IError? error))
        {
            return Result.Error(error!);
        }

        return Result.Success();
    }

    /// <summary>
    /// A status counts as OK only when it is present and its code is exactly "OK" under ordinal
    /// comparison, so "ok" or a null status fails. A blank message or code is replaced with a
    /// generic NXS_WIRE text or code; for example, Code "NOT_FOUND" with an empty message gives the
    /// message "NXS_WIRE: remote engine returned non-OK status" and keeps the code "NOT_FOUND".
    /// </summary>
    private static bool IsOk(NexusStatus status, out IError? error)
    {
        if (status is null || !string.Equals(status.Code, "OK", System.StringComparison.Ordinal))
        {
            error = new SimpleError(
                string.IsNullOrWhiteSpace(status?.Message) ? "NXS_WIRE: remote engine returned non-OK status" : status!.Message,
                string.IsNullOrWhiteSpace(status?.Code) ? "NXS_WIRE" : status!.Code);
            return false;
        }

        error = null;
        return true;
    }
}
