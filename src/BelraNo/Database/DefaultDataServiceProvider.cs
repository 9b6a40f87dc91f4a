using System.Collections.Generic;
using System.Reflection;
using BelraNo.Dataview.Service;

namespace BelraNo.Database
{
    /// <summary>
    /// Base for data services over entity T; every member is abstract, so derived providers supply
    /// all storage and query behaviour.
    /// </summary>
    public abstract class DefaultDataServiceProvider<T>: IDataServiceProvider<T> where T : class, IDataEntity, new()
    {
        /// <summary>
        /// Deletes by record id; the enumerable overload deletes a batch.
        /// </summary>
        public abstract bool DeleteByRecId(string recId);
        public abstract bool DeleteByRecId(IEnumerable<string> recIds);
        public abstract T GetDetailMainRecId(string id);
        public abstract T GetFromDataByMainRecId(string id);

        /// <summary>
        /// 保存数据(ID字段小于等于0时新增)
        /// </summary>
        /// <param name="saveTargetList"></param>
        /// <returns></returns>
        public abstract List<long> SaveData(IEnumerable<IDictionary<string, object>> saveTargetList);
        /// <summary>
        /// 保存数据目标实体(ID字段小于等于0时新增)
        /// </summary>
        /// <param name="saveTargetList"></param>
        /// <returns></returns>
        public abstract List<long> SaveData(IEnumerable<T> saveTargetList);
        /// <summary>
        /// 保存数据目标实体(ID字段小于等于0时新增)
        /// </summary>
        /// <param name="saveTarget">保存的数据对象</param>
        /// <returns></returns>
        public abstract long SaveData(T saveTarget);
        /// <summary>
        /// 保存数据目标实体(ID字段小于等于0时新增)
        /// </summary>
        /// <param name="saveTarget">保存的数据字典</param>
        /// <returns></returns>
        public abstract long SaveData(IDictionary<string, object> saveTarget);

        /// <summary>
        /// Fields available for querying, excluding any names in ignoreFields; null means none are
        /// excluded.
        /// </summary>
        public abstract List<PropertyInfo> GetQueryFieldList(IEnumerable<string> ignoreFields = null);
        /// <summary>
        /// 获取数据视图名称
        /// </summary>
        /// <returns></returns>
        public abstract string GetDataviewName();

        /// <summary>
        /// 查询列表数据(直接单表只加了租户筛选)
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public abstract List<T> SelectList(DataServiceQueryContext context);
        /// <summary>
        /// 查询列表数据(直接单表只加了租户筛选)
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public abstract List<T> Query(DataServiceQueryContext context);
    }
}
