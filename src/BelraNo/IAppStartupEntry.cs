/*
 * Extends IAppStartup with a hook that receives the service collection, letting implementers
 * register services before the web application is built.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.OpenApi.Models;
using Newtonsoft.Json;
using SqlSugar;
using Swashbuckle.AspNetCore.SwaggerGen;
using static BelraNo.SysaLio;

namespace BelraNo
{
    public interface IAppStartupEntry : IAppStartup
    {
        /// <summary>
        /// 在 WebApplicationBuilder.Build() 前添加服务
        /// </summary>
        /// <param name="services">服务集合</param>
        void ConfigureStartupServices(IServiceCollection services);
    }
}
