/*
 * Deletes rows of an entity type by primary key and cascades the delete through its navigation
 * properties. DataviewDeleteable<T> collects the properties that carry a Navigate attribute.
 * ExecuteCommandById first runs NavigateDelete for each of them. NavigateDelete reads the related
 * keys and hands them to DataviewModify.InternalCallDeleteById, which builds a DataviewDeleteable
 * for the related type and so repeats the cascade one level down. Only after the children are
 * handled are the parent rows removed, either soft or hard.
 */
using SqlSugar;
using Swashbuckle.AspNetCore.SwaggerGen;
using System.Collections;
using System.Reflection;
using BelraNo.App.Extensions;
using BelraNo.Dataview.Extentions;
using BelraNo.Database.Dataview.Extentions;
using BelraNo.Dataview;
namespace BelraNo.Database.Dataview.Extentions
{
    public class DataviewDeleteable<T> : DataviewModify where T : class, IDataEntity, new()
    {
        /// <summary>
        /// The base constructor fills AllColumns. Only the columns with Navigate are kept here, and
        /// NavigateDelete also needs CascadeDeleteAttribute before it deletes anything.
        /// </summary>
        public DataviewDeleteable(ISqlSugarClient client) : base(client, typeof(T))
        {
            Deleteable = client.Deleteable<T>();
            Queryable = client.Queryable<T>();
            // 如果是导航数据
            NavigateColumns.AddRange(AllColumns.Where(fieldInfo => fieldInfo.HasAttribute<Navigate>()));
        }
        /// <summary>
        /// 数据操作对象
        /// </summary>
        protected IDeleteable<T> Deleteable { get; set; } = null!;
        /// <summary>
        /// 查询数据对象
        /// </summary>
        protected ISugarQueryable<T> Queryable { get; set; } = null!;


        /// <summary>
        /// 指定Id删除数据
        /// </summary>
        /// <param name="ids">数组ID集</param>
        /// <returns></returns>
        public async Task<bool> ExecuteCommandById(params long[] ids)
        {
            // An empty key list is rejected up front, so callers must pass at least one id.
            if (ids.Length == 0)
            {
                throw new ArgumentNullException(nameof(ids));
            }
            // 临时变量创建一个对象用来判断是否继承了 ILogicDeletedFilter
            object? entityInstance = Activator.CreateInstance(typeof(T));
            int deleteRowCount = 0;
            //  级联删除
            foreach (var navigateCol in NavigateColumns)
            {
                // Children go first because their keys are looked up through the parent ids, and
                // those rows must still be there to match.
                await NavigateDelete(DbClient, navigateCol, ids);
            }
            // 判断实体是否继承 ILogicDeletedFilter
            if (entityInstance is ILogicDeletedFilter logicDeleteEntity)
            {
                // A logical delete does not remove the rows: it writes 1 into the IsDelete column
                // of the matched rows.
                deleteRowCount = await Deleteable.In(ids).IsLogic().ExecuteCommandAsync("IsDelete", 1);
            }
            else
            {
                deleteRowCount = await Deleteable.In(ids).ExecuteCommandAsync();
            }
            // Returns true if at least one parent row was affected, and false when none of the ids
            // matched.
            return deleteRowCount > 0;
        }

        /// <summary>
        /// 导航字段的级联删除
        /// </summary>
        /// <param name="db">数据客户端</param>
        /// <param name="field">导航属性</param>
        /// <param name="ids">主键</param>
        /// <returns></returns>
        internal async static Task NavigateDelete(ISqlSugarClient db, PropertyInfo field, long[] ids)
        {
            var navigate = field.GetCustomAttribute<Navigate>();
            // 是否存在导航
            if (navigate != null && field.HasAttribute<CascadeDeleteAttribute>())
            {
                var navigateEntityType = field.PropertyType;
                // Children are deleted by Id unless the relation is many-to-many, where GetName2
                // takes over.
                var mapFieldName = "Id";
                // The && operators bind tighter than ||, so this test is true for any OneToMany
                // property, or for a generic enumerable ManyToMany property. In both cases the
                // element type becomes the type to delete.
                if (field.PropertyType.IsGenericType &&
                    typeof(IEnumerable).IsAssignableFrom(field.PropertyType.GetGenericTypeDefinition()) &&
                    // 查询实现是否是 ManyToMany
                    navigate.GetNavigateType() == NavigateType.ManyToMany ||
                    // 实现一对多
                     navigate.GetNavigateType() == NavigateType.OneToMany)
                {
                    navigateEntityType = field.PropertyType.GetGenericArguments()[0];
                }
                // A many-to-many's keys are read from its mapping rows.
                var deleteDataQuery = db.QueryableByObject(navigate.GetNavigateType() == NavigateType.ManyToMany ? navigate.GetMappingType()! : navigateEntityType, "x");
                // 是否语出多对多
                if (navigate.GetNavigateType() == NavigateType.ManyToMany)
                {
                    mapFieldName = navigate.GetName2();
                    // For many-to-many, each mapping row gives its own Id, the parent key and the
                    // target key. The target keys delete the related entities, and the Ids then
                    // delete the mapping rows.
                    deleteDataQuery.Select("x", $"new (x.{"Id"},x.{navigate.GetName()},x.{mapFieldName})", typeof(Dictionary<string, object>));
                }
                else
                {
                    deleteDataQuery.Select("x", $"new (x.{navigate.GetName()},x.{mapFieldName})", typeof(Dictionary<string, object>));
                }
                var rawData = await deleteDataQuery.Where("it", $"it=>{ids}.Contains(it.{navigate.GetName()})").ToListAsync();
                // If the result is not a list of dictionaries, the cascade for this property is
                // skipped without error.
                if (rawData is List<Dictionary<string, object>> rawDataList)
                {
                    if (rawDataList.Count > 0)
                    {
                        // 调用删除方法
                        await DataviewModify.InternalCallDeleteById(db, navigateEntityType, rawDataList.Select(item => item[mapFieldName].ToString()!));
                    }
                    // 多对多清空关系表
                    if (rawDataList.Count > 0 && navigate.GetNavigateType() == NavigateType.ManyToMany)
                    {
                        // 调用删除方法
                        await DataviewModify.InternalCallDeleteById(db, navigate.GetMappingType()!, rawDataList.Select(item => item["Id"].ToString()!));
                    }
                }
            }
        }
    }
}
