using Microsoft.AspNetCore.Authorization;

namespace BelraNo.Authorization;

/// <summary>
/// 应用授权，即 "App" 策略：要求 "ClientType" 声明等于 PolicyName
/// </summary>
public class AppAuthorizeAttribute : AuthorizeAttribute
{
    /// <summary>The policy's name and the ClientType it asks for.</summary>
    public const string PolicyName = "App";

    public AppAuthorizeAttribute() : base(PolicyName)
    {
    }
}
