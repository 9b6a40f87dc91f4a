/*
 * Provides the SqlSugar-backed data service for one entity type T: paged, filtered, sorted and
 * joined reads, inserts and updates, and deletes. Each public write runs inside a tenant
 * transaction that is rolled back and rethrown on failure. Reflection over T's properties and
 * class attributes decides which columns are selected, which are skipped on save, and which
 * navigation properties cascade. Saving writes the main row first and then its navigation
 * children, while deleting removes the children first and then the main rows. Child work is done
 * by building a DbDataServiceProvider for the child type through reflection with the same client
 * and calling its internal save or delete method, so cascades recurse through further navigations.
 */
using BelraNo.ClayObject;
using BelraNo.Dataview;
using BelraNo.Dataview.Extentions;
using BelraNo.Dataview.Options;
using BelraNo.App.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Mapster;
using BelraNo.Authorization;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace BelraNo.Database.SqlSugarSupport
{
    /// <summary>
    /// SqlSugar的数据操作对象
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public sealed class DbDataServiceProvider<T> : DefaultDataServiceProvider<T>
        where T : class, IDataEntity, new()
    {
        /// <summary>
        /// SqlSugarClient
        /// </summary>
        private readonly ISqlSugarClient SqlSugarClient;

        /// <summary>
        /// 获取所有字段
        /// </summary>
        private IEnumerable<PropertyInfo> AllColumns { get; set; }

        /// <summary>
        /// 获取导航字段
        /// </summary>
        private IEnumerable<PropertyInfo> NavigateColumns { get; set; }

        /// <summary>
        /// dataview配置
        /// </summary>
        private DataviewSettingsOptions DataviewSettings { get; set; }

        /// <summary>
        /// Takes the client that every query, save and delete of this instance runs on; the nested
        /// providers built by InternalCallSave and InternalCallDeleteById receive their caller's
        /// client object here.
        /// </summary>
        public DbDataServiceProvider(ISqlSugarClient sqlSugarClient)
        {
            SqlSugarClient = sqlSugarClient;
            // Read once per instance; only SaveApiIsEnableUpdateVersionValidation is used, to
            // choose the optimistic-lock update in SingleSave.
            DataviewSettings = MkApp.GetOptions<DataviewSettingsOptions>();
            // Public and non-public instance properties of T; this list feeds the query
            // projection, the save ignore lists and the lists of columns a dictionary leaves out.
            AllColumns = typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy).ToList();
            // A deferred Where over the list, so the Navigate filter runs again each time it is
            // enumerated; these properties drive cascading save and delete.
            NavigateColumns = AllColumns.Where(fieldInfo => fieldInfo.HasAttribute<Navigate>());
        }

        protected override ISignInUserIdentity? GetUserIdentity()
        {
            // Blocks on the asynchronous user lookup; yields null when the service lookup itself
            // returns null.
            return MkApp.GetService<IAuthenticationServiceProvider>()
                ?.GetAuthUser().GetAwaiter().GetResult();
        }

        public override async Task<bool> DeleteByRecId(string recId)
        {
            // Wraps the single id so it goes through the batch overload's parsing and transaction.
            return await DeleteByRecId(new[] { recId });
        }

        public override async Task<bool> DeleteByRecId(IEnumerable<string> recIds)
        {
            try
            {
                await SqlSugarClient.AsTenant().BeginTranAsync();
                // Each id must parse as a long; a non-numeric id throws FormatException, which the
                // catch below rolls back and rethrows. An empty list reaches InternalDeleteByRecId
                // and throws there.
                var result = await InternalDeleteByRecId(recIds.Select(long.Parse).ToArray());
                await SqlSugarClient.AsTenant().CommitTranAsync();
                return result;
            }
            catch
            {
                // Any failure, including one from a cascading child delete, undoes every delete
                // done so far in this call before the exception propagates.
                await SqlSugarClient.AsTenant().RollbackTranAsync();
                throw;
            }
        }

        /// <summary>
        /// 删除（根据ID）
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        internal async Task<bool> InternalDeleteByRecId(params long[] ids)
        {
            // An empty batch is an error rather than a no-op, so callers must filter it out;
            // NavigateDelete only calls down when at least one child row matched.
            if (ids.Length == 0)
                throw new ArgumentNullException(nameof(ids));

            // Children go first: each cascade-enabled navigation looks up its rows by these parent
            // ids and deletes them through the child type's provider, which cascades further in
            // turn.
            foreach (var field in NavigateColumns)
            {
                await NavigateDelete(SqlSugarClient, field, ids);
            }

            var sqlQuery = SqlSugarClient.Deleteable<T>().Where(item => ids.Contains(item.Id));
            // Entities implementing ILogicDeletedFilter are soft-deleted: IsLogic turns the delete
            // into an update that sets the IsDelete column to 1 and leaves the rows in place.
            if (typeof(ILogicDeletedFilter).IsAssignableFrom(typeof(T)))
            {
                var result = await sqlQuery.IsLogic().ExecuteCommandAsync("IsDelete", 1);
                // True when at least one row was marked or removed; ids that match no row give
                // zero and so false, without an error.
                return result > 0;
            }
            else
            {
                var result = await sqlQuery.ExecuteCommandAsync();
                return result > 0;
            }
        }

        /// <summary>
        /// 通过dataview删除（根据ID）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="dvType"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        internal static async Task<bool> InternalCallDeleteById(ISqlSugarClient db, Type dvType, params long[] ids)
        {
            // Builds DbDataServiceProvider<dvType> at run time; dvType must meet T's constraints
            // (a class with a parameterless constructor implementing IDataEntity), or
            // MakeGenericType throws.
            var deleteType = typeof(DbDataServiceProvider<>).MakeGenericType(dvType);
            var deleteInstance = Activator.CreateInstance(deleteType, new object[] { db });
            // Finds the internal long[] overload by its exact parameter type; at this level no
            // transaction is begun, and the work runs on the client the caller passed.
            var deleteExecuteCommandMethod = deleteType.GetMethod("InternalDeleteByRecId", BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(long[]) }, null);
            if (deleteExecuteCommandMethod != null)
            {
                // The array is wrapped in an object array so it binds as the single long[]
                // argument instead of being spread over parameters.
                return await (Task<bool>)deleteExecuteCommandMethod.Invoke(deleteInstance, new object[] { ids });
            }

            throw new Exception("保存失败！【InternalCallDeleteById】反射递归调用的时候未找到保存方法！");
        }

        /// <summary>
        /// 通过dataview删除（根据ID）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="dvType"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        internal static async Task<bool> InternalCallDeleteById(ISqlSugarClient db, Type dvType, IEnumerable<string> ids)
        {
            // String ids are parsed to longs first, so a non-numeric id throws FormatException
            // before any provider is built.
            return await InternalCallDeleteById(db, dvType, ids.Select(long.Parse).ToArray());
        }

        /// <summary>
        /// 导航删除
        /// </summary>
        /// <param name="db"></param>
        /// <param name="field"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        internal static async Task NavigateDelete(ISqlSugarClient db, PropertyInfo field, long[] ids)
        {
            var navigate = field.GetCustomAttribute<Navigate>();
            var cascadeDeleteOptions = typeof(T).GetCustomAttributes<CascadeDeleteAttribute>();
            // A navigation cascades only when the property carries CascadeDeleteAttribute or T
            // carries one whose Name equals the property name; otherwise its child rows are left
            // untouched.
            var isCascadeDelete = field.HasAttribute<CascadeDeleteAttribute>() ||
                                  cascadeDeleteOptions.Any(item => item.Name == field.Name);
            if (navigate == null || !isCascadeDelete)
                return;

            Type navigateEntityType = field.PropertyType;
            var mapFieldName = nameof(IDataEntity.Id);
            // The child entity type is the collection's element type for OneToMany, and for
            // ManyToMany when the property is a generic collection; otherwise it is the property
            // type itself. Example: a OneToMany List<OrderLine> gives OrderLine.
            if ((field.PropertyType.IsGenericType &&
                 typeof(System.Collections.IEnumerable).IsAssignableFrom(
                     field.PropertyType.GetGenericTypeDefinition()) &&
                 navigate.GetNavigateType() == NavigateType.ManyToMany) ||
                navigate.GetNavigateType() == NavigateType.OneToMany)
            {
                navigateEntityType = field.PropertyType.GetGenericArguments()[0];
            }

            // Many-to-many rows are read from the mapping table, the others from the child table.
            var rowEntityType = navigate.GetNavigateType() == NavigateType.ManyToMany ? navigate.GetMappingType() : navigateEntityType;
            // Selects the row's Id and its Name column, which points back at the parent; both are
            // aliased to their property names so the result objects can be read by name below.
            List<SelectModel> selector = new()
            {
                new SelectModel()
                {
                    AsName = mapFieldName,
                    FieldName = db.EntityMaintenance.GetDbColumnName(mapFieldName, rowEntityType)
                },
                new SelectModel()
                {
                    AsName = navigate.GetName(),
                    FieldName = db.EntityMaintenance.GetDbColumnName(navigate.GetName(), rowEntityType)
                },
            };
            // For many-to-many, the child ids are read from the Name2 column, and the row's own Id
            // (selected above) is used for deleting the link rows.
            if (navigate.GetNavigateType() == NavigateType.ManyToMany)
            {
                // mapFieldName switches from Id to Name2 here, so the child delete below takes the
                // linked child ids instead of the link rows' own ids.
                mapFieldName = navigate.GetName2();
                selector.Add(new SelectModel
                {
                    AsName = mapFieldName,
                    FieldName = db.EntityMaintenance.GetDbColumnName(mapFieldName, rowEntityType)
                });
            }

            // Reads every row whose parent column is among the given ids, using database column
            // names from entity maintenance. Example: ids 5 and 7 give a condition of the form
            // x.<parent column> in(5,7).
            var rawDataList = await db.Queryable<object>().AS(db.EntityMaintenance.GetTableName(rowEntityType), "x")
                .Select(selector)
                .Where(
                    $"x.{db.EntityMaintenance.GetDbColumnName(navigate.GetName(), rowEntityType)} in({string.Join(",", ids)})")
                .ToListAsync();
            if (rawDataList.Count == 0)
                return;

            // Deletes the child entities by mapFieldName (their Id, or the Name2 value for
            // ManyToMany); this reaches the child type's InternalDeleteByRecId, which cascades the
            // child's own navigations first.
            await InternalCallDeleteById(db, navigateEntityType, rawDataList.Select(item =>
                {
                    return (string)Clay.Object(item)[mapFieldName].ToString();
                })
                .ToList());

            // The link rows are removed after the children, by the mapping rows' own Id selected
            // above.
            if (navigate.GetNavigateType() == NavigateType.ManyToMany)
            {
                await InternalCallDeleteById(db, navigate.GetMappingType(), rawDataList.Select(item =>
                    {
                        return (string)Clay.Object(item)["Id"].ToString();
                    }));
            }
        }

        /// <summary>
        /// Builds the read query for T from its class attributes: the main table under its dataview
        /// alias, each TableJoinAttribute as a join, and a projection of the allowed columns;
        /// SelectList pages over it.
        /// </summary>
        internal ISugarQueryable<T> CreateDataviewQueryable()
        {
            var type = typeof(T);
            var queryIgnores = type.GetCustomAttribute<QueryIgnoresAttribute>();
            var dataviewAttribute = type.GetCustomAttribute<DataviewAttribute>();
            // The alias defaults to the class name; join expressions and column projections must
            // use this same alias.
            var mainTableAlias = dataviewAttribute?.Alias ?? type.Name;
            var query = SqlSugarClient.Queryable<T>(mainTableAlias);
            var joinAttributeGroups = type.GetCustomAttributes<TableJoinAttribute>().ToList();
            // Maps each alias to its entity type so string join expressions and the projection can
            // resolve alias.column references.
            var tableNames = new Dictionary<string, Type>() { { mainTableAlias, type } };
            if (joinAttributeGroups.Count != 0)
            {
                // Every join alias is registered before any join is added, so a join expression
                // may refer to a table declared by a later attribute; a repeated alias, or one
                // equal to the main alias, makes Add throw ArgumentException.
                foreach (var joinAttribute in joinAttributeGroups)
                {
                    tableNames.Add(joinAttribute.Alias ?? joinAttribute.Type.Name, joinAttribute.Type);
                }

                foreach (var joinAttribute in joinAttributeGroups)
                {
                    // The join kind comes from the attribute's subclass; any other
                    // TableJoinAttribute is treated as a left join.
                    var joinExpression = joinAttribute switch
                    {
                        LeftJoinAttribute leftJoin => leftJoin.TableJoinType,
                        RightJoinAttribute rightJoin => rightJoin.TableJoinType,
                        InnerJoinAttribute innerJoin => innerJoin.TableJoinType,
                        FullJoinAttribute fullJoin => fullJoin.TableJoinType,
                        CrossJoinAttribute crossJoin => crossJoin.TableJoinType,
                        _ => JoinType.Left
                    };
                    query.AddJoinInfo(joinAttribute.Type, tableNames, FormattableStringFactory.Create(joinAttribute.Expr),
                        joinExpression);
                }
            }

            //所有列
            var removedAllowFields = AllColumns
                .Where(fieldInfo => (!fieldInfo.HasAttribute<Navigate>() &&
                                     !fieldInfo.HasAttribute<SugarColumn>()) ||
                                    (fieldInfo.HasAttribute<SugarColumn>() &&
                                     fieldInfo.GetCustomAttribute<SugarColumn>()?.IsIgnore == false) ||
                                    fieldInfo.HasAttribute<JoinColumnAttribute>())
                .Where(fieldInfo => queryIgnores?.Fields.Contains(fieldInfo.Name) != true)
                .ToList();

            query.AutoNavigationQueryable(); //自动查询导航表主体
            // Projects the columns kept above: properties with neither Navigate nor SugarColumn,
            // SugarColumn properties not marked IsIgnore, and any JoinColumn property, minus names
            // listed in QueryIgnoresAttribute. A Navigate property without SugarColumn or
            // JoinColumn is left out.
            query.Select(DynamicCoreHelper.GetMember(tableNames, type, FormattableStringFactory.Create(
                "new (" +
                string.Join(",",
                    removedAllowFields.Select(fieldInfo =>
                    {
                        // A JoinColumn property takes its value from the joined table under its
                        // own property name; the rest come from the main alias. Example: alias
                        // Order plus JoinColumn(Alias c, Name Title) on CustomerName gives new
                        // (Order.Id,c.Title as CustomerName).
                        var join = fieldInfo.GetCustomAttribute<JoinColumnAttribute>();
                        if (join != null)
                        {
                            return $"{join.Alias}.{join.Name} as {fieldInfo.Name}";
                        }

                        return mainTableAlias + "." + fieldInfo.Name;
                    }).ToList()) + ")")));
            return query;
        }

        public override async Task<List<T>> SelectList(DataServiceQueryContext context)
        {
            var queryable = CreateDataviewQueryable();
            //通过高级搜索生成SQL脚本
            if (context.Condition != null)
            {
                // The dataview condition is first rewritten into SqlSugar conditional JSON for T,
                // then parsed into conditional models that become the WHERE clause.
                var filter =
                    SqlSugarClient.Utilities.JsonToConditionalModels(DbDataServiceConditionExtensions.ToConditionalJson<T>(context.Condition)
                        .ToString());
                queryable.Where(filter);
            }

            //排序
            if (context.OrderBy != null)
            {
                // OrderBy must be a JArray of objects with f for the property name and n for the
                // direction; DESC in any case sorts descending, any other or missing n ascends,
                // and entries without f are skipped. Example: [{f:'Name',n:'desc'}] sorts by Name
                // descending.
                foreach (JToken item in (JArray)context.OrderBy)
                {
                    string? fieldName = item["f"]?.ToString();
                    var type = item["n"]?.ToString().ToUpper();
                    if (fieldName != null)
                        queryable.OrderByPropertyName(fieldName,
                            (type == "DESC" ? OrderByType.Desc : OrderByType.Asc));
                }
            }

            RefAsync<int> totalCount = context.TotalRecCount;
            // PageNo and PageRecCount are passed to SqlSugar paging, which also fills the total
            // count; it is handed back to the caller through the context.
            var list = await queryable.ToPageListAsync(context.PageNo, context.PageRecCount, totalCount);
            context.TotalRecCount = totalCount;
            return list;
        }

        public override List<T> QueryAllList()
        {
            // DataviewQueryable turns a DataviewTree dataview into its tree.
            return SqlSugarClient.DataviewQueryable<T>().ToListAsync().GetAwaiter().GetResult();
        }

        public override async Task<List<long>> SaveData(IEnumerable<T> saveTargetList)
        {
            try
            {
                await SqlSugarClient.AsTenant().BeginTranAsync();
                // All items are saved one after another within the one transaction, and any failure
                // rolls back every item.
                var result = new List<long>();
                // Each item gets a fresh empty ignore list, so apart from the attribute-driven
                // exclusions every column is written, including ones left at their default values.
                foreach (var item in saveTargetList) result.Add(await SingleSave(item, new List<string>()));
                await SqlSugarClient.AsTenant().CommitTranAsync();
                return result;
            }
            catch
            {
                await SqlSugarClient.AsTenant().RollbackTranAsync();
                throw;
            }
        }

        public override async Task<List<long>> SaveData(IEnumerable<IDictionary<string, object>> saveTargetList)
        {
            try
            {
                await SqlSugarClient.AsTenant().BeginTranAsync();
                // InternalSaveData has no transaction handling of its own; this wrapper makes the
                // whole batch commit or roll back together.
                var result = await InternalSaveData(saveTargetList);
                await SqlSugarClient.AsTenant().CommitTranAsync();
                return result;
            }
            catch
            {
                await SqlSugarClient.AsTenant().RollbackTranAsync();
                throw;
            }
        }

        public override async Task<long> SaveData(T saveTarget)
        {
            try
            {
                await SqlSugarClient.AsTenant().BeginTranAsync();
                var result = await SingleSave(saveTarget, new List<string>());
                await SqlSugarClient.AsTenant().CommitTranAsync();
                return result;
            }
            catch
            {
                await SqlSugarClient.AsTenant().RollbackTranAsync();
                throw;
            }
        }

        public override async Task<long> SaveData(IDictionary<string, object> saveTarget)
        {
            try
            {
                await SqlSugarClient.AsTenant().BeginTranAsync();
                // Properties the dictionary does not name, by exact or lowerCamelCase name, are
                // left out of the insert or update, so a partial dictionary only writes the
                // columns it names. Example: keys id and name on an existing row update only Name.
                var ignoreColumns = AllColumns
                    .Where(item => !saveTarget.ContainsKey(item.Name) &&
                                   !saveTarget.ContainsKey(item.Name.ToLowerCamelCase()))
                    .Select(item => item.Name);
                var dvType = typeof(T);
                // With no id key, Id stays 0 and SingleSave inserts a new row; unnamed properties
                // keep their constructor values but are not written.
                T entityInstace = new T();
                foreach (var item in saveTarget)
                {
                    // A key matches a property by its exact name or in UpperCamelCase. Keys with
                    // no matching property are dropped. A value of another type, such as the long or
                    // JArray a JSON round trip gives, is converted to the property's type.
                    var field = dvType.GetProperty(item.Key) ?? dvType.GetProperty(item.Key.ToUpperCamelCase());
                    field?.SetValue(entityInstace, item.Value == null || field.PropertyType.IsInstanceOfType(item.Value) ? item.Value : JToken.FromObject(item.Value).ToObject(field.PropertyType));
                }

                var result = await SingleSave(entityInstace, ignoreColumns.ToList());
                await SqlSugarClient.AsTenant().CommitTranAsync();
                return result;
            }
            catch
            {
                await SqlSugarClient.AsTenant().RollbackTranAsync();
                throw;
            }
        }

        /// <summary>
        /// 批量新增或修改数据
        /// </summary>
        /// <param name="saveTargetList"></param>
        /// <returns></returns>
        internal async Task<List<long>> InternalSaveData(IEnumerable<IDictionary<string, object>> saveTargetList)
        {
            // Select is lazy, so each item's save starts only after the previous one is awaited.
            var results = new List<long>();
            // Each dictionary becomes a T the same way as in the single-dictionary SaveData, with
            // its own ignore list of the properties it does not name.
            foreach (var save in saveTargetList.Select(dataItem =>
            {
                var dvType = typeof(T);
                T entityInstace = new T();
                foreach (var item in dataItem)
                {
                    var field = dvType.GetProperty(item.Key) ?? dvType.GetProperty(item.Key.ToUpperCamelCase());
                    field?.SetValue(entityInstace, item.Value == null || field.PropertyType.IsInstanceOfType(item.Value) ? item.Value : JToken.FromObject(item.Value).ToObject(field.PropertyType));
                }

                var ignoreColumns = AllColumns
                    .Where(item => !dataItem.Keys.Contains(item.Name) &&
                                   !dataItem.Keys.Contains(item.Name.ToLowerCamelCase()))
                    .Select(item => item.Name)
                    .ToList();
                return SingleSave(entityInstace, ignoreColumns);
            })) results.Add(await save);
            // Ids come back in input order: generated ids for new rows and the given ids for
            // updated ones; NavigateSave uses them to create link rows.
            return results;
        }

        /// <summary>
        /// 保存单条数据
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        internal async Task<long> SingleSave(T data, List<string> ignoreColumns)
        {
            try
            {
                // Appends to the caller's list the properties with neither Navigate nor
                // SugarColumn, and those whose SugarColumn has IsIgnore; plain properties are thus
                // read by queries but never saved, and the list passed in is changed.
                ignoreColumns.AddRange(AllColumns.Where(fieldInfo => (!fieldInfo.HasAttribute<Navigate>() &&
                                                                      !fieldInfo.HasAttribute<SugarColumn>()) ||
                                                                     (fieldInfo.HasAttribute<SugarColumn>() &&
                                                                      fieldInfo.GetCustomAttribute<SugarColumn>()
                                                                          ?.IsIgnore == true))
                    .Select(item => item.Name));
                // An Id of 0 means a new row; any other Id is saved as an update.
                if (data.Id == default)
                {
                    var save = SqlSugarClient.Insertable(data)
                        .IgnoreColumns(ignoreColumns.ToArray())
                        .IgnoreColumns(it => new { it.Id })!;
                    // Id is excluded from the insert and the generated value is written back into
                    // data, so the navigation saves below see the new parent id; IsOpenSnowflakeId
                    // chooses a snowflake id over the database identity value.
                    data.Id = MkApp.Settings.IsOpenSnowflakeId ? await save.ExecuteReturnSnowflakeIdAsync() : await save.ExecuteReturnBigIdentityAsync();
                }
                else
                {
                    // Id, Creator and CreatedAt are excluded on update, so the creation fields set
                    // at insert are kept.
                    var save = SqlSugarClient.Updateable(data)
                        .IgnoreColumns(ignoreColumns.ToArray())
                        .SetColumns(it => data)
                        .IgnoreColumns(it => new { it.Id, it.Creator, it.CreatedAt })!;
                    // With version validation enabled, the update goes through SqlSugar's
                    // optimistic lock on the version column, and the true argument makes a version
                    // mismatch fail the save.
                    var result = DataviewSettings.SaveApiIsEnableUpdateVersionValidation
                        ? await save.ExecuteCommandWithOptLockAsync(true)
                        : await save.ExecuteCommandAsync();
                }

                //如果该Dataview具有导航字段
                //实体具有导航字段先保存主表，然后查询主表数据获取主表Id，根据映射表字段一对多存储
                if (NavigateColumns.Any() && data.Id > 0)
                    foreach (var field in NavigateColumns)
                    {
                        // Only navigation values that are set are saved; a null navigation
                        // property leaves its existing child rows as they are.
                        var navigateData = field.GetValue(data);
                        if (navigateData == null)
                            continue;

                        // Runs after the main row is written, because the children take the
                        // parent's Id as their foreign key.
                        await NavigateSave(SqlSugarClient, field, navigateData, data.Id);
                    }
            }
            catch (DataviewStorageableException)
            {
                // Errors already wrapped, such as from a nested child save, pass through unchanged
                // so they are not wrapped twice.
                throw;
            }
            catch (Exception ee)
            {
                // A message containing both Duplicate and entry is reported as possible duplicate
                // data; every other failure gets the generic message, with the original kept as
                // the inner exception.
                if (ee.Message.Contains("Duplicate") && ee.Message.Contains("entry"))
                {
                    throw new DataviewStorageableException("保存失败！可能存在重复的数据 !", ee);
                }

                throw new DataviewStorageableException("保存失败！", ee);
            }

            return data.Id;
        }

        /// <summary>
        /// 通过dataview批量保存数据
        /// </summary>
        /// <param name="db"></param>
        /// <param name="dvType"></param>
        /// <param name="rawDataList"></param>
        /// <returns></returns>
        internal static async Task<List<long>> InternalCallSave(ISqlSugarClient db, Type dvType, List<Dictionary<string, object?>> rawDataList)
        {
            // Same reflection pattern as InternalCallDeleteById: a provider for dvType on the
            // caller's client, then its InternalSaveData, so child saves begin no transaction of
            // their own and cascade their own navigations.
            var storageableType = typeof(DbDataServiceProvider<>).MakeGenericType(dvType);
            var storageableInstance =
                Activator.CreateInstance(storageableType, new object[] { db });
            var storageableMethod = storageableType.GetMethod("InternalSaveData", BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(IEnumerable<IDictionary<string, object>>) }, null);
            if (storageableMethod != null)
            {
                // The List<Dictionary<string, object?>> is accepted by the
                // IEnumerable<IDictionary<string, object>> parameter through interface covariance.
                return await
                    (Task<List<long>>)storageableMethod.Invoke(storageableInstance, new object[] { rawDataList });
            }

            throw new Exception("保存失败！【InternalCallSave】反射递归调用的时候未找到保存方法！");
        }

        /// <summary>
        /// 导航保存
        /// </summary>
        /// <param name="db"></param>
        /// <param name="field"></param>
        /// <param name="navigateData"></param>
        /// <param name="mainRecId"></param>
        internal static async Task NavigateSave(ISqlSugarClient db, PropertyInfo field, object? navigateData, long mainRecId)
        {
            var navigate = field.GetCustomAttribute<Navigate>();
            var cascadeSaveOptions = typeof(T).GetCustomAttributes<CascadeSaveAttribute>();
            // Same rule as NavigateDelete, with CascadeSaveAttribute: either the property itself
            // or a class-level attribute naming it must opt in.
            var isCascadeSave = field.HasAttribute<CascadeSaveAttribute>() ||
                                cascadeSaveOptions.Any(item => item.Name == field.Name);
            if (navigate == null || !isCascadeSave)
                return;

            //一对一
            if (navigate.GetNavigateType() == NavigateType.OneToOne)
            {
                if (navigateData != null)
                {
                    // The child is pointed at the main row, whose id a new row only has now.
                    field.PropertyType.GetProperty(navigate.GetName())!.SetValue(navigateData, mainRecId);
                    // The child goes through JSON into a dictionary so it takes the dictionary
                    // save path; every serialized property becomes a key, so those columns are all
                    // written.
                    await InternalCallSave(db, field.PropertyType,
                        new List<Dictionary<string, object?>>(1)
                        {
                            JsonConvert.DeserializeObject<Dictionary<string, object>>(
                                JsonConvert.SerializeObject(navigateData))
                        });
                }
                else
                {
                    // With no child given, the existing child rows that point at this parent are
                    // looked up and deleted.
                    var rawData = await GetDbDataList(field.PropertyType, "new (x.Id)", $"it=>it.{navigate.GetName()}=={mainRecId}");
                    await InternalCallDeleteById(db, field.PropertyType, rawData.Select(item =>
                        {
                            return (string)Clay.Object(item)["Id"];
                        }));
                }
            }
            //一对多 多对多
            else
            {
                if (navigateData != null)
                {
                    // Incoming children are turned into dictionaries through JSON so they can take
                    // the dictionary save path and be compared with existing rows by Id.
                    var modifyDataList =
                        JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(
                            JsonConvert.SerializeObject(navigateData));
                    if (field.PropertyType.IsGenericType &&
                        typeof(System.Collections.IEnumerable).IsAssignableFrom(
                            field.PropertyType.GetGenericTypeDefinition()))
                    {
                        Type navigateEntityType = field.PropertyType.GetGenericArguments()[0];

                        List<object> deleteItems = new List<object>();
                        List<object> rawDataList = new List<object>();
                        var mapFieldName = nameof(IDataEntity.Id);
                        // Predicate that tells whether an incoming item keeps an existing row:
                        // many-to-many compares the link's child column with the item's Id,
                        // one-to-many the child's Id. Existing rows no item keeps are deleted.
                        Func<object, Dictionary<string, object>, bool> detectDeleteDataFunc = (item, dataItem) => (string)Clay.Object(item)[mapFieldName] == Convert.ToString(dataItem.GetValueOrDefault(nameof(IDataEntity.Id)));
                        // detectDeleteDataFunc captures mapFieldName, so reassigning it to Name2
                        // here also changes which column the predicate compares.
                        if (navigate.GetNavigateType() == NavigateType.ManyToMany)
                        {
                            mapFieldName = navigate.GetName2();
                            // For ManyToMany the existing rows are this parent's link rows, with
                            // their own Id, the parent column and the child column Name2.
                            rawDataList = await
                                GetDbDataList(navigate.GetMappingType(), $"new (x.{nameof(IDataEntity.Id)}, x.{navigate.GetName()},x.{mapFieldName})",
                                    $"x=>x.{navigate.GetName()}=={mainRecId}");
                        }
                        else if (navigate.GetNavigateType() == NavigateType.OneToMany)
                        {
                            // For OneToMany the existing rows are the children whose parent column
                            // equals mainRecId. Example: Name OrderId and mainRecId 15 give the
                            // filter x=>x.OrderId==15.
                            rawDataList = await GetDbDataList(navigateEntityType,
                                $"new (x.{mapFieldName},x.{navigate.GetName()})",
                                $"x=>x.{navigate.GetName()}=={mainRecId}");
                        }
                        // No existing rows means nothing to delete; existing rows with no incoming
                        // items are all deleted; otherwise only existing rows that no incoming
                        // item matches. Example: children 1, 2, 3 and incoming items with Id 2 and
                        // with no Id delete 1 and 3, update 2 and insert the new one.
                        deleteItems = rawDataList.Count > 0 ? modifyDataList.Count > 0 ?
                            rawDataList.Where(item => !modifyDataList.Any(dataItem => detectDeleteDataFunc(item, dataItem))).ToList()
                            : rawDataList.ToList()
                            : deleteItems;
                        List<long> saveIds = new List<long>();
                        if (modifyDataList.Any())
                        {
                            foreach (var item in modifyDataList)
                            {
                                item[navigate.GetName()] = mainRecId; //外键是由原主表insert或update得到 所以先获取主表的id 再赋值给明细外键字段
                            }

                            // Saves inserts and updates in one batch; the returned ids include the
                            // generated ids of new children.
                            saveIds = await InternalCallSave(db, navigateEntityType,
                                modifyDataList);
                        }

                        if (deleteItems.Any())
                        {
                            // For ManyToMany this removes the unlinked child entities themselves
                            // by their Name2 value, not only the links; both kinds of delete
                            // cascade through the child provider.
                            await InternalCallDeleteById(db, navigateEntityType, deleteItems.Select(item => (string)Clay.Object(item)[mapFieldName].ToString()));
                        }

                        if (navigate.GetNavigateType() == NavigateType.ManyToMany)
                        {
                            // Link rows of removed children are deleted by the link rows' own Id.
                            if (deleteItems.Any())
                                await InternalCallDeleteById(db, navigate.GetMappingType(), deleteItems.Select(item =>
                                {
                                    return (string)Clay.Object(item)["Id"].ToString();
                                }));
                            // A link row is added only for saved ids that do not match any
                            // existing link row's child id.
                            await InternalCallSave(db, navigate.GetMappingType(), saveIds.Where(id => rawDataList.All(item =>
                                    ((dynamic)item)[mapFieldName]?.ToString() != id.ToString()))
                                .Select(addId => new Dictionary<string, object?>()
                                {
                                    [navigate.GetName2()] = addId,
                                    [navigate.GetName()] = mainRecId
                                }).ToList());
                        }
                    }
                }
            }

            //按表达式查询数据
            async Task<List<object>> GetDbDataList(Type entityType, string selectExpr, string whereExpr)
            {
                // Binds the alias x to entityType so the select and where strings can refer to x's
                // columns.
                var names = new Dictionary<string, Type>() { { "x", entityType } };
                var sql = db.QueryableByObject(entityType, "x")
                    .Select(names, FormattableStringFactory.Create(selectExpr), entityType)
                    .Where(names, FormattableStringFactory.Create(whereExpr))
                    .ToSqlString();
                // The SQL is generated from the typed query and then run through
                // SqlQueryable<object>, so the result is a list of objects read by name whatever
                // entityType is.
                return await db.SqlQueryable<object>(sql).ToListAsync();
            }
        }
    }
}
