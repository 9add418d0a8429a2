/*
 * Wraps response bodies in one envelope with a success flag, status code, optional code and
 * message, payload, error list and trace ids. Ok sets only the success fields, leaving Message,
 * Errors and Trace null. Fail leaves Data at its default, so Data is meaningful only when Success
 * is true.
 */
namespace EvdaNix.Api.Application.Common;

public sealed class ApiResponse<T>
{
    public required bool Success { get; init; }
    public required int StatusCode { get; init; }
    public string? Code { get; init; }
    public string? Message { get; init; }
    public T? Data { get; init; }
    public IReadOnlyList<string>? Errors { get; init; }
    public ApiResponseTrace? Trace { get; init; }

    public static ApiResponse<T> Ok(T data, int statusCode = 200, string? code = null) => new()
    {
        Success = true,
        StatusCode = statusCode,
        Code = code,
        Data = data
    };

    public static ApiResponse<T> Fail(
        int statusCode,
        string code,
        string message,
        IReadOnlyList<string>? errors = null,
        ApiResponseTrace? trace = null) => new()
    {
        Success = false,
        StatusCode = statusCode,
        Code = code,
        Message = message,
        Errors = errors,
        Trace = trace
    };
}

public sealed record ApiResponseTrace(string TraceId, string? SpanId = null);
