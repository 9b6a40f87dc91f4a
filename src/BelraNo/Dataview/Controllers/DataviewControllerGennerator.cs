/*
 * Builds C# source with one controller class per dataview type, compiles it with Roslyn against
 * the assemblies loaded in the process, and loads the result from memory. Each class derives from
 * DataviewApiController of its entity, is routed under the module's prefix, and gets extra action
 * code from the type's DvAbstractAction attributes. A compile error throws, with the error
 * diagnostics in the message.
 */
using System.Reflection;
using System.Text;
using BelraNo.BasicMs;
using Microsoft.AspNetCore.Mvc;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace BelraNo.Dataview.Controllers;

/// <summary>
/// 为应用模块的 Dataview 生成控制器：每个 Dataview 一个派生 DataviewApiController&lt;T&gt; 的类，
/// 路由为 api/{模块名}/{Dataview}，编译为内存中的程序集
/// </summary>
public static class DataviewControllerGennerator
{
    /// <summary>
    /// 生成并加载模块的 Dataview 控制器程序集（名为模块程序集名加 DataviewConstants 的后缀）
    /// </summary>
    public static Assembly Generate(Assembly moduleAssembly, List<Type> dvTypes, string moduleName)
    {
        var assemblyName = moduleAssembly.GetName().Name + DataviewConstants.DynamicDvAssemblySuffixName;
        // Example: module "example" and type Employee give the route "api/example/" followed by
        // the lower-camel-case type name; an empty module name leaves only "api".
        var routePrefix = string.IsNullOrEmpty(moduleName) ? "api" : $"api/{moduleName}";
        var sb = new StringBuilder();
        sb.AppendLine("using System.Collections.Generic;");
        sb.AppendLine("using Microsoft.AspNetCore.Mvc;");
        sb.AppendLine("using BelraNo.Dataview.Controllers;");
        // Emits one using per distinct namespace of the types; the base class still names its
        // entity with global::, so short-name clashes don't affect it.
        foreach (var ns in dvTypes.Select(t => t.Namespace).Where(ns => ns != null).Distinct())
        {
            sb.AppendLine($"using {ns};");
        }
        sb.AppendLine($"namespace {assemblyName}");
        sb.AppendLine("{");
        foreach (var dvType in dvTypes)
        {
            sb.AppendLine("[ApiController]");
            sb.AppendLine($"[Route(\"{routePrefix}/{dvType.Name.ToLowerCamelCase()}\")]");
            sb.AppendLine($"public class {dvType.Name}DataviewController : DataviewApiController<global::{dvType.FullName}>");
            sb.AppendLine("{");
            foreach (var action in dvType.GetCustomAttributes<DvAbstractAction>())
            {
                sb.AppendLine(action.GetDynamicCode(dvType));
            }
            sb.AppendLine("}");
        }
        sb.AppendLine("}");

        // Dynamic assemblies and those without a file location are dropped, because a metadata
        // reference is made from a file; duplicate paths are removed.
        var references = AppDomain.CurrentDomain.GetAssemblies()
            .Append(moduleAssembly)
            .Append(typeof(ControllerBase).Assembly)
            .Concat(dvTypes.Select(t => t.Assembly))
            .Where(a => !a.IsDynamic && !string.IsNullOrEmpty(a.Location))
            .Select(a => a.Location)
            .Distinct()
            .Select(location => MetadataReference.CreateFromFile(location));
        var compilation = CSharpCompilation.Create(assemblyName,
            new[] { CSharpSyntaxTree.ParseText(sb.ToString()) },
            references,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));
        using var stream = new MemoryStream();
        var result = compilation.Emit(stream);
        if (!result.Success)
        {
            throw new InvalidOperationException($"Dataview controllers of {assemblyName} failed to compile: " +
                string.Join(Environment.NewLine, result.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error)));
        }
        // The image is loaded from bytes, so this assembly has no Location and is itself left out
        // as a reference by later calls.
        return Assembly.Load(stream.ToArray());
    }
}
