/*
 * Provides ISqlSugarClient extension methods that create the dataview query, storage and delete
 * helpers, plus their shared base DataviewModify. The base keeps the client, an options snapshot
 * and the entity's columns. Its reflective InternalCallDeleteById lets a delete helper call
 * another delete helper for a type known only at run time. This is how cascading deletes move from
 * one entity type to the next.
 */
using BelraNo.Database;
using System.Reflection;
using BelraNo.Dataview.Extentions;
using BelraNo.Dataview.Options;
using BelraNo;
using BelraNo.Database.Dataview.Extentions;
using SqlSugar;

namespace SqlSugar
{
    public static class SqlSugarDataviewExtentions
    {
        /// <summary>
        /// Unlike the other two factories, this one does not require a parameterless constructor on
        /// T.
        /// </summary>
        public static DataviewQueryable<T> DataviewQueryable<T>(this ISqlSugarClient client) where T : class, IDataEntity
        {
            return new DataviewQueryable<T>(client);
        }

        public static DataviewStorageable<T> DataviewStorageable<T>(this ISqlSugarClient client) where T : class, IDataEntity, new()
        {
            return new DataviewStorageable<T>(client);
        }

        public static DataviewDeleteable<T> DataviewDeleteable<T>(this ISqlSugarClient client) where T : class, IDataEntity, new()
        {
            return new DataviewDeleteable<T>(client);
        }
    }
}
namespace BelraNo.Database.Dataview.Extentions
{
    public abstract class DataviewModify
    {
        protected DataviewModify(ISqlSugarClient client, Type type)
        {
            this.DbClient = client;
            // Settings are read once, when the helper is built, and not read again on each call.
            DataviewSettings = MkApp.GetOptionsSnapshot<DataviewSettingsOptions>(null);
            AllColumns = DataviewHelper.GetAllFields(type);
        }
        /// <summary>
        /// 数据客户端
        /// </summary>
        protected ISqlSugarClient DbClient { get; set; }
        /// <summary>
        /// 所有列
        /// </summary>
        protected IEnumerable<PropertyInfo> AllColumns { get; set; } = null!;

        /// <summary>
        ///  数据设置选项
        /// </summary>
        protected DataviewSettingsOptions DataviewSettings { get; set; } = null!;
        /// <summary>
        /// 导航字段列表
        /// </summary>
        protected List<PropertyInfo> NavigateColumns { get; set; } = new List<PropertyInfo>();

        /// <summary>
        /// 使用反射递归调用删除方法
        /// </summary>
        /// <param name="db"></param>
        /// <param name="dvType">数据类型</param>
        /// <param name="ids">主键</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        internal async static Task<bool> InternalCallDeleteById(ISqlSugarClient db, Type dvType, params long[] ids)
        {
            var deleteType = typeof(DataviewDeleteable<>);
            var deleteInstanceType = deleteType.MakeGenericType(dvType);
            // The DataviewDeleteable constructor runs here, so it also collects the navigation
            // columns of dvType.
            var deleteInstance = Activator.CreateInstance(deleteInstanceType, db);
            // Looks up the public instance overload that takes exactly a long[]. If no such method
            // is found, it is null and the exception below is thrown.
            var deleteExecuteCommandMethod = deleteInstanceType.GetMethod("ExecuteCommandById", BindingFlags.Instance | BindingFlags.Public, Type.DefaultBinder, [typeof(long[])], null);
            // 是否获取到需要调起的保存方法
            if (deleteExecuteCommandMethod != null)
            {
                // Awaiting the returned task lets faults in the nested delete reach this caller.
                return await (Task<bool>)deleteExecuteCommandMethod.Invoke(deleteInstance, new object[] { ids })!;
            }
            throw new Exception("保存失败！【InternalCallSave】反射递归调用的时候未找到保存方法！");
        }

        /// <summary>
        /// 使用反射递归调用删除方法
        /// </summary>
        /// <param name="db"></param>
        /// <param name="dvType">数据类型</param>
        /// <param name="ids">主键</param>
        /// <returns></returns>
        internal async static Task<bool> InternalCallDeleteById(ISqlSugarClient db, Type dvType, IEnumerable<string> ids)
        {
            // Every string must parse as a long, otherwise long.Parse throws, for example on
            // "12a". A value of "42" becomes the key 42L.
            return await DataviewModify.InternalCallDeleteById(db, dvType, ids.Select(long.Parse).ToArray());
        }
    }
}
