using SqlSugar;
using System.Reflection.Emit;

namespace BelraNo.Dataview;
/// <summary>
/// 视图模型
/// </summary>
public interface IDataview
{
    /// <summary>
    /// 主键键值,如果需要分库的话需要命名为ID
    /// </summary>
    long Id { get; set; }
}
/// <summary>
/// 视图模型查询服务
/// </summary>
public interface IDataviewQueryService<T>
    where T : class, IDataview, new()
{
    /// <summary>
    /// 自定义查询语法，支持查询过滤，排序，导入，导出。
    /// </summary>
    /// <param name="client"></param>
    /// <returns></returns>
    static abstract ISugarQueryable<T> Queryable(ISqlSugarClient client, DataviewQueryContext context);
}
