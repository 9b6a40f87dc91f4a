using Microsoft.AspNetCore.Authorization;

namespace BelraNo.Authorization;

/// <summary>
/// 应用授权: the "App" policy, a "ClientType" claim equal to PolicyName.
/// </summary>
public class AppAuthorizeAttribute : AuthorizeAttribute
{
    /// <summary>The policy's name and the ClientType it asks for.</summary>
    public const string PolicyName = "App";

    public AppAuthorizeAttribute() : base(PolicyName)
    {
    }
}
