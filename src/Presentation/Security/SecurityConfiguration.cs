/*
 * Registers cross-origin and rate-limit services from one SecurityOptions object through Apply,
 * which must run while services are being registered. CORS defines one named policy. That policy
 * opens fully only in development, when a wildcard entry or the development flag is set; otherwise
 * it lists the configured origins, or none. The read and write limiter policies share one
 * partition key, built from the caller's account claim or remote address. They also share one
 * rejection handler, which writes a 429 reply with a Retry-After value.
 */
using System.Globalization;
using System.Security.Claims;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using EvdaNix.Api.Application.Common;
using EvdaNix.Api.Application.Configuration;

namespace EvdaNix.Api.Presentation.Security;

public static class SecurityConfiguration
{
    /// <summary>
    /// Endpoints and middleware use this name to select the policy built in AddCors.
    /// </summary>
    public const string CorsPolicy = "evdanix";

    public static void Apply(IServiceCollection services, SecurityOptions security, bool isDevelopment)
    {
        AddCors(services, security, isDevelopment);
        AddRateLimiting(services, security);
    }

    private static void AddCors(IServiceCollection services, SecurityOptions security, bool isDevelopment)
    {
        // Null options count as empty. Blank entries are dropped. Entries are trimmed and lose any
        // trailing slash, then deduplicated ignoring case, so a padded entry ending in a slash
        // matches the same origin written without it.
        var normalized = (security.AllowedOrigins ?? Array.Empty<string>())
            .Where(o => !string.IsNullOrWhiteSpace(o))
            .Select(o => o.Trim().TrimEnd('/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // A "*" entry never reaches WithOrigins; outside development it is simply dropped.
        var containsWildcard = normalized.Any(o => o == "*");
        var explicitOrigins = normalized.Where(o => o != "*").ToArray();

        // Outside development this is always false, whatever the options say.
        var openUp = isDevelopment && (containsWildcard || security.AllowAnyOriginInDevelopment);

        services.AddCors(o =>
        {
            o.AddPolicy(CorsPolicy, policy =>
            {
                if (openUp)
                {
                    policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod();
                    return;
                }

                if (explicitOrigins.Length == 0)
                {
                    // Default closed.
                    policy.WithOrigins(Array.Empty<string>());
                    return;
                }

                // Retry-After is exposed so scripts on allowed origins can read the wait time
                // written by OnRejected.
                policy.WithOrigins(explicitOrigins)
                      .AllowAnyHeader()
                      .AllowAnyMethod()
                      .WithExposedHeaders("Retry-After");
            });
        });
    }

    private static void AddRateLimiting(IServiceCollection services, SecurityOptions security)
    {
        // Bounds keep the limiter options valid: at least one permit, a window of 1 to 3600
        // seconds, and a non-negative queue. For example, a window of 0 becomes 1 second and 7200
        // becomes 3600.
        var readLimit = Math.Max(1, security.ArmoryRequestsPerWindow);
        var readWindow = TimeSpan.FromSeconds(Math.Clamp(security.ArmoryWindowSeconds, 1, 3600));
        var readQueue = Math.Max(0, security.ArmoryQueueLimit);
        var writeLimit = Math.Max(1, security.WriteRequestsPerMinute);
        var enabled = security.EnableRateLimiting;

        services.AddRateLimiter(limiter =>
        {
            limiter.RejectionStatusCode = StatusCodes.Status429TooManyRequests;

            limiter.AddPolicy("public-read", ctx =>
            {
                // When limiting is disabled, a partition is still returned so that endpoints
                // naming this policy keep resolving.
                if (!enabled) return RateLimitPartition.GetNoLimiter(PartitionKey(ctx));
                return RateLimitPartition.GetFixedWindowLimiter(PartitionKey(ctx), _ =>
                    new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = readLimit,
                        Window = readWindow,
                        QueueLimit = readQueue,
                        QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                        AutoReplenishment = true,
                    });
            });

            limiter.AddPolicy("write", ctx =>
            {
                if (!enabled) return RateLimitPartition.GetNoLimiter(PartitionKey(ctx));
                // Writes get no queue, so excess requests are rejected at once instead of waiting.
                return RateLimitPartition.GetFixedWindowLimiter(PartitionKey(ctx), _ =>
                    new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = writeLimit,
                        Window = TimeSpan.FromMinutes(1),
                        QueueLimit = 0,
                        QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                        AutoReplenishment = true,
                    });
            });

            limiter.OnRejected = async (context, ct) =>
            {
                int retryAfterSeconds;
                // Ceiling rounds partial seconds up, so 12.3 s becomes 13. When the lease carries
                // no retry metadata, 60 seconds is used.
                if (context.Lease.TryGetMetadata(MetadataName.RetryAfter, out var retryAfter))
                    retryAfterSeconds = (int)Math.Ceiling(retryAfter.TotalSeconds);
                else
                    retryAfterSeconds = 60;

                context.HttpContext.Response.StatusCode = StatusCodes.Status429TooManyRequests;
                context.HttpContext.Response.Headers.RetryAfter = retryAfterSeconds.ToString(CultureInfo.InvariantCulture);

                var body = ApiResponse<object>.Fail(StatusCodes.Status429TooManyRequests, "RATE_LIMITED",
                    $"Too many requests. Try again in {retryAfterSeconds} second(s).");
                await context.HttpContext.Response.WriteAsJsonAsync(body, ct).ConfigureAwait(false);
            };
        });
    }

    /// <summary>
    /// Signed-in callers are limited per account across all addresses. Anonymous callers share one
    /// bucket per remote address, and those without an address share "ip:unknown". The acct: and
    /// ip: prefixes keep the two kinds of key from colliding.
    /// </summary>
    private static string PartitionKey(HttpContext ctx)
    {
        var account = ctx.User.FindFirst(ClaimTypes.NameIdentifier)?.Value
                     ?? ctx.User.FindFirst("sub")?.Value;
        if (!string.IsNullOrWhiteSpace(account)) return $"acct:{account}";

        var ip = ctx.Connection.RemoteIpAddress;
        return ip is not null ? $"ip:{ip}" : "ip:unknown";
    }
}
