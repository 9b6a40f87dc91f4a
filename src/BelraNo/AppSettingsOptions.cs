using BelraNo.ConfigurableOptions;

namespace BelraNo;

/// <summary>The "AppSettings" section.</summary>
public class AppSettingsOptions : IConfigurableOptions
{
    /// <summary>The app's key; it names the sign-in cookies (MKC-{AppKey}-…) and the data encryption key.</summary>
    public string AppKey { get; set; } = "";

    /// <summary>One valid token per user, kept in the distributed cache.</summary>
    public bool UseSingleSignIn { get; set; }

    /// <summary>Sign-in also writes the tokens to cookies.</summary>
    public bool UseCookieAuth { get; set; }

    /// <summary>SQL is written to the information and warning logs.</summary>
    public bool UseDebug { get; set; }

    /// <summary>The snowflake worker id of this process.</summary>
    public int WorkerId { get; set; } = 1;

    /// <summary>New ids come from the snowflake generator instead of the database identity.</summary>
    public bool IsOpenSnowflakeId { get; set; }
}
