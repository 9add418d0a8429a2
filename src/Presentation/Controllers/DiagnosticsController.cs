/*
 * Exposes three read-only diagnostic endpoints built on a provider factory and a health service.
 * The health and dbc/status actions read the factory's Providers dictionary on every request. The
 * first lists only the dictionary's keys, and the second lists each provider's expansion, slug,
 * load flag and required files. The status action hands off to the health service and wraps its
 * snapshot in the shared ApiResponse envelope.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Constants;
using EvdaNix.Api.Application.Common;

namespace EvdaNix.Api.Presentation.Controllers;

[ApiController]
[Route("api/diagnostics")]
[Produces("application/json")]
public sealed class DiagnosticsController : ControllerBase
{
    private readonly IDbcProviderFactory _factory;
    private readonly ISystemHealthService _health;

    public DiagnosticsController(IDbcProviderFactory factory, ISystemHealthService health)
    {
        _factory = factory;
        _health = health;
    }

    /// <summary>
    /// Reports ok whenever the action runs. It lists the configured provider keys without
    /// consulting IsLoaded, so a provider that failed to load still appears here.
    /// </summary>
    [HttpGet("health")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public IActionResult Health() => Ok(new
    {
        status = "ok",
        timestampUtc = DateTimeOffset.UtcNow,
        providers = _factory.Providers.Keys.Select(k => k.ToString()).ToArray()
    });

    [HttpGet("dbc/status")]
    [ProducesResponseType(StatusCodes.Status200OK)]
    public IActionResult DbcStatus() => Ok(new
    {
        timestampUtc = DateTimeOffset.UtcNow,
        providers = _factory.Providers.Values.Select(p => new
        {
            expansion = p.Expansion.ToString(),
            slug = p.Expansion.ToUrlSlug(),
            isLoaded = p.IsLoaded,
            requiredFiles = p.RequiredFiles
        })
    });

    // Aggregate health endpoint consumed by the SPA status banner. Always
    // returns 200 (so the FE can render its own ERRORS / OFFLINE state) and
    // rides the dedicated `public-read` rate-limit policy.
    [HttpGet("status")]
    [EnableRateLimiting("public-read")]
    [ProducesResponseType(typeof(ApiResponse<Application.Dto.Diagnostics.SystemHealthDto>), StatusCodes.Status200OK)]
    public async Task<IActionResult> Status([FromQuery] bool counts = true, CancellationToken ct = default)
    {
        // Counts defaults to true when the query omits it. For example, /status?counts=false
        // passes false straight through to the health service.
        var snapshot = await _health.GetAsync(counts, ct).ConfigureAwait(false);
        return Ok(ApiResponse<Application.Dto.Diagnostics.SystemHealthDto>.Ok(snapshot));
    }
}
