using BelraNo.Database;

namespace BelraNo.Dataview.Service;

/// <summary>
/// Dataview 数据服务：查询、保存、删除实体 T 的数据
/// </summary>
public interface IDataServiceProvider<T> where T : class, IDataEntity, new()
{
    /// <summary>
    /// 按记录 Id 删除
    /// </summary>
    Task<bool> DeleteByRecId(string recId);

    /// <summary>
    /// 按记录 Id 批量删除
    /// </summary>
    Task<bool> DeleteByRecId(IEnumerable<string> recIds);

    /// <summary>
    /// 保存数据字典（Id 为 0 时新增），只写入给出的键
    /// </summary>
    Task<List<long>> SaveData(IEnumerable<IDictionary<string, object>> saveTargetList);

    /// <summary>
    /// 保存实体（Id 为 0 时新增）
    /// </summary>
    Task<List<long>> SaveData(IEnumerable<T> saveTargetList);

    /// <summary>
    /// 保存实体（Id 为 0 时新增）
    /// </summary>
    Task<long> SaveData(T saveTarget);

    /// <summary>
    /// 保存数据字典（Id 为 0 时新增），只写入给出的键
    /// </summary>
    Task<long> SaveData(IDictionary<string, object> saveTarget);

    /// <summary>
    /// 分页查询，总记录数写回 context.TotalRecCount
    /// </summary>
    Task<List<T>> SelectList(DataServiceQueryContext context);

    /// <summary>
    /// 全部数据（树形 Dataview 返回树）
    /// </summary>
    List<T> QueryAllList();
}
