/*
 * Serves folders of static files as sub-sites, each under its own URL prefix, with either plain
 * default-file lookup or single-page-app fallback routing. The batch overload reads a list of
 * settings from configuration and branches the pipeline once per entry. Inside each branch, a
 * middleware first stamps a Cache-Control header, then static files are served, and in SPA mode
 * unmatched extensionless routes fall back to the SPA file, optionally behind a filter type
 * resolved by name.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using Microsoft.Net.Http.Headers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelraNo.App.Extensions
{
    public static class StaticSubSiteServiceCollectionExtensions
    {
        /// <summary>
        /// 使用静态站点中间件
        /// 静态资源文件位于资源目录“subsites”下
        /// </summary>
        /// <param name="app">当前应用的请求管道构建对象</param>
        /// <param name="options">静态资源中间件配置参数</param>
        public static IApplicationBuilder UseStaticSubSite(this IApplicationBuilder app, StaticSubSiteSettings options)
        {
            // ASP.NET Core's Map rejects a prefix ending in '/', so a root sub-site is mapped with
            // an empty prefix instead.
            return app.Map(options.BasePath == "/" ? "" : options.BasePath, subapp =>
            {
                // Files come from the "subsites" resource folder joined with ResourcePath; with
                // the default empty ResourcePath, the whole "subsites" folder is served.
                var path = Path.Combine(SysaLio.GetResourcePath("subsites"), options.ResourcePath);
                var fileProvider = new PhysicalFileProvider(path);

                //配置静态资源子目录
                subapp.UsePathBase(options.BasePath);

                var staticOptions = new StaticFileOptions()
                {
                    DefaultContentType = "text/html",
                    FileProvider = fileProvider
                };

                // In SPA mode the default-file middleware is skipped, so a request for "/" is
                // answered by the fallback endpoint rather than by an index lookup.
                if (!string.IsNullOrEmpty(options.SpaFileName))
                {
                    //SPA支持
                    staticOptions.OnPrepareResponse = context =>
                    {
                        // Map has already stripped the prefix, so for BasePath "/app" and
                        // SpaFileName "index.html", a request to "/app/index.html" arrives here as
                        // "/index.html" and is redirected to "/app".
                        var path = context.Context.Request.Path.Value ?? "/";
                        if (path == "/" + options.SpaFileName)
                        {
                            context.Context.Response.Redirect(options.BasePath == "" ? "/" : options.BasePath);
                        }
                    };
                }
                else
                {
                    //配置静态资源默认索引文件
                    subapp.UseDefaultFiles(new DefaultFilesOptions()
                    {
                        FileProvider = fileProvider
                    });
                }

                // With the defaults this yields "public, max-age=86400", one day.
                void setCacheOptions(HttpContext context)
                {
                    // 缓存Cache-Control
                    context.Response.GetTypedHeaders().CacheControl
                        = new CacheControlHeaderValue()
                        {
                            Public = options.UsePublicCache,
                            MaxAge = TimeSpan.FromSeconds(options.MaxCacheDuration)
                        };
                }

                //前置缓存处理
                subapp.Use(async (context, next) =>
                {
                    // The header is set before the rest of the branch runs, so later steps such as
                    // the endpoint filter below can overwrite it.
                    setCacheOptions(context);
                    await next.Invoke(context);
                });

                // Existing files are served here first; in SPA mode only requests that find no
                // file continue on to routing.
                subapp.UseStaticFiles(staticOptions);

                if (!string.IsNullOrEmpty(options.SpaFileName))
                {
                    //SPA路由支持
                    subapp.UseRouting();
                    subapp.UseEndpoints(endpoints =>
                    {
                        // The nonfile constraint limits the fallback to paths without a file
                        // extension: "/app/orders/5" gets the SPA file, while a missing
                        // "/app/logo.png" does not.
                        var builder = endpoints.MapFallbackToFile("/{*clientroutes:nonfile}", options.SpaFileName,
                             new StaticFileOptions()
                             {
                                 DefaultContentType = "text/html",
                                 FileProvider = fileProvider
                             }
                        );

                        if (!string.IsNullOrEmpty(options.AuthFilterName))
                        {
                            // The filter type is matched by simple name only, taking the first
                            // match; failures here throw while endpoints are being configured.
                            var filterType = SysaLio.EffectiveTypes.FirstOrDefault(t => t.Name == options.AuthFilterName);
                            if (filterType == null)
                                throw new Exception("未找到授权过滤器 " + options.AuthFilterName);

                            // Activator.CreateInstance needs a public parameterless constructor on
                            // the filter type.
                            if (Activator.CreateInstance(filterType) is IEndpointFilter filter)
                            {
                                builder.AddEndpointFilter(filter);
                                // Added after the named filter, so it runs only when that filter
                                // passes the request on, replacing the cache header with private,
                                // one-second caching for the fallback response.
                                builder.AddEndpointFilter(async (ctx, next) =>
                                {
                                    ctx.HttpContext.Response.GetTypedHeaders().CacheControl
                                      = new CacheControlHeaderValue()
                                      {
                                          Private = true,
                                          MaxAge = TimeSpan.FromSeconds(1)
                                      };
                                    return await next(ctx);
                                });
                            }
                            else
                                throw new Exception("过滤器必须实现 IEndpointFilter");
                        }
                    });
                }
            });
        }

        /// <summary>
        /// 批量使用静态站点中间件
        /// </summary>
        /// <param name="app"></param>
        public static IApplicationBuilder UseStaticSubSite(this IApplicationBuilder app)
        {
            // Each entry adds its own Map branch in list order, so when prefixes overlap, the
            // earlier entry takes the request.
            var list = SysaLio.GetConfig<List<StaticSubSiteSettings>>("StaticSubSiteSettings", false);

            foreach (var item in list)
            {
                app.UseStaticSubSite(item);
            }

            return app;
        }
    }


    /// <summary>
    /// 静态子站配置
    /// </summary>
    public sealed class StaticSubSiteSettings
    {
        /// <summary>
        /// 基础路径，子站的访问路径前缀
        /// </summary>
        public string BasePath { get; set; } = "";

        /// <summary>
        /// SPA启动文件，通常为 index.html
        /// </summary>
        public string SpaFileName { get; set; }

        /// <summary>
        /// 资源路径，默认为空白
        /// </summary>
        public string ResourcePath { get; set; } = "";

        /// <summary>
        /// 使用公共缓存
        /// </summary>
        public bool UsePublicCache { get; set; } = true;

        /// <summary>
        /// 最大缓存时间
        /// </summary>
        public int MaxCacheDuration { get; set; } = 86400;

        /// <summary>
        /// 授权过滤器名称
        /// </summary>
        public string AuthFilterName { get; set; }
    }
}
