using BelraNo.Authorization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Example.Controllers;

/// <summary>
/// Sign-in, who-am-I and log-out through the library's authentication service, and endpoints it protects.
/// </summary>
[ApiController]
[Route("account")]
public class AccountController(IAuthenticationServiceProvider auth) : ControllerBase
{
    /// <summary>Signs in the identity posted (checking the user is the app's own business); the tokens come back in the headers.</summary>
    [HttpPost("signin")]
    public string SignInUser(SignInUserIdentity user) => auth.SignIn(user);

    [HttpPost("logout")]
    public Task Logout() => auth.Logout();

    /// <summary>The signed-in user, or 204 when none.</summary>
    [HttpGet("me")]
    public Task<ISignInUserIdentity> Me() => auth.GetAuthUser();

    [Authorize]
    [HttpGet("protected")]
    public string Protected() => User.Identity!.Name!;

    [Authorize(Roles = "admin")]
    [HttpGet("admin")]
    public string Admin() => User.Identity!.Name!;

    [AppAuthorize]
    [HttpGet("app")]
    public string App() => User.Identity!.Name!;

    /// <summary>The "Mobile" client's policy (AddBelraNoAuthorizationClient("Mobile")).</summary>
    [Authorize(Policy = "Mobile")]
    [HttpGet("mobile")]
    public string Mobile() => User.Identity!.Name!;
}
