/*
 * Stamps audit fields before a save: the current user ID becomes a nullable long, any IDataEntity
 * gets modifier and update time, and object inserts also get creator and creation time.
 */
using BelraNo.Authorization;
using BelraNo.SqlSugarSupport;
using SqlSugar;

namespace BelraNo.Database.SqlSugarSupport;

/// <summary>
/// 保存数据拦截器
/// </summary>
public class DbDataServiceSaveFilter : ISaveFilter
{
    /// <summary>
    /// 保存数据过滤器
    /// </summary>
    /// <param name="client"></param>
    /// <param name="model"></param>
    void ISaveFilter.Handler(SqlSugarClient client, DataFilterModel model)
    {
        // 获取当前用户ID
        var authenticationService = MkApp.GetService<IAuthenticationServiceProvider>();
        // Without a registered authentication provider nothing is stamped, not even the
        // timestamps.
        if (authenticationService == null)
        {
            return;
        }

        var userId = authenticationService.GetAuthUserId()?.ToString();
        // A missing or empty ID yields null, while non-numeric text makes long.Parse throw.
        var modifier = string.IsNullOrEmpty(userId) ? (long?)null : long.Parse(userId);

        if (model.EntityValue is IDataEntity dataEntity)
        {
            // 修改人
            dataEntity.Modifier = modifier;

            // 修改时间
            dataEntity.UpdatedAt = DateTime.Now;

            if (model.OperationType == DataFilterType.InsertByObject)
            {
                // 创建人
                dataEntity.Creator = modifier;

                // 创建时间
                dataEntity.CreatedAt = DateTime.Now;
            }
        }
    }
}
