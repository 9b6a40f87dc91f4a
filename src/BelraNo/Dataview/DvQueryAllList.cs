/*
 * Emits C# source text for a generated endpoint method that returns every row of a dataview type
 * by calling DataviewService.QueryAllList.
 */
using BelraNo.Dataview;
using Microsoft.AspNetCore.Http;
using System.Text;
namespace BelraNo.Dataview;
/// <summary>
/// 获取全部List
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public class DvQueryAllList : DvAbstractAction
{
    public DvQueryAllList() : base("allList")
    {
    }

    /// <summary>
    /// The route attribute, route and method name come from the base action, and dvType.Name
    /// becomes the list element type.
    /// </summary>
    public override string GetDynamicCode(Type dvType)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"   [{this.RequestMethodName}(\"{this.Route}\")]");
        sb.AppendLine($"   public List<{dvType.Name}> {this.MethodName}()");
        sb.AppendLine("   {");
        sb.AppendLine("       return DataviewService.QueryAllList();");
        sb.AppendLine("   }");
        return sb.ToString();
    }
}
