/*
 * The outcome of a service call: a value on success, or a stable error code and a message on
 * failure. Controllers turn the code into an HTTP status.
 */
namespace EvdaNix.Api.Application.Common;

public sealed class Result<T>
{
    public bool IsSuccess { get; }
    public T? Value { get; }
    public string? Code { get; }
    public string? Error { get; }

    internal Result(bool isSuccess, T? value, string? code, string? error)
    {
        IsSuccess = isSuccess;
        Value = value;
        Code = code;
        Error = error;
    }
}

public static class Result
{
    public static Result<T> Ok<T>(T value) => new(true, value, null, null);

    public static Result<T> Fail<T>(string? code, string? error) => new(false, default, code, error);
}
