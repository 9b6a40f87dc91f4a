namespace Example;

/// <summary>The "spa" sub-site's filter (StaticSubSiteSettings AuthFilterName): lets in requests carrying X-SubSite-Key.</summary>
public class SubSiteAuthFilter : IEndpointFilter
{
    public async ValueTask<object> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        if (!context.HttpContext.Request.Headers.ContainsKey("X-SubSite-Key"))
            return Results.Unauthorized();
        return await next(context);
    }
}
