/*
 * Holds cross-origin and rate-limit settings; defaults allow 60 armory requests per 60-second
 * window with up to 10 queued, and 20 write requests per minute.
 */
namespace EvdaNix.Api.Application.Configuration;

public sealed class SecurityOptions
{
    public string[] AllowedOrigins { get; set; } = [];
    public bool AllowAnyOriginInDevelopment { get; set; } = true;
    public bool EnableRateLimiting { get; set; } = true;
    public int ArmoryRequestsPerWindow { get; set; } = 60;
    public int ArmoryWindowSeconds { get; set; } = 60;
    public int ArmoryQueueLimit { get; set; } = 10;
    public int WriteRequestsPerMinute { get; set; } = 20;
}
