using System.ComponentModel.DataAnnotations;

namespace BelraNo.Authorization;

/// <summary>
/// The "JWTSettings" section.
/// </summary>
public class JWTSettingsOptions
{
    /// <summary>The HMAC-SHA256 signing key (at least 32 bytes).</summary>
    [Required]
    public string IssuerSigningKey { get; set; }

    /// <summary>The tokens' issuer, checked on validation.</summary>
    [Required]
    public string ValidIssuer { get; set; }

    /// <summary>The tokens' audience, checked on validation.</summary>
    [Required]
    public string ValidAudience { get; set; }

    /// <summary>Lifetime of an access token in minutes (20 when unset).</summary>
    public int? ExpiredTime { get; set; }

    /// <summary>Clock skew allowed on validation in seconds (5 when unset).</summary>
    public long? ClockSkew { get; set; }
}
