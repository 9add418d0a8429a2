/*
 * Turns any exception that escapes an MVC action into a logged error and a 500 reply with a fixed
 * INTERNAL_ERROR body, so exception details never reach the client.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using EvdaNix.Api.Application.Common;

namespace EvdaNix.Api.Presentation.Filters;

public sealed class ApiExceptionFilter : IExceptionFilter
{
    private readonly ILogger<ApiExceptionFilter> _logger;

    public ApiExceptionFilter(ILogger<ApiExceptionFilter> logger)
    {
        _logger = logger;
    }

    public void OnException(ExceptionContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        _logger.LogError(ctx.Exception, "Unhandled exception in {Path}", ctx.HttpContext.Request.Path);

        var body = ApiResponse<object>.Fail(StatusCodes.Status500InternalServerError, "INTERNAL_ERROR", "An unexpected error occurred.");

        ctx.Result = new ObjectResult(body) { StatusCode = StatusCodes.Status500InternalServerError };
        // Marking the exception handled stops it from propagating, so the ObjectResult is what
        // gets sent.
        ctx.ExceptionHandled = true;
    }
}
