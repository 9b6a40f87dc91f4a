using BelraNo;
using Microsoft.AspNetCore.Http;

namespace Microsoft.AspNetCore.Authorization;

public static class BelraNoAuthorizationHandlerContextExtensions
{
    /// <summary>
    /// The request being authorized: the context's resource under endpoint routing, else the
    /// accessor's (an MVC filter's resource is its filter context).
    /// </summary>
    public static HttpContext GetCurrentHttpContext(this AuthorizationHandlerContext context)
    {
        return context.Resource as HttpContext ?? SysaLio.GetService<IHttpContextAccessor>()?.HttpContext;
    }
}
