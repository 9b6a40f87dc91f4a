using Microsoft.AspNetCore.Mvc;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
namespace BelraNo.Dataview
{
    /// <summary>
    /// 数据接口上下文
    /// </summary>
    public class DataviewInteractionContext<T> where T : BaseEntity, new()
    {

        /// <summary>
        /// 所有字段
        /// </summary>
        internal List<PropertyInfo> AllFields { get; set; }

        /// <summary>
        /// SqlSugar
        /// </summary>
        internal ISqlSugarClient SqlSugarClient { get; set; }

        /// <summary>
        /// 数据接口上下文 构造函数
        /// </summary>
        /// <param name="client"></param>
        public DataviewInteractionContext(ISqlSugarClient client)
        {
            // Includes non-public instance properties as well as public ones, collected once per
            // context for T.
            AllFields = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy).ToList();
            SqlSugarClient = client;
        }


        /// <summary>
        /// [SqlSugar]
        /// 数据库提供者 SqlSugar.ISugarQueryable 
        /// </summary>
        /// <returns></returns>
        public ISugarQueryable<T> Queryable()
        {
            // Each call starts a new query over T's table, so conditions added by one caller do
            // not carry into the next.
            return SqlSugarClient.Queryable<T>();
        }

        /// <summary>
        /// 通过SqlSugar的 `Storageable` 更新或插入新的数据
        /// 返回新插入的数据
        /// </summary>
        /// <param name="data">要更新|插入的数据</param>
        /// <returns>返回新插入的Id结果组</returns>
        public List<long> Storageable(List<T> data)
        {
            //使用 SqlSugar 内置的 Storageable 方法 (拆分插入和更新)
            var storageable = SqlSugarClient.Storageable(data)
                .SplitUpdate(it => it.Any())
                .SplitInsert(it => true)
                .ToStorage();

            //单次更新的 Id（只有表中已有的行）
            var updateIds = storageable.UpdateList.Select(item => item.Id);

            //插入并获取 Id 集合
            var insertIds = storageable.AsInsertable.IgnoreColumns(nameof(BaseEntity.Id)).ExecuteReturnPkList<long>();

            //执行更新
            storageable.AsUpdateable.ExecuteCommand();

            //附加插入的 Id
            //如果不为空的话
            if (insertIds != null && insertIds.Count > 0)
                //将插入的值附加到 结果组
                updateIds = insertIds.Concat(updateIds);

            //返回新增的数据
            return updateIds.ToList();
        }



        /// <summary>
        /// 单值 更新或插入新的数据
        /// <br>返回新插入的Id, 若Id是新插入的则返回新Id, 若是更新后的则直接返回更新的Id</br>
        /// </summary>
        /// <param name="data">要更新|插入的值</param>
        public long Storageable(T data)
        {
            // The list overload puts inserted ids ahead of updated ids, so index 0 is the new id
            // for an insert or the existing Id for an update.
            // 更新并返回数据Id
            return Storageable([data])[0];
        }
    }
}
