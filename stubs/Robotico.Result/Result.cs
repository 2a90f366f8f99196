// Replacement for the Robotico.Result library, which no package registry serves: only the members
// that this project calls, written from those calls.
using System.Diagnostics.CodeAnalysis;
using Robotico.Result.Errors;

namespace Robotico.Result
{
    /// <summary>The outcome of an operation without a value: success, or an error.</summary>
    public sealed class Result
    {
        private readonly IError? _error;

        private Result(IError? error) => _error = error;

        public static Result Success() => new(null);

        public static Result Error(IError error) => new(error);

        public static Result<T> Success<T>(T value) => new(value, null);

        public static Result<T> Error<T>(IError error) => new(default, error);

        public bool IsSuccess() => _error is null;

        public bool IsError([NotNullWhen(true)] out IError? error)
        {
            error = _error;
            return error is not null;
        }
    }

    /// <summary>The outcome of an operation with a value: the value, or an error.</summary>
    public sealed class Result<T>
    {
        private readonly T? _value;
        private readonly IError? _error;

        internal Result(T? value, IError? error)
        {
            _value = value;
            _error = error;
        }

        public bool IsSuccess() => _error is null;

        public bool IsSuccess(out T value, [NotNullWhen(false)] out IError? error)
        {
            value = _value!;
            error = _error;
            return error is null;
        }

        public bool IsError([NotNullWhen(true)] out IError? error)
        {
            error = _error;
            return error is not null;
        }
    }
}

namespace Robotico.Result.Errors
{
    /// <summary>An error: a message and a machine-readable code.</summary>
    public interface IError
    {
        string Message { get; }

        string Code { get; }
    }

    public sealed record SimpleError(string Message, string Code) : IError;
}
