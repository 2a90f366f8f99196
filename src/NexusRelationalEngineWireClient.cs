/*
 * Implements the relational engine wire port as a gRPC client for a `nexus+relational` URI.
 * `Connect` parses the URI and checks its scheme. It then opens a channel and pings the engine
 * before it builds an instance bound to the URI's database. Each operation that reaches the server
 * builds a request message and runs the call inside `NexusWireRpc.Invoke`, which maps the reply
 * status into a `Result`; some operations return a `FailClosed` result without any RPC. Methods
 * that take a database name first compare it with the bound database through `Bound`. The instance
 * owns the channel until `Dispose` releases it.
 */
namespace Lorrovex.Nexus.Wire.Clients;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;

using Grpc.Core;
using Grpc.Net.Client;

using Lorrovex.Nexus.Abstractions;
using Lorrovex.Nexus.Wire.V1;

using LorrovexDb;
using LorrovexWire;

using Robotico.Result;

/// <summary>Welnezo-only <see cref="IRelationalEngineWirePort" /> over <c>nexus+relational://</c>.</summary>
public sealed class NexusRelationalEngineWireClient : IRelationalEngineWirePort, IDisposable
{
    /// <summary>
    /// Owned by this instance and released in `Dispose`; `Connect` disposes it itself on every
    /// failure after the channel opens.
    /// </summary>
    private readonly GrpcChannel _channel;
    /// <summary>
    /// Generated stub over `_channel`, used by every RPC method below.
    /// </summary>
    private readonly NexusRelationalEngineService.NexusRelationalEngineServiceClient _client;
    /// <summary>
    /// Database named in the connection URI. The request messages built here carry no database
    /// name, so methods that take one check it against this value through `Bound` rather than
    /// sending it.
    /// </summary>
    private readonly string _boundDatabase;
    /// <summary>
    /// Lets `Dispose` run its body only once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Private, so instances come only from `Connect` after a successful ping, which is why
    /// `IsStarted` is set to true unconditionally.
    /// </summary>
    private NexusRelationalEngineWireClient(
        GrpcChannel channel,
        NexusRelationalEngineService.NexusRelationalEngineServiceClient client,
        string boundDatabase,
        string wireEngineVersion)
    {
        this._channel = channel;
        this._client = client;
        this._boundDatabase = boundDatabase;
        this.WireEngineVersion = wireEngineVersion;
        this.IsStarted = true;
    }

    /// <inheritdoc />
    public bool IsStarted { get; }

    /// <inheritdoc />
    public string WireEngineVersion { get; }

    /// <summary>Connects to a <c>nexus+relational://</c> wire URI.</summary>
    /// <param name="connectionUri">Wire connection URI.</param>
    /// <param name="material">Optional wire TLS material.</param>
    /// <returns>Connected relational wire client.</returns>
    public static Result<NexusRelationalEngineWireClient> Connect(
        string connectionUri,
        WireTlsMaterial? material = null)
    {
        // Parse failures are returned as they are, before any network work.
        var parsed = NexusConnectionUri.TryParse(connectionUri);
        if (!parsed.IsSuccess(out var uri, out var error)) {
            return NexusResult.Fail<NexusRelationalEngineWireClient>(error!);
        }

        // Ordinal comparison, so the scheme must match exactly, case included; any other scheme
        // fails with the `NXS_VIEW` code.
        if (!string.Equals(uri!.Scheme, "nexus+relational", StringComparison.Ordinal)) {
            return NexusResult.Fail<NexusRelationalEngineWireClient>(
                $"NXS_VIEW_SCHEME: expected nexus+relational, got '{uri.Scheme}'", "NXS_VIEW");
        }

        // Opens the channel with the optional TLS material. From here on, every failure path must
        // dispose the channel because no instance owns it yet.
        var channelResult = NexusWireClientFactory.ConnectChannel(uri, material);
        if (!channelResult.IsSuccess(out var channel, out var chErr)) {
            return NexusResult.Fail<NexusRelationalEngineWireClient>(chErr!);
        }

        var client = new NexusRelationalEngineService.NexusRelationalEngineServiceClient(channel!);
        try {
            // A synchronous ping proves the engine answers before a client is handed out. A reply
            // can still carry an error status, so that status is checked separately from transport
            // errors.
            var ping = client.Ping(new RelationalPingRequest());
            var status = NexusWireStatusResult.FromStatus(ping.Status);
            if (status.IsError(out var statusError)) {
                channel!.Dispose();
                return NexusResult.Fail<NexusRelationalEngineWireClient>(statusError!);
            }

            // A missing or whitespace-only version is stored as "unknown", so `WireEngineVersion`
            // is never blank.
            var engineVersion = string.IsNullOrWhiteSpace(ping.EngineVersion)
                ? "unknown"
                : ping.EngineVersion;

            // Ownership of the channel passes to the new instance here.
            return Result.Success(new NexusRelationalEngineWireClient(channel!, client, uri.Database, engineVersion));
        } catch (RpcException ex) {
            channel!.Dispose();
            return NexusResult.Fail<NexusRelationalEngineWireClient>($"NXS_WIRE: {ex.Status.Detail}", "NXS_WIRE");
        }
    }

