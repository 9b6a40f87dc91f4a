/*
 * Generates Web API controllers at startup for dataview classes whose DataviewAttribute has
 * CreateApiController set to true. It scans SysaLio.EffectiveTypes for those classes and for
 * hand-written controllers whose generic base takes a dataview type, and drops the dataviews that
 * already have a controller. The remaining dataviews are grouped by app module assembly.
 * DataviewControllerGennerator builds one assembly for each module, whose controller types are
 * appended to EffectiveTypes and registered once as an application part. Like the migration setup,
 * it must run after AddControllers.
 */
using Microsoft.AspNetCore.Mvc.ApplicationParts;

using BelraNo;
using BelraNo.Dataview;
using BelraNo.Dataview.Controllers;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Microsoft.Extensions.DependencyInjection;

public static class DataviewServiceCollectionExtentions
{
    /// <summary>
    /// 让框架自动生成调用DataviewApiController的WebApi控制器
    /// <br/>使用了DataviewAttribute的Dataview类的CreateApiController設定為 <see langword="true"/> 的的类
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    public static IMvcBuilder AddDataviewApiControllers(this IMvcBuilder mvcBuilder)
    {
        // The IMvcBuilder overload only forwards to the IServiceCollection overload, so a call
        // chained on AddControllers meets the ordering requirement naturally.
        mvcBuilder.Services.AddDataviewApiControllers();
        return mvcBuilder;
    }
    /// <summary>
    /// 让框架自动生成调用DataviewApiController的WebApi控制器
    /// <br/>使用了DataviewAttribute的Dataview类的CreateApiController設定為 <see langword="true"/> 的的类
    /// </summary>
    public static void AddDataviewApiControllers(this IServiceCollection services)
    {
        var partManager = (services.FirstOrDefault(s => s.ServiceType == typeof(ApplicationPartManager)) ?.ImplementationInstance as ApplicationPartManager)
            ?? throw new InvalidOperationException("`AddDataviewApiControllers` must be invoked after `AddControllers`.");
        List<Type> dvTypes = new List<Type>();
        List<Type> dvControllerType = new List<Type>();
        foreach (Type type in SysaLio.EffectiveTypes)
        {
            if (type != null
                && type.IsClass
                && type.IsPublic
                && !type.IsAbstract)
            {
                // Continue means a class marked for generation is never also examined as a
                // hand-written controller.
                if (type.GetCustomAttribute<DataviewAttribute>()?.CreateApiController == true)//由框架自动生成Controller
                {
                    dvTypes.Add(type);
                    continue;
                }

                var btype = type.BaseType;
                if (btype == null)
                {
                    continue;
                }
                if (typeof(Microsoft.AspNetCore.Mvc.ControllerBase).IsAssignableFrom(type))   // 已手动定义ApiController
                {
                    // For example, OrderController : DataviewApiController<OrderView> reports
                    // OrderView as already having a controller, and the same holds for any generic
                    // ControllerBase base class.
                    if (type.BaseType.IsGenericType && //DataviewApiController 泛型类
                               (
                               type.BaseType.GetGenericTypeDefinition() == typeof(DataviewApiController<>) ||
                               typeof(Microsoft.AspNetCore.Mvc.ControllerBase).IsAssignableFrom(type.BaseType.GetGenericTypeDefinition())
                               )
                        )
                    {
                        dvControllerType.Add(type.BaseType.GenericTypeArguments[0]);
                    }
                }
            }
        }
        // Removal waits until the scan ends, so it works whatever order controllers and dataviews
        // appear in.
        dvControllerType.ForEach(t => dvTypes.Remove(t));
        foreach (var appModule in SysaLio.AppModules)
        {

            Assembly moduleAssembly = appModule.GetType().Assembly;
            // Only dataviews declared in a module's own assembly are generated for that module;
            // dataview types outside every module assembly get no controller.
            var moduleDvTypes = dvTypes.Where(t => t.Assembly == moduleAssembly).ToList();

            if (moduleDvTypes.Count > 0)
            {
                // The module name comes from AppModuleNameAttribute, or null when the module class
                // has none.
                Assembly dvAssemblie = DataviewControllerGennerator.Generate(moduleAssembly, moduleDvTypes, appModule.GetType().GetCustomAttribute<AppModuleNameAttribute>()?.Name);
                // Keeps types that derive from ControllerBase but not Controller, plus any type
                // marked [ApiController]; non-controller helper types and view controllers without
                // that attribute are not added.
                SysaLio.EffectiveTypes = SysaLio.EffectiveTypes.Concat(dvAssemblie.GetTypes().Where(t => !(typeof(Microsoft.AspNetCore.Mvc.Controller).IsAssignableFrom(t) || !typeof(Microsoft.AspNetCore.Mvc.ControllerBase).IsAssignableFrom(t)) || t.IsDefined(typeof(Microsoft.AspNetCore.Mvc.ApiControllerAttribute), inherit: true)));
                // Guards by assembly name so the same generated assembly is not registered as a
                // part twice.
                if (partManager.ApplicationParts.All(u => u.Name != dvAssemblie.GetName().Name))
                {
                    partManager.ApplicationParts.Add(new AssemblyPart(dvAssemblie));
                }
            }
        }
        dvTypes.Clear();
        dvControllerType.Clear();

    }
}
