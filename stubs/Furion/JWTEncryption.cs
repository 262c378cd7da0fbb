// Stand-in for Furion's JWT extension: HS256 tokens of JWTSettings and refresh tokens through Microsoft.IdentityModel.
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace Furion.DataEncryption;

public static class JWTEncryption
{
    private static IConfigurationSection Settings => App.Configuration.GetSection("JWTSettings");

    internal static TokenValidationParameters ValidationParameters(bool isRefreshToken = false) => new()
    {
        ValidIssuer = Settings["ValidIssuer"],
        ValidAudience = Settings["ValidAudience"],
        ValidateIssuer = !isRefreshToken,
        ValidateAudience = !isRefreshToken,
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Settings["IssuerSigningKey"]))
    };

    public static string Encrypt(IDictionary<string, object> payload, long? expiredTime = null) =>
        Sign(new Dictionary<string, object>(payload) { ["iss"] = Settings["ValidIssuer"], ["aud"] = Settings["ValidAudience"] },
            expiredTime ?? Settings.GetValue<long>("ExpiredTime"));

    public static string GenerateRefreshToken(string accessToken, long expiredTime = 43200) =>
        Sign(new Dictionary<string, object> { ["accessToken"] = accessToken.Split('.')[2] }, expiredTime);

    private static string Sign(Dictionary<string, object> payload, long expiredTime)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        payload["iat"] = payload["nbf"] = now;
        payload["exp"] = now + expiredTime * 60;
        // The algorithm is fixed to HS256 here, while Furion takes it from the Algorithm entry of
        // JWTSettings.
        return new JsonWebTokenHandler().CreateToken(JsonSerializer.Serialize(payload),
            new SigningCredentials(ValidationParameters().IssuerSigningKey, SecurityAlgorithms.HmacSha256));
    }

    /// <summary>
    /// Nothing records a refresh token as used in this stub, so one can renew any number of times;
    /// Furion keeps used refresh tokens in the distributed cache and refuses them a second time.
    /// </summary>
    public static bool AutoRefreshToken(AuthorizationHandlerContext context, DefaultHttpContext httpContext)
    {
        if (context.User.Identity?.IsAuthenticated == true)
        {
            return true;
        }
        var handler = new JsonWebTokenHandler();
        var accessToken = httpContext.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
        var parameters = ValidationParameters();
        parameters.ValidateLifetime = false;
        var access = handler.ValidateTokenAsync(accessToken, parameters).Result;
        var refresh = handler.ValidateTokenAsync(httpContext.Request.Headers["X-Authorization"].ToString(), ValidationParameters(true)).Result;
        if (!access.IsValid || access.SecurityToken.ValidTo > DateTime.UtcNow || !refresh.IsValid
            || refresh.ClaimsIdentity.FindFirst("accessToken")?.Value != accessToken.Split('.')[2])
        {
            return false;
        }
        var newToken = Encrypt(access.Claims.Where(c => c.Key is not ("iss" or "aud" or "iat" or "nbf" or "exp")).ToDictionary());
        httpContext.Response.Headers["access-token"] = newToken;
        httpContext.Response.Headers["x-access-token"] = GenerateRefreshToken(newToken);
        httpContext.User = new ClaimsPrincipal(access.ClaimsIdentity);
        return true;
    }
}
