/*
 * Shared helpers for wire calls. They turn gRPC RpcExceptions and NexusStatus replies into Result
 * values under the NXS_WIRE code. They also check that a requested database name matches the one a
 * session is bound to.
 */
using Grpc.Core;
using Lorrovex.Nexus.Abstractions;
using Lorrovex.Nexus.Wire.V1;
using Robotico.Result;

namespace Lorrovex.Nexus.Wire.Clients;

internal static class NexusWireRpc
{
    /// <summary>
    /// Only RpcException is caught, and any other exception from the call propagates to the caller.
    /// </summary>
    internal static Result Invoke(Func<NexusStatus> call)
    {
        try
        {
            return NexusWireStatusResult.FromStatus(call());
        }
        catch (RpcException ex)
        {
            // The message carries the gRPC status detail rather than the status code, so a detail
            // of "deadline" becomes "NXS_WIRE: deadline".
            return NexusResult.Fail($"NXS_WIRE: {ex.Status.Detail}", "NXS_WIRE");
        }
    }

    internal static Result<T> Invoke<T>(Func<Result<T>> call)
    {
        try
        {
            return call();
        }
        catch (RpcException ex)
        {
            return NexusResult.Fail<T>($"NXS_WIRE: {ex.Status.Detail}", "NXS_WIRE");
        }
    }

    internal static Result<T> FromStatus<T>(NexusStatus? status, T value)
        => NexusWireStatusResult.FromStatus(status, value);

    internal static Result<T> FailClosed<T>(string message)
        => NexusResult.Fail<T>(message, "NXS_WIRE");

    internal static Result FailClosed(string message)
        => NexusResult.Fail(message, "NXS_WIRE");

    /// <summary>
    /// An empty or whitespace bound name means no binding and allows every database. Otherwise the
    /// names must be equal ignoring case (bound "Sales" allows "sales"), or both must be primary
    /// aliases by the supplied predicate.
    /// </summary>
    internal static Result RequireBoundDatabase(
        string? boundDatabase,
        string databaseName,
        Func<string, bool> isPrimaryAlias)
    {
        if (string.IsNullOrWhiteSpace(boundDatabase))
        {
            return Result.Success();
        }

        // Two different spellings of the primary database pass here even though they would fail
        // the exact comparison below.
        if (isPrimaryAlias(boundDatabase) && isPrimaryAlias(databaseName))
        {
            return Result.Success();
        }

        if (string.Equals(boundDatabase, databaseName, StringComparison.OrdinalIgnoreCase))
        {
            return Result.Success();
        }

        return NexusResult.Fail(
            $"NXS_VIEW_DATABASE: session is bound to '{boundDatabase}', not '{databaseName}'",
            "NXS_VIEW");
    }
}
