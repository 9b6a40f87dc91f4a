using System.Security.Cryptography;
using System.Text;
using BelraNo.Authorization;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BelraNo.DataEncryption;

/// <summary>
/// JWT 加解密: HMAC-SHA256 access tokens, and refresh tokens bound to them.
/// </summary>
public static class JWTEncryption
{
    /// <summary>Cache key prefix of the refresh tokens already exchanged.</summary>
    private const string USED_REFRESH_TOKEN_KEY = "MK:APP:AUTH:REFRESH:USED:";

    private static JWTSettingsOptions _defaultSettings;

    /// <summary>The settings set at start, else the app's "JWTSettings".</summary>
    private static JWTSettingsOptions Settings => _defaultSettings ?? SysaLio.GetOptions<JWTSettingsOptions>();

    /// <summary>
    /// 设置默认 JWT 配置
    /// </summary>
    public static void SetDefaultJwtSettings(JWTSettingsOptions options)
    {
        _defaultSettings = options;
    }

    /// <summary>
    /// 生成访问令牌: a string[] value gives one claim per item (so IsInRole sees each role), other
    /// values their string form; null values are left out.
    /// </summary>
    /// <param name="payload"></param>
    /// <param name="expiredTime">lifetime in minutes (the settings' ExpiredTime, else 20)</param>
    public static string Encrypt(IDictionary<string, object> payload, long? expiredTime = null)
    {
        JObject claims = new();
        foreach (var item in payload)
        {
            if (item.Value is string[] values)
                claims[item.Key] = new JArray(values);
            else if (item.Value != null)
                claims[item.Key] = item.Value.ToString();
        }
        return Sign(claims, expiredTime ?? Settings.ExpiredTime ?? 20);
    }

    /// <summary>
    /// 验证令牌 (signature, issuer, audience and lifetime)
    /// </summary>
    public static async Task<(bool IsValid, JsonWebToken Token, TokenValidationResult ValidationResult)> Validate(string accessToken)
    {
        var result = await new JsonWebTokenHandler().ValidateTokenAsync(accessToken, CreateTokenValidationParameters(Settings));
        return (result.IsValid, result.SecurityToken as JsonWebToken, result);
    }

    /// <summary>
    /// 读取令牌, unverified; null when it is not a JWT.
    /// </summary>
    public static JsonWebToken ReadJwtToken(string accessToken)
    {
        var handler = new JsonWebTokenHandler();
        if (!handler.CanReadToken(accessToken)) return null;
        try
        {
            return handler.ReadJsonWebToken(accessToken);
        }
        catch (ArgumentException)
        {
            // Three segments that don't decode to a JWT.
            return null;
        }
    }

    /// <summary>
    /// 生成刷新令牌, bound to its access token: "f" and "e" bound a random slice of the access token's
    /// signature, "s" is that slice, "l" the access token's length, "k" this refresh token's own key.
    /// The authorization handlers refuse a principal carrying all five, so it can't serve as an access token.
    /// </summary>
    /// <param name="accessToken"></param>
    /// <param name="expiredTime">lifetime in minutes</param>
    public static string GenerateRefreshToken(string accessToken, int expiredTime = 43200)
    {
        var signature = accessToken[(accessToken.LastIndexOf('.') + 1)..];
        var from = RandomNumberGenerator.GetInt32(0, signature.Length / 2);
        var end = from + signature.Length / 2;
        JObject claims = new()
        {
            ["f"] = from,
            ["e"] = end,
            ["s"] = signature[from..end],
            ["l"] = accessToken.Length,
            ["k"] = Guid.NewGuid().ToString("N"),
        };
        return Sign(claims, expiredTime);
    }

    /// <summary>
    /// 交换令牌: a new access token with the claims of the expired one, for a valid refresh token bound
    /// to it; each refresh token is exchanged once. Null when refused.
    /// </summary>
    /// <param name="cache">remembers the refresh tokens exchanged until they expire</param>
    /// <param name="expiredToken">an access token signed here; its own lifetime doesn't matter</param>
    /// <param name="refreshToken"></param>
    /// <param name="expiredTime">the new token's lifetime in minutes</param>
    /// <param name="clockSkew">seconds of skew allowed on the refresh token's lifetime</param>
    public static async Task<string> Exchange(IDistributedCache cache, string expiredToken, string refreshToken, int expiredTime, long clockSkew)
    {
        var handler = new JsonWebTokenHandler();
        var parameters = CreateTokenValidationParameters(Settings);
        parameters.ClockSkew = TimeSpan.FromSeconds(clockSkew);
        var refreshResult = await handler.ValidateTokenAsync(refreshToken, parameters);
        if (!refreshResult.IsValid || refreshResult.SecurityToken is not JsonWebToken refresh
            || !refresh.TryGetPayloadValue("f", out int from) || !refresh.TryGetPayloadValue("e", out int end)
            || !refresh.TryGetPayloadValue("s", out string slice) || !refresh.TryGetPayloadValue("l", out int length)
            || !refresh.TryGetPayloadValue("k", out string key))
            return null;

        var signature = expiredToken[(expiredToken.LastIndexOf('.') + 1)..];
        if (expiredToken.Length != length || signature.Length < end || signature[from..end] != slice)
            return null;

        parameters.ValidateLifetime = false;
        var expiredResult = await handler.ValidateTokenAsync(expiredToken, parameters);
        if (!expiredResult.IsValid || expiredResult.SecurityToken is not JsonWebToken expired)
            return null;

        var usedKey = USED_REFRESH_TOKEN_KEY + key;
        if (await cache.GetStringAsync(usedKey) != null)
            return null;
        await cache.SetStringAsync(usedKey, expiredTime.ToString(), new DistributedCacheEntryOptions
        {
            AbsoluteExpiration = new DateTimeOffset(refresh.ValidTo, TimeSpan.Zero).AddSeconds(clockSkew)
        });

        var claims = JObject.Parse(Base64UrlEncoder.Decode(expired.EncodedPayload));
        return Sign(claims, expiredTime);
    }

    /// <summary>
    /// 创建令牌验证参数
    /// </summary>
    public static TokenValidationParameters CreateTokenValidationParameters(JWTSettingsOptions jwtSettings)
    {
        return new TokenValidationParameters
        {
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtSettings.IssuerSigningKey)),
            ValidateIssuer = true,
            ValidIssuer = jwtSettings.ValidIssuer,
            ValidateAudience = true,
            ValidAudience = jwtSettings.ValidAudience,
            ValidateLifetime = true,
            ClockSkew = TimeSpan.FromSeconds(jwtSettings.ClockSkew ?? 5),
        };
    }

    /// <summary>
    /// Signs the claims with the settings' issuer and audience, a fresh id (two sign-ins in one second
    /// give two tokens) and a lifetime of the given minutes from now.
    /// </summary>
    private static string Sign(JObject claims, long expiredTime)
    {
        var settings = Settings;
        var now = DateTimeOffset.UtcNow;
        claims["iss"] = settings.ValidIssuer;
        claims["aud"] = settings.ValidAudience;
        claims["jti"] = Guid.NewGuid().ToString("N");
        claims["iat"] = claims["nbf"] = now.ToUnixTimeSeconds();
        claims["exp"] = now.AddMinutes(expiredTime).ToUnixTimeSeconds();
        var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(settings.IssuerSigningKey)), SecurityAlgorithms.HmacSha256);
        return new JsonWebTokenHandler().CreateToken(claims.ToString(Formatting.None), credentials);
    }
}
