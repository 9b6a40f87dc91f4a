using SqlSugar;

namespace BelraNo.SqlSugarSupport
{
    /// <summary>
    /// 查询过滤器
    /// </summary>
    public interface IQueryFilter
    {
        /// <summary>
        /// 处理查询过滤条件
        /// </summary>
        /// <param name="client"></param>
        /// <param name="value"></param>
        /// <param name="model"></param>
        void Handler(SqlSugarClient client, object value, DataAfterModel model);
    }
}
