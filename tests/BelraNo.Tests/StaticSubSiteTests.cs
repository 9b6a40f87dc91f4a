/*
 * Tests the static sub-sites the example host serves: a plain site under /site, and a single-page
 * site under /spa that sits behind an auth filter keyed on the X-SubSite-Key header. The checks
 * cover status codes, Cache-Control and the fallback to the start file. A separate WebApplication
 * then tests registration errors and how a site at "/" interacts with another site.
 */
using System.Net;
using BelraNo.App.Extensions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Xunit;

namespace BelraNo.Tests;

[Collection(ExampleHostCollection.Name)]
public class StaticSubSiteTests
{
    private readonly ExampleHost host;

    public StaticSubSiteTests(ExampleHost host) => this.host = host;

    [Fact]
    public async Task Plain_site_serves_its_files_and_default_file_with_public_cache()
    {
        // Both the folder URL, which is answered by its default file, and a named file get public
        // caching with a max-age of 600 seconds.
        foreach (var url in new[] { "/site/", "/site/site.css" })
        {
            var response = await host.Client.GetAsync(url);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.True(response.Headers.CacheControl.Public);
            Assert.Equal(TimeSpan.FromSeconds(600), response.Headers.CacheControl.MaxAge);
        }
    }

    [Fact]
    public async Task Spa_routes_fall_back_to_the_start_file_through_the_auth_filter()
    {
        // AllowAutoRedirect is off so that the redirect from the start file's own URL can be seen.
        var client = host.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        // Without the header, the filter refuses even the fallback route with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/spa/orders/7")).StatusCode);

        client.DefaultRequestHeaders.Add("X-SubSite-Key", "k");
        // With the header, a client route such as /spa/orders/7 is answered with the start file's
        // content.
        var page = await client.GetAsync("/spa/orders/7");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("BelraNo example SPA", await page.Content.ReadAsStringAsync());
        // The fallback page is cached privately for 1 second, unlike the plain site's public 600
        // seconds.
        Assert.True(page.Headers.CacheControl.Private);
        Assert.Equal(TimeSpan.FromSeconds(1), page.Headers.CacheControl.MaxAge);

        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/spa/assets/app.js")).StatusCode);
        // An asset that exists is served, while a missing one is a 404 rather than the start file.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/spa/assets/missing.js")).StatusCode);

        var redirect = await client.GetAsync("/spa/index.html");
        // Asking for the start file by name redirects to /spa, which then serves it.
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        Assert.Equal("/spa", redirect.Headers.Location.OriginalString);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/spa")).StatusCode);
    }

    [Fact]
    public async Task Unknown_filter_fails_and_a_root_site_takes_every_request()
    {
        // A bare application on a test server, apart from the shared host.
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        await using var app = builder.Build();

        // An unknown AuthFilterName throws when the site is registered, and the message names the
        // filter.
        var error = Assert.ThrowsAny<Exception>(() => app.UseStaticSubSite(new StaticSubSiteSettings
        {
            BasePath = "/bad", ResourcePath = "spa", SpaFileName = "index.html", AuthFilterName = "NoSuchFilter"
        }));
        Assert.Contains("NoSuchFilter", error.Message);

        // The root site is registered first, so it answers /spa/orders with a 404 before the /spa
        // site registered after it can serve the start file.
        app.UseStaticSubSite(new StaticSubSiteSettings { BasePath = "/", ResourcePath = "site" });
        app.UseStaticSubSite(new StaticSubSiteSettings { BasePath = "/spa", ResourcePath = "spa", SpaFileName = "index.html" });
        await app.StartAsync();
        var client = app.GetTestClient();
        Assert.Contains("BelraNo example site", await client.GetStringAsync("/"));
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/site.css")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/spa/orders")).StatusCode);
    }
}
