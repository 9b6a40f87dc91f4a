/*
 * These tests sign users in through the example's /account endpoints and then call its protected
 * endpoints with hand-set headers. They cover reading a user from a header or a cookie, logging
 * out, refusal with 401, client and role policies, single sign-in, and getting new tokens with a
 * refresh token. Some tests change the shared JWT settings or SysaLio.Settings.UseSingleSignIn and
 * restore them in finally, so the rest of the shared host is unaffected.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using BelraNo.Authorization;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace BelraNo.Tests;

[Collection(ExampleHostCollection.Name)]
public class AuthTests
{
    /// <summary>
    /// The app names its cookies with this prefix followed by the header name, as in "access-token"
    /// or "x-access-token".
    /// </summary>
    private const string Cookie = "MKC-belrano-example-";

    private readonly ExampleHost host;
    private readonly HttpClient client;

    public AuthTests(ExampleHost host)
    {
        this.host = host;
        // Cookies are not handled automatically, so a request carries only the tokens a test puts
        // on it. This lets the test try the header and the cookie separately.
        client = host.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = false });
    }

    /// <summary>
    /// Sign-in answers with the access token in the "access-token" header and the refresh token in
    /// "x-access-token", and this helper takes exactly one of each.
    /// </summary>
    private async Task<(string Access, string Refresh, HttpResponseMessage Response)> SignIn(long id, string clientType = "App", params string[] roles)
    {
        var response = await client.PostAsJsonAsync("/account/signin", new { id, account = "user" + id, roleNames = roles, clientType });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (response.Headers.GetValues("access-token").Single(), response.Headers.GetValues("x-access-token").Single(), response);
    }

    private Task<HttpResponseMessage> Send(string path, string access, string refresh = null, HttpMethod method = null)
    {
        var request = new HttpRequestMessage(method ?? HttpMethod.Get, path);
        // The access token goes in Authorization and the refresh token in X-Authorization, each as
        // a Bearer value. A null token leaves its header out.
        if (access != null) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + access);
        if (refresh != null) request.Headers.TryAddWithoutValidation("X-Authorization", "Bearer " + refresh);
        return client.SendAsync(request);
    }

    /// <summary>Signs in with a lifetime of the access token in the past, through the app's own settings.</summary>
    private async Task<(string Access, string Refresh, HttpResponseMessage Response)> SignInExpired(long id, params string[] roles)
    {
        // The options value is a shared instance, so setting ExpiredTime to -1 makes the next
        // token issued already expired. The finally block puts the old lifetime back so that later
        // sign-ins get normal tokens.
        var jwt = host.Services.GetRequiredService<IOptions<JWTSettingsOptions>>().Value;
        var expiredTime = jwt.ExpiredTime;
        jwt.ExpiredTime = -1;
        try { return await SignIn(id, "App", roles); }
        finally { jwt.ExpiredTime = expiredTime; }
    }

    [Fact]
    public async Task Sign_in_reads_the_user_back_from_header_and_cookie_and_log_out_ends_it()
    {
        var (access, refresh, response) = await SignIn(201);
        Assert.Equal(access, await response.Content.ReadAsStringAsync());
        var cookies = response.Headers.GetValues("Set-Cookie").ToList();
        Assert.Contains(cookies, c => c.StartsWith(Cookie + "access-token=" + access));
        Assert.Contains(cookies, c => c.StartsWith(Cookie + "x-access-token=" + refresh));

        var me = await (await Send("/account/me", access)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(201, me.GetProperty("id").GetInt64());
        Assert.Equal("user201", me.GetProperty("account").GetString());

        var byCookie = new HttpRequestMessage(HttpMethod.Get, "/account/me");
        byCookie.Headers.Add("Cookie", Cookie + "access-token=" + access);
        me = await (await client.SendAsync(byCookie)).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(201, me.GetProperty("id").GetInt64());

        var logout = await Send("/account/logout", access, method: HttpMethod.Post);
        Assert.Equal(HttpStatusCode.OK, logout.StatusCode);
        var deleted = logout.Headers.GetValues("Set-Cookie").ToList();
        // The cookies are deleted by sending them again with an empty value and an expiry in 1970.
        Assert.Contains(deleted, c => c.StartsWith(Cookie + "access-token=;") && c.Contains("1970"));
        Assert.Contains(deleted, c => c.StartsWith(Cookie + "x-access-token=;") && c.Contains("1970"));
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send("/account/protected", access)).StatusCode);
        // After logout, the protected endpoint refuses the token, while /account/me answers 204
        // because there is no user to return.
        Assert.Equal(HttpStatusCode.NoContent, (await Send("/account/me", access)).StatusCode);
    }

    [Fact]
    public async Task A_valid_token_passes_and_none_or_a_bad_one_gets_401()
    {
        var (access, refresh, _) = await SignIn(202);
        var ok = await Send("/account/protected", access);
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
        Assert.Equal("user202", await ok.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.Unauthorized, (await Send("/account/protected", null)).StatusCode);
        var garbage = await Send("/account/protected", "not-a-token");
        Assert.Equal(HttpStatusCode.Unauthorized, garbage.StatusCode);
        // A token that cannot be read gets "invalid_token" back in the access-token header.
        Assert.Equal("invalid_token", garbage.Headers.GetValues("access-token").Single());

        // Without single sign-in the token itself is all that is checked.
        SysaLio.Settings.UseSingleSignIn = false;
        try
        {
            // Only the second-to-last character changes, so the length stays the same but the
            // signature no longer matches. For example, a token ending in "Qz" becomes one ending
            // in "Az", and one ending in "Az" becomes one ending in "Bz".
            var tampered = access[..^2] + (access[^2] == 'A' ? "B" : "A") + access[^1];
            Assert.Equal(HttpStatusCode.Unauthorized, (await Send("/account/protected", tampered)).StatusCode);
            // A refresh token is signed the same way but is refused as an access token.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Send("/account/protected", refresh)).StatusCode);
        }
        finally { SysaLio.Settings.UseSingleSignIn = true; }
    }

    [Fact]
    public async Task Client_policies_and_roles_are_enforced_and_refusal_answers_401()
    {
        // The expected results are that admin passes with either client, that a client policy
        // takes only its own client type, and that a user without admin is refused. Every refusal
        // answers 401, not 403.
        var app = await SignIn(203, "App", "admin");
        var mobile = await SignIn(204, "Mobile", "user", "admin");
        var user = await SignIn(205, "App", "user");

        Assert.Equal(HttpStatusCode.OK, (await Send("/account/app", app.Access)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Send("/account/admin", app.Access)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Send("/account/mobile", mobile.Access)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Send("/account/admin", mobile.Access)).StatusCode);

        Assert.Equal(HttpStatusCode.Unauthorized, (await Send("/account/admin", user.Access)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send("/account/mobile", app.Access)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send("/account/app", mobile.Access)).StatusCode);
    }

    [Fact]
    public async Task Single_sign_in_keeps_only_the_latest_token_of_a_user()
    {
        var first = await SignIn(206);
        // Under single sign-in, the second sign-in of user 206 makes the first token invalid.
        var second = await SignIn(206);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send("/account/protected", first.Access)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Send("/account/protected", second.Access)).StatusCode);
    }

    [Fact]
    public async Task An_expired_token_with_its_refresh_token_gets_new_tokens()
    {
        var (expired, refresh, _) = await SignInExpired(207, "admin");

        // The expired access token, sent with its refresh token, still gets the request served.
        // New access and refresh tokens come back in the response headers, and the new access
        // token then works alone.
        var response = await Send("/account/admin", expired, refresh);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("user207", await response.Content.ReadAsStringAsync());
        var access = response.Headers.GetValues("access-token").Single();
        Assert.NotEqual(expired, access);
        Assert.NotEqual(refresh, response.Headers.GetValues("x-access-token").Single());
        Assert.Equal(HttpStatusCode.OK, (await Send("/account/protected", access)).StatusCode);
    }

    [Fact]
    public async Task A_refresh_token_of_another_token_or_used_before_gets_401()
    {
        // Single sign-in is turned off so that both sign-ins of user 208 stay valid. This way only
        // the pairing of tokens decides the result.
        SysaLio.Settings.UseSingleSignIn = false;
        try
        {
            var a = await SignInExpired(208);
            var b = await SignInExpired(208);
            // The refresh token of b does not belong to a's access token, so the request gets 401.
            // This attempt does not use up a's own refresh token, which still works on the next
            // line.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Send("/account/protected", a.Access, b.Refresh)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await Send("/account/protected", a.Access, a.Refresh)).StatusCode);
            // The same refresh token sent a second time is refused, so each refresh token works
            // only once.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Send("/account/protected", a.Access, a.Refresh)).StatusCode);
        }
        finally { SysaLio.Settings.UseSingleSignIn = true; }
    }
}
