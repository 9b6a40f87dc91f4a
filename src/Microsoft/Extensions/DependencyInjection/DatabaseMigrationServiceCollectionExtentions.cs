/*
 * Adds a database migration API to MVC at startup. It gathers every concrete
 * IDatabaseMigrationService class into DatabaseMigrationsHelper.MigrationModules, then writes
 * source for an empty DatabaseMigrationController that inherits DatabaseMigrationApiService and
 * compiles it into an assembly. The new types are appended to SysaLio.EffectiveTypes, and the
 * assembly is added as an application part so MVC discovers the controller. It has to run after
 * AddControllers, which registers the ApplicationPartManager instance it reads.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;

using BelraNo;
using BelraNo.Database.Migration;
using BelraNo.Dataview.Controllers;

using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;

namespace Microsoft.Extensions.DependencyInjection;

public static class DatabaseMigrationServiceCollectionExtentions
{
    internal static void AddDatabaseMigration(this IServiceCollection services)
    {

        // The part manager is taken from the instance already placed in the service collection, so
        // it fails fast if controllers have not been added yet.
        var partManager = (services.FirstOrDefault(s => s.ServiceType == typeof(ApplicationPartManager))?.ImplementationInstance as ApplicationPartManager)
            ?? throw new InvalidOperationException("`AddDatabaseMigration` must be invoked after `AddControllers`.");
        string assemblyName = "BelraNo.Database.Migration";
        // Skips all work if a part with this name already exists, so a repeated call does not
        // compile or collect modules twice.
        if (partManager.ApplicationParts.All(u => u.Name != assemblyName))
        {
            foreach (Type item in SysaLio.EffectiveTypes)
            {
                if (item != null
                && item.IsClass
                && !item.IsAbstract
                && typeof(IDatabaseMigrationService).IsAssignableFrom(item))
                {
                    DatabaseMigrationsHelper.MigrationModules.Add(item);
                }
            }
            StringBuilder sb = new StringBuilder();
            Assembly self = System.Reflection.Assembly.GetExecutingAssembly();
            sb.AppendLine("using Microsoft.AspNetCore.Mvc;");
            sb.AppendLine("using BelraNo.Database.Migration;");
            sb.AppendLine($"namespace {assemblyName}.Controllers;");
            sb.AppendLine("[ApiController]");
            sb.AppendLine("public class DatabaseMigrationController : DatabaseMigrationApiService");
            sb.AppendLine("{");
            sb.AppendLine("}");
            sb.AppendLine("");
            // Loads every assembly the executing assembly references so the compiler can resolve
            // the base class and MVC attributes used by the generated code.
            var referenceAssemblies = self.GetReferencedAssemblies().Select(assName => AssemblyLoadContext.Default.LoadFromAssemblyName(assName));
            var moudleAssembly = BelraNo.SysaLio.CompileCSharpClassCodeToDllFile(sb.ToString(), assemblyName, new Assembly[] {
                    self,
                    typeof(ControllerBase).Assembly
                }.Concat(referenceAssemblies).ToArray());
            var moudleTypes = moudleAssembly.GetTypes();
            foreach (var item in moudleTypes)
            {
                // Each compiled type is appended so later scans of EffectiveTypes also see the
                // generated controller.
                SysaLio.EffectiveTypes = SysaLio.EffectiveTypes.Append(item);
            }
            partManager.ApplicationParts.Add(new AssemblyPart(moudleAssembly));
        }
    }

}