    /// <inheritdoc />
    public Result InsertInt32Row(string logicalTypeName, int primaryKey)
        => NexusWireRpc.Invoke(() => this._client.InsertInt32Row(
            new RelationalInsertInt32RowRequest { LogicalTypeName = logicalTypeName, PrimaryKey = primaryKey }).Status);

    /// <inheritdoc />
    public Result<int> InsertInt32Rows(string logicalTypeName, IReadOnlyList<int> primaryKeys)
    {
        // Keys are copied into the repeated field in list order before the call. An empty list
        // still sends a request with no keys.
        var request = new RelationalInsertInt32RowsRequest { LogicalTypeName = logicalTypeName };
        request.PrimaryKeys.AddRange(primaryKeys);
        return NexusWireRpc.Invoke(() => {
            var response = this._client.InsertInt32Rows(request);
            // Pairs the reply status with the server-reported `InsertedCount`.
            return NexusWireRpc.FromStatus(response.Status, response.InsertedCount);
        });
    }

    /// <inheritdoc />
    public Result<int> InsertInt32RowsFlat(string logicalTypeName, int[] flat, int colCount, int rowCount)
        => NexusWireRpc.FailClosed<int>("NXS_WIRE: flat Int32 insert is not on the Welnezo view client");

    /// <inheritdoc />
    public Result<int> UpdateInt32RowsInPlace(string logicalTypeName, ImmutableArray<ImmutableArray<int>> rows)
        => NexusWireRpc.FailClosed<int>("NXS_WIRE: Int32 in-place update is not on the Welnezo view client");

    /// <inheritdoc />
    public Result<int> UpdateInt32RowsInPlaceFlat(string logicalTypeName, int[] flat, int colCount)
        => NexusWireRpc.FailClosed<int>("NXS_WIRE: flat Int32 update is not on the Welnezo view client");

    /// <inheritdoc />
    public Result DeleteInt32Row(string logicalTypeName, int primaryKey)
        => NexusWireRpc.Invoke(() => this._client.DeleteInt32Row(
            new RelationalDeleteInt32RowRequest { LogicalTypeName = logicalTypeName, PrimaryKey = primaryKey }).Status);

    /// <inheritdoc />
    public Result<int> DeleteInt32Rows(string logicalTypeName, IReadOnlyList<int> primaryKeys)
    {
        // Same batching as the insert. Duplicate keys are sent as given, with no client-side
        // dedup.
        var request = new RelationalDeleteInt32RowsRequest { LogicalTypeName = logicalTypeName };
        request.PrimaryKeys.AddRange(primaryKeys);
        return NexusWireRpc.Invoke(() => {
            var response = this._client.DeleteInt32Rows(request);
            return NexusWireRpc.FromStatus(response.Status, response.DeletedCount);
        });
    }

