namespace Lorrovex.Nexus.Abstractions;

using Robotico.Result;
using Robotico.Result.Errors;

/// <summary>Failed results with a Nexus error code.</summary>
public static class NexusResult
{
    public static Result Fail(string message, string code) => Result.Error(new SimpleError(message, code));

    public static Result<T> Fail<T>(string message, string code) => Result.Error<T>(new SimpleError(message, code));

    /// <summary>Passes an earlier error on; a missing error still fails.</summary>
    public static Result Fail(IError? error) => Result.Error(error ?? CallFailed);

    public static Result<T> Fail<T>(IError? error) => Result.Error<T>(error ?? CallFailed);

    static readonly IError CallFailed = new SimpleError("NXS_WIRE: call failed", "NXS_WIRE");
}
