/*
 * The base of the controllers that act for a signed-in account: TryGetAccountId reads the account
 * id from the caller's token (the nameidentifier claim, else sub) and, when there is none, hands
 * back a 401 reply in the shared envelope.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc;
using EvdaNix.Api.Application.Common;

namespace EvdaNix.Api.Presentation.Controllers;

public abstract class AuthenticatedControllerBase : ControllerBase
{
    protected bool TryGetAccountId<T>(out int accountId, out IActionResult? failure)
    {
        var claim = User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? User.FindFirst("sub")?.Value;
        if (int.TryParse(claim, out accountId) && accountId > 0)
        {
            failure = null;
            return true;
        }

        failure = StatusCode(StatusCodes.Status401Unauthorized,
            ApiResponse<T>.Fail(StatusCodes.Status401Unauthorized, "UNAUTHORIZED", "Sign in to use this."));
        return false;
    }
}
