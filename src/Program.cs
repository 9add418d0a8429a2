/*
 * The start: binds the settings, registers every service, repository and gateway, and runs the
 * web API.
 */
using EvdaNix.Api.Application.Abstractions.Auth;
using EvdaNix.Api.Application.Abstractions.Dbc;
using EvdaNix.Api.Application.Abstractions.Persistence;
using EvdaNix.Api.Application.Abstractions.Services;
using EvdaNix.Api.Application.Configuration;
using EvdaNix.Api.Infrastructure.Auth;
using EvdaNix.Api.Infrastructure.Dbc;
using EvdaNix.Api.Infrastructure.Game;
using EvdaNix.Api.Infrastructure.Payments;
using EvdaNix.Api.Infrastructure.Persistence;
using EvdaNix.Api.Infrastructure.Services;
using EvdaNix.Api.Presentation.Filters;
using EvdaNix.Api.Presentation.Security;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

// EvdaNixOptions is bound for IOptions consumers. The DBC providers read its Dbc section once,
// when they are constructed.
services.Configure<EvdaNixOptions>(builder.Configuration.GetSection(EvdaNixOptions.SectionName));
// The Security section is read now, and a default instance stands in when the section is absent,
// so SecurityConfiguration always gets an object.
var security = builder.Configuration.GetSection("Security").Get<SecurityOptions>() ?? new SecurityOptions();
SecurityConfiguration.Apply(services, security, builder.Environment.IsDevelopment());

services.AddControllers(o => o.Filters.Add<ApiExceptionFilter>());
var authSection = builder.Configuration.GetSection(AuthOptions.SectionName);
services.Configure<AuthOptions>(authSection);
// The Auth values are read eagerly because the bearer validation parameters are built once, here.
// The signing key comes from AuthService.SigningKey over these same options.
var auth = authSection.Get<AuthOptions>() ?? new AuthOptions();
services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(o =>
    o.TokenValidationParameters = new TokenValidationParameters
    {
        ValidIssuer = auth.Issuer,
        ValidAudience = auth.Audience,
        IssuerSigningKey = AuthService.SigningKey(auth),
    });
services.AddAuthorization();
// These are named clients; a consumer that asks the factory for any other name gets a default
// client without this registration's settings.
services.AddHttpClient("worldserver");
services.AddHttpClient("zarinpal");

// Singletons here must not take scoped services such as the repositories; in Development the
// container checks this when resolving.
services.AddSingleton<IExpansionConnectionFactory, ExpansionConnectionFactory>();
services.AddSingleton<IGameCommandService, SoapGameCommandService>();
services.AddScoped<IRealmRepository, DapperRealmRepository>();
services.AddScoped<IRealmService, RealmService>();
services.AddScoped<ICharacterRepository, DapperCharacterRepository>();
services.AddScoped<IItemTemplateRepository, DapperItemTemplateRepository>();
services.AddScoped<ICharacterOwnershipValidator, DapperCharacterOwnershipValidator>();
services.AddScoped<ITooltipService, TooltipService>();
services.AddScoped<IArmoryService, ArmoryService>();
services.AddScoped<IDashboardService, DashboardService>();
services.AddScoped<IRankingService, RankingService>();
services.AddSingleton<IRefreshTokenStore, InMemoryRefreshTokenStore>();
services.AddSingleton<IPasswordVerifier, PasswordVerifier>();
services.AddScoped<IAccountRepository, DapperAccountRepository>();
services.AddScoped<IAuthService, AuthService>();
services.AddActiveExpansionDbcProviders(builder.Configuration);
// The factory takes every registered IDbcProvider and keys them by Expansion. Two providers for
// one expansion would make its ToDictionary throw when it is first resolved.
services.AddSingleton<IDbcProviderFactory, DbcProviderFactory>();
services.AddScoped<ISystemHealthService, SystemHealthService>();
services.AddSingleton<IPaymentGateway, ZarinPalGateway>();
services.AddScoped<IShopRepository, DapperShopRepository>();
services.AddScoped<IWalletRepository, DapperWalletRepository>();
services.AddScoped<IWalletService, WalletService>();
services.AddScoped<ITopUpService, TopUpService>();
services.AddScoped<IShopMailDelivery, DirectDbMailService>();
services.AddScoped<IAccountService, AccountService>();
services.AddScoped<IShopService, ShopService>();

var app = builder.Build();

// The API's own shop, wallet and order tables, created once at start.
using (var scope = app.Services.CreateScope())
{
    // A scope is needed because IShopRepository is scoped. The tables are ensured before app.Run,
    // so no request arrives before they exist.
    await scope.ServiceProvider.GetRequiredService<IShopRepository>().EnsureSchemaAsync().ConfigureAwait(false);
}

// CORS comes first, so preflight requests are answered without a token. Authentication must
// precede authorization so that [Authorize] sees the caller.
app.UseCors(SecurityConfiguration.CorsPolicy);
app.UseAuthentication();
app.UseAuthorization();
app.UseRateLimiter();
app.MapControllers();

// Run blocks until the host shuts down.
app.Run();

public partial class Program;
