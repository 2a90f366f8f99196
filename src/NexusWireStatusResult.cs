/*
 * Converts NexusStatus replies into Result values: a null status fails, a status whose code is
 * exactly OK succeeds, and any other status becomes a failure carrying the status code.
 */
using Lorrovex.Nexus.Abstractions;
using Lorrovex.Nexus.Wire.V1;
using Robotico.Result;

namespace Lorrovex.Nexus.Wire.Clients;

public static class NexusWireStatusResult
{
    public static Result FromStatus(NexusStatus? status)
    {
        if (status is null)
        {
            return NexusResult.Fail("NXS_WIRE: missing status", "NXS_WIRE");
        }

        if (IsOk(status))
        {
            return Result.Success();
        }

        // Blank code or message get defaults, so code "NXS_X" with an empty message gives "NXS_X:
        // wire call failed" under code NXS_X.
        var code = string.IsNullOrWhiteSpace(status.Code) ? "NXS_WIRE" : status.Code;
        var message = string.IsNullOrWhiteSpace(status.Message) ? "wire call failed" : status.Message;
        return NexusResult.Fail($"{code}: {message}", code);
    }

    public static Result<T> FromStatus<T>(NexusStatus? status, T value)
    {
        var result = FromStatus(status);
        return result.IsError(out var error)
            ? Result.Error<T>(error!)
            : Result.Success(value);
    }

    /// <summary>
    /// A null status also throws, since FromStatus reports it as a missing status.
    /// </summary>
    public static void ThrowIfFailed(NexusStatus? status)
    {
        if (status is not null && IsOk(status))
        {
            return;
        }

        var result = FromStatus(status);
        if (result.IsError(out var error))
        {
            throw new InvalidOperationException(error?.Message ?? "NXS_WIRE: call failed");
        }
    }

    /// <summary>
    /// The comparison is ordinal, so "ok" or "Ok" count as failures.
    /// </summary>
    private static bool IsOk(NexusStatus status) =>
        string.Equals(status.Code, "OK", StringComparison.Ordinal);
}