    /// <inheritdoc />
    public Result<int> DeleteInt32PrimaryKeyHalfOpenRange(string logicalTypeName, int loInclusive, int hiExclusive)
        => NexusWireRpc.FailClosed<int>("NXS_WIRE: Int32 PK range delete is not on the Welnezo view client");

    /// <inheritdoc />
    public Result<long> GetVisibleRowCount(string logicalTypeName)
        => NexusWireRpc.Invoke(() => {
            // The row count from the reply is paired with its status; nothing is computed
            // client-side.
            var response = this._client.GetVisibleRowCount(new RelationalGetVisibleRowCountRequest { LogicalTypeName = logicalTypeName });
            return NexusWireRpc.FromStatus(response.Status, response.RowCount);
        });

    /// <inheritdoc />
    public Result<long> GetCommittedPhysicalRowCount(string logicalTypeName)
        => NexusWireRpc.Invoke(() => {
            // Same shape as the visible count but asks a different RPC; the client does not
            // compare the two counts.
            var response = this._client.GetCommittedPhysicalRowCount(new RelationalGetCommittedPhysicalRowCountRequest { LogicalTypeName = logicalTypeName });
            return NexusWireRpc.FromStatus(response.Status, response.RowCount);
        });

    /// <inheritdoc />
    public Result<RelationalDatabaseSchemasSnapshot> GetDatabaseSchemas(string databaseName)
    {
        // A database mismatch returns here without contacting the server.
        var bind = this.Bound(databaseName);
        if (bind.IsError(out var error)) {
            return NexusResult.Fail<RelationalDatabaseSchemasSnapshot>(error!);
        }

        return NexusWireRpc.Invoke(() => {
            // The request has no fields, so nothing in it names a database; this is why the
            // `Bound` check must pass first.
            var response = this._client.GetDatabaseSchemas(new RelationalGetDatabaseSchemasRequest());
            // The status is checked before mapping so the mapper never reads a failed reply.
            var status = NexusWireStatusResult.FromStatus(response.Status);
            if (status.IsError(out var statusError)) {
                return NexusResult.Fail<RelationalDatabaseSchemasSnapshot>(statusError!);
            }

            return Result.Success(NexusViewWireClientMapper.ReadSchemas(response));
        });
    }

    /// <inheritdoc />
    public Result<RelationalTableRowsSnapshot> GetTableRows(
        string databaseName,
        string schemaName,
        string tableName,
        int skip,
        int limit,
        string? filter)
    {
        var bind = this.Bound(databaseName);
        if (bind.IsError(out var error)) {
            return NexusResult.Fail<RelationalTableRowsSnapshot>(error!);
        }

        return NexusWireRpc.Invoke(() => {
            // `skip` and `limit` go to the server unchecked; negative values are not rejected
            // here.
            var rpcRequest = new RelationalGetTableRowsRequest {
                SchemaName = schemaName,
                TableName = tableName,
                Skip = skip,
                Limit = limit,
            };
            // Only assigned when non-null, because generated protobuf string setters reject null;
            // an unset field stays at its empty-string default.
            if (filter is not null) {
                rpcRequest.Filter = filter;
            }

            var response = this._client.GetTableRows(rpcRequest);
            var status = NexusWireStatusResult.FromStatus(response.Status);
            if (status.IsError(out var statusError)) {
                return NexusResult.Fail<RelationalTableRowsSnapshot>(statusError!);
            }

            return Result.Success(NexusViewWireClientMapper.ReadRows(response));
        });
    }

    /// <inheritdoc />
    public Result<RelationalTableRowsSnapshot> GetTableRowsByRaceUserSeason(
        string databaseName,
        string schemaName,
        string tableName,
        string userId,
        long fromRaceDateUtcTicksInclusive,
        long toRaceDateUtcTicksExclusive,
        int limit)
        => NexusWireRpc.FailClosed<RelationalTableRowsSnapshot>("NXS_WIRE: race-season export is not on the Welnezo view client");

