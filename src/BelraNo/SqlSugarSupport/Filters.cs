using System.Runtime.CompilerServices;
using SqlSugar;

namespace BelraNo.SqlSugarSupport;

/// <summary>
/// 数据之后过滤器
/// </summary>
public interface IQueryExecutedFilter
{
    /// <summary>
    /// 处理方法
    /// </summary>
    /// <param name="client">数据库对象</param>
    /// <param name="value">值</param>
    /// <param name="model">表字段的属性</param>
    void Handler(SqlSugarClient client, object value, DataAfterModel model);
}

/// <summary>
/// 数据操作后过滤
/// </summary>
public interface IDataOperationFilter
{
    /// <summary>
    /// 处理方法
    /// </summary>
    /// <param name="client"></param>
    /// <param name="model"></param>
    void Handler(SqlSugarClient client, DiffLogModel model);
}

/// <summary>
/// 数据保存前过滤器
/// </summary>
public interface ISaveFilter
{
    /// <summary>
    /// 处理方法
    /// </summary>
    /// <param name="client">数据库对象</param>
    /// <param name="model">表字段的属性</param>
    void Handler(SqlSugarClient client,DataFilterModel model);
}

/// <summary>
/// Runs before data is deleted; implementations receive the SqlSugarClient, so they can query or
/// write through the same connection.
/// </summary>
public interface IDeleteFilter
{
    /// <summary>
    /// The value is passed as object, so implementations must check its runtime type before
    /// casting.
    /// </summary>
    void Handler(SqlSugarClient client, object value, DataFilterModel model);
}
