/*
 * Saves T entities through SqlSugar: an Id of 0 inserts a row, any other Id updates one, and
 * navigation properties marked for cascade save are then saved. Dictionaries are first turned into
 * a T, and every column missing from the keys joins this instance's ignore list, where it stays.
 * Child rows reach the same code through InternalCallSave, which builds a DataviewStorageable for
 * the child type by reflection. NavigateSave then deletes existing child or link rows missing from
 * the incoming list and adds many-to-many links. The UseTransactionSave methods wrap the matching
 * Save in a tenant transaction.
 */
using BelraNo.App.Extensions;
using BelraNo.Dataview;
using BelraNo.Dataview.Extentions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SqlSugar;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace BelraNo.Database.Dataview.Extentions
{
    /// <summary>
    /// 数据视图中存储数据的方法操作实现类
    /// </summary>
    public class DataviewStorageable<T> : DataviewModify where T : class, IDataEntity, new()
    {
        public DataviewStorageable(ISqlSugarClient client) : base(client, typeof(T))
        {
            // ToList makes IsInnerIgnoreColumn run over every column now, which also fills
            // NavigateColumns. InnerIgnoreColumns is already an empty list here because property
            // initializers run before the base constructor. Example: with columns Id
            // (SugarColumn), Memo (no attribute) and Items (Navigate), Memo and Items are ignored
            // and Items goes into NavigateColumns.
            InnerIgnoreColumns.AddRange(AllColumns.Where(IsInnerIgnoreColumn).ToList().Select(item => item.Name).ToArray());
        }

        /// <summary>
        /// 内部自动屏蔽的字段列表
        /// </summary>
        protected List<string> InnerIgnoreColumns { set; get; } = [];

        /// <summary>
        /// 设置外部调用的时候需要忽略的字段，但不影响内部计算
        /// </summary>
        public DataviewStorageable<T> IgnoreColumns(params string[] ignoreColumns)
        {
            // Each name is added once and stays on this instance for every later save through it;
            // nothing here removes it.
            foreach (var column in ignoreColumns)
            {
                if (!InnerIgnoreColumns.Contains(column))
                {
                    InnerIgnoreColumns.Add(column);
                }
            }
            // Returning this lets calls chain, e.g. IgnoreColumns("A").Save(entity).
            return this;
        }

        /// <summary>
        /// 保存单个实体（自动判断是新增还是修改）
        /// </summary>
        /// <param name="data">视图模型实体</param>
        /// <returns><b>Id值：</b>新增结果时则返回值为新增加的数据ID值，而修改则不返回</returns>
        /// <exception cref="DataviewStorageableException">保存失败抛出的异常类型</exception>
        public async Task<long> Save(T data)
        {
            try
            {
                var line = 0;
                var dvType = typeof(T);
                // An Id of 0 means a new row; any other value, negative ones included, is treated
                // as an update of the row with that Id.
                if (data.Id == 0)   //新增数据
                {
                    var fieldInfo = dvType.GetProperty("Id");
                    var idField = fieldInfo?.GetCustomAttribute<SugarColumn>();

                    // Id, Creator and CreatedAt are left out on both insert and update, so this
                    // method never writes them from data for the main row.
                    var addable = DbClient.Insertable(data).IgnoreColumns(InnerIgnoreColumns.ToArray()).IgnoreColumns(it => new { it.Id, it.Creator, it.CreatedAt });
                    // Only a SugarColumn that exists and has IsIdentity explicitly false uses a
                    // snowflake id; a missing property or attribute falls through to the identity
                    // path.
                    data.Id = idField?.IsIdentity == false ? await addable.ExecuteReturnSnowflakeIdAsync() : await addable.ExecuteReturnBigIdentityAsync();
                    // An insert counts as one affected row, so the cascade below always runs after
                    // it.
                    line = 1;
                }
                else    //修改数据
                {
                    var updateable = DbClient.Updateable(data).IgnoreColumns(InnerIgnoreColumns.ToArray()).SetColumns(it => data).IgnoreColumns(it => new { it.Id, it.Creator, it.CreatedAt });
                    // For an update, line is the affected-row count. An update that matches no row
                    // skips the cascade and still returns the Id passed in. The
                    // SaveApiIsEnableUpdateVersionValidation setting chooses between the
                    // optimistic-lock call and the plain one.
                    line = DataviewSettings.SaveApiIsEnableUpdateVersionValidation ? await updateable.ExecuteCommandWithOptLockAsync(true) : await updateable.ExecuteCommandAsync();
                }
                // 如果是大于0条数据，才处理级联保存
                if (line > 0 && NavigateColumns.Count > 0)
                {
                    // Only properties that IsInnerIgnoreColumn recorded are visited, and
                    // NavigateSave skips any that lack CascadeSaveAttribute.
                    foreach (var column in NavigateColumns)
                    {
                        var navigateData = column.GetValue(data);
                        // A null navigation value is skipped, so a property left null keeps its
                        // child rows unchanged.
                        if (navigateData == null) continue;
                        // data.Id is passed after the insert has set it, so the children get the
                        // new row's id.
                        await NavigateSave(DbClient, column, navigateData, data.Id);
                    }
                }
                return data.Id;
            }
            catch (DataviewStorageableException)
            {
                // A DataviewStorageableException from a nested cascade save arrives here as it is,
                // and rethrowing it stops it from being wrapped a second time.
                throw;
            }
            catch (Exception e)
            {
                // 定义特殊异常消息 && 抛出特殊异常类型
                if (e.Message.Contains("Duplicate") && e.Message.Contains("entry"))
                    throw new DataviewStorageableException("保存失败！可能存在重复的数据 !", e);

                throw new DataviewStorageableException("保存失败！", e);
            }
        }

        /// <summary>
        /// 保存多个实体数据列表（自动判断是新增还是修改）
        /// </summary>
        /// <param name="dataList">要保存的数据列表</param>
        /// <returns>返回新增Id列表</returns>
        public async Task<List<long>> Save(IEnumerable<T> dataList)
        {
            // The saves share one DbClient, so each starts after the previous one is done; results
            // come back in input order.
            var ids = new List<long>();
            foreach (var data in dataList) ids.Add(await Save(data));
            return ids;
        }


        /// <summary>
        /// 保存单个实体（自动判断是新增还是修改）
        /// </summary>
        /// <param name="data">视图模型实体</param>
        /// <returns></returns>
        public async Task<long> Save(IDictionary<string, object> data)
        {
            #region 识别为外部传入数据则添加忽略字段

            //将忽略字段设置为IDictionary中没有的字段，Id自动忽略在修改时
            IgnoreColumns(AllColumns.Where(item => !(data.Keys.Contains(item.Name) || data.Keys.Contains(item.Name.ToLowerCamelCase()))).Select(item => item.Name).ToArray());
            //设置忽略后反射创建实例等待下面自动Save函数存储
            var dvType = typeof(T);
            // An Id key that is absent leaves Id at whatever T's parameterless constructor gives
            // it, and Save inserts the entity when that value is 0.
            var entityInstace = Activator.CreateInstance<T>();
            foreach (var item in data)
            {
                // Keys are matched against public properties, first as given and then in upper camel
                // case, so "name" finds a property Name; keys with no matching property are silently
                // dropped. A value of another type is converted to the property's type.
                var field = dvType.GetProperty(item.Key) ?? dvType.GetProperty(item.Key.ToUpperCamelCase());
                // A null value, or one already of the property type, is set as it is; any other
                // value goes through JToken, e.g. a long 5 for an int property becomes 5. A failed
                // conversion throws from here without the DataviewStorageableException wrapping.
                field?.SetValue(entityInstace, item.Value == null || field.PropertyType.IsInstanceOfType(item.Value) ? item.Value : JToken.FromObject(item.Value).ToObject(field.PropertyType));
            }

            #endregion
            // Only columns given as keys are written, because every missing one was added to the
            // ignore list above. Example: keys "id" and "name" against columns Id, Name and Age
            // leave Age ignored. A later call on this same instance keeps Age ignored even when it
            // is supplied.
            return await Save(entityInstace);
        }

        /// <summary>
        /// 保存多个实体数据列表（自动判断是新增还是修改）
        /// </summary>
        /// <param name="dataList">要保存的数据列表（必须和数据视图字段名称对应）</param>
        /// <returns>返回新增Id列表</returns>
        /// <exception cref="DataviewStorageableException">保存失败抛出的异常类型</exception>
        public async Task<List<long>> Save(IEnumerable<IDictionary<string, object>> dataList)
        {
            var ids = new List<long>();
            // A fresh instance per item keeps the ignores built from one dictionary's missing keys
            // off the next item; each constructor recomputes the column lists.
            foreach (var item in dataList) ids.Add(await new DataviewStorageable<T>(DbClient).Save(item));
            return ids;
        }

        #region 启用事务保存数据方法单独封装一层

        /// <summary>
        /// 保存单个实体数据（自动判断是新增还是修改）-使用事务保存
        /// </summary>
        /// <param name="data">视图模型实体</param>
        /// <returns>返回新增的ID</returns>
        /// <exception cref="DataviewStorageableException">保存失败抛出的异常类型</exception>
        public async Task<long> UseTransactionSave(T data)
        {
            try
            {
                // Cascaded child saves go through the same DbClient, so they run inside this
                // transaction too.
                await DbClient.AsTenant().BeginTranAsync();
                var result = await Save(data);
                await DbClient.AsTenant().CommitTranAsync();
                return result;
            }
            catch
            {
                // Any exception, a DataviewStorageableException from Save included, rolls back; if
                // the rollback itself throws, that exception replaces the original.
                await DbClient.AsTenant().RollbackTranAsync();
                throw;
            }
        }


        /// <summary>
        /// 保存多个实体数据列表（自动判断是新增还是修改）-使用事务保存
        /// </summary>
        /// <param name="dataList">要保存的数据列表</param>
        /// <returns>返回新增Id列表</returns>
        /// <exception cref="DataviewStorageableException">保存失败抛出的异常类型</exception>
        public async Task<List<long>> UseTransactionSave(IEnumerable<T> dataList)
        {
            try
            {
                // If one item fails, the whole list is rolled back, including items that were
                // already saved.
                await DbClient.AsTenant().BeginTranAsync();
                var result = await Save(dataList);
                await DbClient.AsTenant().CommitTranAsync();
                return result;
            }
            catch
            {
                await DbClient.AsTenant().RollbackTranAsync();
                throw;
            }
        }

        /// <summary>
        /// 保存单个实体（自动判断是新增还是修改）-使用事务保存
        /// </summary>
        /// <param name="data">视图模型实体</param>
        /// <returns></returns>
        /// <exception cref="DataviewStorageableException">保存失败抛出的异常类型</exception>
        public async Task<long> UseTransactionSave(IDictionary<string, object> data)
        {
            try
            {
                await DbClient.AsTenant().BeginTranAsync();
                var result = await Save(data);
                await DbClient.AsTenant().CommitTranAsync();
                return result;
            }
            catch
            {
                await DbClient.AsTenant().RollbackTranAsync();
                throw;
            }
        }

        /// <summary>
        /// 保存多个实体数据列表（自动判断是新增还是修改）-使用事务保存
        /// </summary>
        /// <param name="dataList">要保存的数据列表（必须和数据视图字段名称对应）</param>
        /// <returns>返回新增Id列表</returns>
        public async Task<List<long>> UseTransactionSave(IEnumerable<IDictionary<string, object>> dataList)
        {
            try
            {
                // Each dictionary is saved by its own instance, all on this DbClient and inside
                // one transaction.
                await DbClient.AsTenant().BeginTranAsync();
                var result = await Save(dataList);
                await DbClient.AsTenant().CommitTranAsync();
                return result;
            }
            catch
            {
                await DbClient.AsTenant().RollbackTranAsync();
                throw;
            }
        }

        #endregion

        /// <summary>
        /// 内部自动递归调用保存方法的时候，不需要外产传入实体类型参数
        /// </summary>
        /// <param name="db"></param>
        /// <param name="dvType">数据视图类型</param>
        /// <param name="rawDataList">里待保存的数据列表</param>
        internal static async Task<List<long>> InternalCallSave(ISqlSugarClient db, Type dvType, List<Dictionary<string, object>> rawDataList)
        {
            // The instance is built through DataviewStorageable<> for the given type so that Save
            // can be found by reflection without a compile-time T.
            var storageableType = typeof(DataviewStorageable<>).MakeGenericType(dvType);
            // The constructor that takes the ISqlSugarClient runs for the child type, so the
            // ignored and navigation columns are worked out for that type.
            var storageableInstance = Activator.CreateInstance(storageableType, [db]);

            // The exact parameter type picks the list-of-dictionaries overload from the four
            // public Save methods. A List<Dictionary<string, object>> is accepted through
            // IEnumerable covariance.
            var storageableMethod = storageableType.GetMethod("Save", BindingFlags.Public | BindingFlags.Instance, null, [typeof(IEnumerable<IDictionary<string, object>>)], null);
            if (storageableMethod != null)
                return await (Task<List<long>>)storageableMethod.Invoke(storageableInstance, [rawDataList])!;

            throw new Exception("保存失败！【InternalCallSave】反射递归调用的时候未找到保存方法！");
        }

        #region 级联保存Navigate字段数据

        /// <summary>
        /// 外部必须传入一对多的导航属性字段数据，保存数据操作类
        /// </summary>
        /// <param name="db">SqlSugar数据库操作对象</param>
        /// <param name="field">当前循环的字段信息</param>
        /// <param name="navigateData">输入的导航属性数据</param>
        /// <param name="mainRecId">当前保存的主表的ID值</param>
        internal static async Task NavigateSave(ISqlSugarClient db, PropertyInfo field, object navigateData, long mainRecId)
        {
            var navigate = field.GetCustomAttribute<Navigate>();
            // A property without both Navigate and CascadeSaveAttribute is skipped silently.
            if (navigate == null || !field.HasAttribute<CascadeSaveAttribute>()) return;

            if (navigate.GetNavigateType() == NavigateType.OneToOne)
            {
                if (navigateData == null)
                {
                    //如果是空的说明要删除这个附属的字段信息（要注意字段上的一对一导航一定为非空才允许删除，反之会级联到主数据的删除）
                    var findIds = await db.QueryableByObject(field.PropertyType, "x")
                        .Select("x", $"new (x.{nameof(IDataEntity.Id)})", typeof(Dictionary<string, object>))
                        .Where("it", $"it=>it.{navigate.GetName()}=={mainRecId}")
                        .ToListAsync() as List<Dictionary<string, object>>;
                    // Each found Id is passed to InternalCallDeleteById as a string.
                    if (findIds != null)
                        await InternalCallDeleteById(db, field.PropertyType, findIds.Select(item => item[nameof(IDataEntity.Id)].ToString()));
                }
                else
                {
                    // The child is pointed at the main row, whose id a new row only has now.
                    field.PropertyType.GetProperty(navigate.GetName())!.SetValue(navigateData, mainRecId);
                    // The JSON round trip turns the child object into a dictionary, so the child's
                    // Save ignores only the columns that did not serialize. The Id in that
                    // dictionary decides between insert and update.
                    await InternalCallSave(db, field.PropertyType, [JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(navigateData))!]);
                }
            }
            else
            {
                if (navigateData == null) return;

                // The value must serialize to a JSON array; each element is later saved through
                // the dictionary Save.
                var modifyDataList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(JsonConvert.SerializeObject(navigateData))!;

                #region 一对多的导航(允许修改自动删除的功能)

                // Only generic collection types are handled here; for any other property type
                // nothing is saved or deleted.
                if (field.PropertyType.IsGenericType && typeof(IEnumerable).IsAssignableFrom(field.PropertyType.GetGenericTypeDefinition()))
                {
                    //获取实际的泛型类型（如查询的字段名是　xx = List<SysAppAccessModel>，那么获取的类型是 SysAppAccessModel）
                    var actualType = field.PropertyType.GetGenericArguments()[0];
                    var deleteItems = new List<Dictionary<string, object>>();
                    object? rawData = null;

                    var mapFieldName = nameof(IDataEntity.Id);
                    // The detector tells whether an incoming item keeps an existing row: the row's child
                    // id (its Id, or for many-to-many the link's Name2 column) equals the item's Id.
                    Func<Dictionary<string, object>, Dictionary<string, object>, bool> detectDeleteDataFunc = (item, dataItem) => Convert.ToString(item[mapFieldName]) == Convert.ToString(dataItem.GetValueOrDefault(nameof(IDataEntity.Id)));
                    // The detector lambda captures mapFieldName as a variable, so the reassignment
                    // below makes it compare the link's Name2 value for many-to-many.
                    if (navigate.GetNavigateType() == NavigateType.ManyToMany)
                    {
                        mapFieldName = navigate.GetName2();
                        rawData = await db.QueryableByObject(navigate.GetMappingType()!, "x")
                            .Select("x", $"new (x.{nameof(IDataEntity.Id)}, x.{navigate.GetName()},x.{mapFieldName})", typeof(Dictionary<string, object>))
                            .Where("it", $"it=>it.{navigate.GetName()}=={mainRecId}")
                            .ToListAsync();
                    }
                    else if (navigate.GetNavigateType() == NavigateType.OneToMany)
                    {
                        // Every incoming child is pointed at the main row, whose id a new row only has now.
                        modifyDataList.ForEach(item => item[navigate.GetName()] = mainRecId);
                        rawData = await db.QueryableByObject(actualType, "x")
                            .Select("x", $"new (x.{mapFieldName},x.{navigate.GetName()})", typeof(Dictionary<string, object>))
                            .Where("it", $"it=>it.{navigate.GetName()}=={mainRecId}")
                            .ToListAsync();
                    }

                    // For navigate types other than ManyToMany and OneToMany, rawData is still
                    // null, so rawDataList is null and the block below is skipped.
                    var rawDataList = rawData as List<Dictionary<string, object>>;
                    // Example (one-to-many): existing children 5, 6 and 7 with incoming [{Id: 6},
                    // {Id: 0}] give deleteItems 5 and 7; child 6 is updated and the Id 0 item is
                    // inserted. Ids are compared as strings, so a long 6 from the database matches
                    // a 6 read from JSON.
                    if (rawDataList != null)
                    {
                        // 检查当前数据库里的记录是否有需要删除的数据
                        //      如果 modifyDataList.Count > 0 说明是有需要修改的数据，返回没有被传入数据保留的记录
                        //      反之 modifyDataList.Count == 0 说明用户想清空里面可能为空的数据
                        deleteItems = rawDataList.Count > 0
                            ? (modifyDataList.Count > 0 ? rawDataList.Where(item => !modifyDataList.Any(dataItem => detectDeleteDataFunc.Invoke(item, dataItem))).ToList() : rawDataList.ToList())
                            : deleteItems;

                        // 修改并保存数据
                        var modifyDataResult = new List<long>();
                        // modifyDataResult holds the saved ids in input order, new ones included.
                        if (modifyDataList.Any())
                        {
                            // 这个位置就只需要ID值了
                            modifyDataResult = await InternalCallSave(db, actualType, modifyDataList);
                        }

                        // 删除数据
                        if (deleteItems.Any())
                        {
                            // Rows in deleteItems are deleted after the incoming list is saved,
                            // so incoming and existing rows that match are written before the old
                            // ones are removed.
                            await InternalCallDeleteById(db, actualType, deleteItems.Select(item => item[mapFieldName].ToString()));
                        }

                        // Example (many-to-many): links point at children 6 and 7, and the
                        // incoming saves return 6 and 9. Child 7 and its link row are deleted, and
                        // one link {Name2: 9, Name: mainRecId} is added.
                        if (navigate.GetNavigateType() == NavigateType.ManyToMany)
                        {
                            if (deleteItems.Any())
                                await InternalCallDeleteById(db, navigate.GetMappingType()!, deleteItems.Select(item => item[nameof(IDataEntity.Id)].ToString()));
                            // 将添加/修改后的数据ID写入关联里
                            var addLinks = modifyDataResult.Where(id => rawDataList.All(item => item[mapFieldName]?.ToString() != id.ToString()))
                                .Select(addId => new Dictionary<string, object> { { navigate.GetName2()!, addId }, { navigate.GetName()!, mainRecId } })
                                .ToList();
                            // Links go through the dictionary Save without an Id key, so each link
                            // is inserted as a new row.
                            if (addLinks.Any())
                                await InternalCallSave(db, navigate.GetMappingType()!, addLinks);
                        }
                    }
                }

                #endregion
            }
        }

        #endregion

        /// <summary>
        /// 需要忽略检测的字段列表
        /// </summary>
        private bool IsInnerIgnoreColumn(PropertyInfo fieldInfo)
        {
            bool isNavigate;
            // Called from the constructor for each column; besides choosing the ignore, it appends
            // every navigation property to NavigateColumns.
            if (isNavigate = fieldInfo.HasAttribute<Navigate>()) NavigateColumns.Add(fieldInfo);
            // A column is written only when it has a SugarColumn whose IsIgnore is not true and it
            // is not a navigation property; a navigation property is ignored even if it also has a
            // SugarColumn.
            return isNavigate || (!fieldInfo.HasAttribute<SugarColumn>() || fieldInfo.GetCustomAttribute<SugarColumn>()?.IsIgnore == true);
        }
    }
}
