using System.Collections.Generic;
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
        public abstract Task<bool> DeleteByRecId(string recId);
        public abstract Task<bool> DeleteByRecId(IEnumerable<string> recIds);

        /// <summary>
        /// 保存数据(ID字段小于等于0时新增)
        /// </summary>
        /// <param name="saveTargetList"></param>
        /// <returns></returns>
        public abstract Task<List<long>> SaveData(IEnumerable<IDictionary<string, object>> saveTargetList);
        /// <summary>
        /// 保存数据目标实体(ID字段小于等于0时新增)
        /// </summary>
        /// <param name="saveTargetList"></param>
        /// <returns></returns>
        public abstract Task<List<long>> SaveData(IEnumerable<T> saveTargetList);
        /// <summary>
        /// 保存数据目标实体(ID字段小于等于0时新增)
        /// </summary>
        /// <param name="saveTarget">保存的数据对象</param>
        /// <returns></returns>
        public abstract Task<long> SaveData(T saveTarget);
        /// <summary>
        /// 保存数据目标实体(ID字段小于等于0时新增)
        /// </summary>
        /// <param name="saveTarget">保存的数据字典</param>
        /// <returns></returns>
        public abstract Task<long> SaveData(IDictionary<string, object> saveTarget);

        /// <summary>
        /// 查询列表数据(直接单表只加了租户筛选)
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public abstract Task<List<T>> SelectList(DataServiceQueryContext context);

        /// <summary>
        /// 查询全部数据（树形 Dataview 返回树）
        /// </summary>
        public abstract List<T> QueryAllList();

        /// <summary>
        /// 当前登录用户
        /// </summary>
        protected abstract BelraNo.Authorization.ISignInUserIdentity? GetUserIdentity();
    }
}
