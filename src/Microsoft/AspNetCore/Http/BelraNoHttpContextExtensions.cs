namespace Microsoft.AspNetCore.Http;

public static class BelraNoHttpContextExtensions
{
    /// <summary>
    /// The request's endpoint metadata of the type, or null.
    /// </summary>
    public static TAttribute GetMetadata<TAttribute>(this HttpContext httpContext) where TAttribute : class
    {
        return httpContext.GetEndpoint()?.Metadata.GetMetadata<TAttribute>();
    }

    /// <summary>
    /// Tells the API document page to drop its token: the "access-token" response header is set to
    /// "invalid_token", which the authentication service reads back as no token.
    /// </summary>
    public static void SignoutToSwagger(this HttpContext httpContext)
    {
        httpContext.Response.Headers["access-token"] = "invalid_token";
    }
}