    /// <inheritdoc />
    public Result<int> InsertUtf8StringRows(string databaseName, string logicalTypeName, IReadOnlyList<IReadOnlyList<string>> rows)
    {
        var bind = this.Bound(databaseName);
        if (bind.IsError(out var error)) {
            return NexusResult.Fail<int>(error!);
        }

        return NexusWireRpc.Invoke(() => {
            var rpcRequest = new RelationalInsertRowsRequest {
                LogicalTypeName = logicalTypeName,
            };
            // Each row becomes one `WireRow` tagged with the logical type, and every cell is
            // encoded as a UTF-8 string whatever the column type. For example, `[["7","a"]]`
            // becomes one row with two string cells. An empty list sends no rows.
            foreach (var row in rows) {
                var wireRow = new WireRow { LogicalTypeName = logicalTypeName };
                foreach (var cell in row) {
                    wireRow.Cells.Add(WireCellClientCodec.Encode(LorrovexCellValue.Utf8String(cell)));
                }

                rpcRequest.Rows.Add(wireRow);
            }

            // Uses the generic `InsertRows` RPC; the result is the server's `InsertedCount`.
            var response = this._client.InsertRows(rpcRequest);
            return NexusWireRpc.FromStatus(response.Status, response.InsertedCount);
        });
    }

    /// <inheritdoc />
    public Result<RelationalTableRowMetadata> GetTableRowByPrimaryKey(
        string databaseName,
        string schemaName,
        string tableName,
        string primaryKey)
    {
        var bind = this.Bound(databaseName);
        if (bind.IsError(out var error)) {
            return NexusResult.Fail<RelationalTableRowMetadata>(error!);
        }

        return NexusWireRpc.Invoke(() => {
            // The key is sent as the caller's string, with no integer parsing, unlike the delete
            // below.
            var response = this._client.GetTableRowByPrimaryKey(
                new RelationalGetExplorerRowByPrimaryKeyRequest {
                    SchemaName = schemaName,
                    TableName = tableName,
                    PrimaryKey = primaryKey,
                });
            var status = NexusWireStatusResult.FromStatus(response.Status);
            if (status.IsError(out var statusError)) {
                return NexusResult.Fail<RelationalTableRowMetadata>(statusError!);
            }

            // Only `response.Row` is mapped; the rest of the reply beyond the status is not read.
            return Result.Success(NexusViewWireClientMapper.ReadRow(response.Row));
        });
    }

    /// <inheritdoc />
    public Result DeleteTableRowByPrimaryKey(
        string databaseName,
        string schemaName,
        string tableName,
        string primaryKey)
    {
        var bind = this.Bound(databaseName);
        if (bind.IsError(out var error)) {
            return NexusResult.Fail(error!);
        }

        // The key is parsed as an integer with invariant culture. "42" or " -5 " becomes an Int32
        // cell. "abc", or "3000000000" because it overflows Int32, falls back to a UTF-8 string
        // cell.
        var pk = int.TryParse(primaryKey, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var i32)
            ? WireCellClientCodec.Encode(LorrovexCellValue.Int32(i32))
            : WireCellClientCodec.Encode(LorrovexCellValue.Utf8String(primaryKey));
        // `tableName` is sent as `LogicalTypeName`, and `schemaName` is not sent at all.
        return NexusWireRpc.Invoke(() => this._client.DeleteRow(
            new RelationalDeleteRowRequest { LogicalTypeName = tableName, PrimaryKey = pk }).Status);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Repeated calls return here, so the channel is disposed at most once.
        if (this._disposed) {
            return;
        }

        // Set before disposing, so a throw from the channel still leaves the instance marked
        // disposed.
        this._disposed = true;
        this._channel.Dispose();
    }

    /// <summary>
    /// Hands the bound database, the requested name and the alias predicate to
    /// `RequireBoundDatabase`, which decides whether the two names match.
    /// </summary>
    private Result Bound(string databaseName)
        => NexusWireRpc.RequireBoundDatabase(this._boundDatabase, databaseName, ClientDatabaseNaming.IsPrimaryRelationalAlias);
}
