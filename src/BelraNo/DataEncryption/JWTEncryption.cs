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
/// JWT 加解密：HMAC-SHA256 访问令牌，以及与其绑定的刷新令牌
/// </summary>
public static class JWTEncryption
{
    /// <summary>Cache key prefix of the refresh tokens already exchanged.</summary>
    private const string USED_REFRESH_TOKEN_KEY = "MK:APP:AUTH:REFRESH:USED:";

    private static JWTSettingsOptions DefaultSettings;

    /// <summary>The settings set at start, else the app's "JWTSettings".</summary>
    private static JWTSettingsOptions Settings => DefaultSettings ?? SysaLio.GetOptions<JWTSettingsOptions>();

    /// <summary>
    /// 设置默认 JWT 配置
    /// </summary>
    public static void SetDefaultJwtSettings(JWTSettingsOptions options)
    {
        DefaultSettings = options;
    }

    /// <summary>
    /// 生成访问令牌：string[] 值的每一项生成一个声明（IsInRole 可识别每个角色），其他值取其字符串形式，null 值忽略
    /// </summary>
    /// <param name="payload"></param>
    /// <param name="expiredTime">有效期（分钟），默认取配置的 ExpiredTime，否则为 20</param>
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
    /// 验证令牌（签名、签发者、受众和有效期）
    /// </summary>
    public static async Task<(bool IsValid, JsonWebToken Token, TokenValidationResult ValidationResult)> Validate(string accessToken)
    {
        var result = await new JsonWebTokenHandler().ValidateTokenAsync(accessToken, CreateTokenValidationParameters(Settings));
        return (result.IsValid, result.SecurityToken as JsonWebToken, result);
    }

    /// <summary>
    /// 读取令牌（不验证），不是 JWT 时返回 null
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
    /// 生成与访问令牌绑定的刷新令牌："f" 和 "e" 为访问令牌签名中随机片段的起止位置，"s" 为该片段，
    /// "l" 为访问令牌的长度，"k" 为刷新令牌自身的键。授权处理器拒绝同时带有这五项的身份，因此它不能当作访问令牌使用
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
    /// 交换令牌：凭与过期令牌绑定的有效刷新令牌，生成带有过期令牌声明的新访问令牌；每个刷新令牌只能交换一次，拒绝时返回 null
    /// </summary>
    /// <param name="cache">记录已交换的刷新令牌，直到其过期</param>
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
