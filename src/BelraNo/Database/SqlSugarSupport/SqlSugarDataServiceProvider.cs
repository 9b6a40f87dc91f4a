/*
 * Serves list queries and nested saves for a SqlSugar-mapped entity type T. SelectList turns the
 * request's condition into SqlSugar conditional models, applies sort fields that pass a name check
 * and returns one page. A save of dictionaries opens a transaction on the shared client and hands
 * off to RecursionSaveData. That method writes each row, stores any new key back into the row's
 * dictionary, then walks the Navigate collections and calls itself through reflection for detail
 * and link types. The navigation pass reads keys the first pass wrote, so the two passes must stay
 * in this order.
 */
using System.Collections;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Mapster;
using BelraNo.Dataview;
using BelraNo.Dataview.Extentions;
using BelraNo.I18n;
using Newtonsoft.Json.Linq;
using SqlSugar;

namespace BelraNo.Database.SqlSugarSupport
{
    /// <summary>
    /// Data service for entity T over a SqlSugar client; it overrides the default provider's list
    /// query and dictionary save.
    /// </summary>
    public class SqlSugarDataServiceProvider<T>(ISqlSugarClient sqlSugarClient) : DefaultDataServiceProvider<T>
        where T : class, IDataEntity, new()
    {
        /// <summary>
        /// Every query, insert, update and the transaction go through this one client, so the
        /// nested save calls run inside the transaction opened by SaveData.
        /// </summary>
        protected readonly ISqlSugarClient SqlSugarClient = sqlSugarClient;

        public override async Task<List<T>> SelectList(DataServiceQueryContext context)
        {
            var queryable = SqlSugarClient.DataviewQueryable<T>();
            // With no condition the query is unfiltered; otherwise the condition becomes
            // conditional JSON for T and SqlSugar parses it into conditional models.
            if (context.Condition != null)
            {
                queryable.Where(SqlSugarClient.Utilities
                    .JsonToConditionalModels(context.Condition.ToConditionalJson<T>().ToString()));
            }

            if (context.OrderBy != null)
            {
                // Each sort item carries the field name under "f" and the direction under "n";
                // items are applied in list order, so the first is the primary sort.
                foreach (var orderItem in context.OrderBy)
                {
                    var fieldName = orderItem["f"]?.ToString();
                    var type = orderItem["n"]?.ToString().ToUpper();
                    // Only names made of word characters and dots are used, for example "Name" or
                    // "a.Name". A name such as "Name desc" or "Name;1" is skipped without error,
                    // as is an item with no "f".
                    if (fieldName != null && Regex.IsMatch(fieldName, @"^[\w.]+$"))
                    {
                        // The direction is upper-cased first, so "desc" and "DESC" both sort
                        // descending; a missing or any other value sorts ascending.
                        queryable.OrderBy(fieldName, type == "DESC" ? OrderByType.Desc : OrderByType.Asc);
                    }
                }
            }

            return await queryable.ToPageListAsync(context.PageNo, context.PageRecCount, context.TotalRecCount);
        }

        //根据类型将一个实体转换为字典
        protected IDictionary<string, object> ConvertEntityToDictionary(Type type, object entity)
        {
            // Public instance properties, inherited ones included, are read from the given type
            // rather than the runtime type of the entity.
            var members = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);

            Dictionary<string, object> value = new();
            foreach (var member in members)
            {
                if (member != null)
                {
                    // A property whose generic type definition is enumerable (List<>, for example)
                    // is a detail collection and is converted item by item; string is not generic,
                    // so it takes the scalar branch.
                    if (member.PropertyType.IsGenericType && typeof(IEnumerable).IsAssignableFrom(member.PropertyType.GetGenericTypeDefinition()))
                    {
                        // Covariance lets a list of any reference type pass as
                        // IEnumerable<object>, but a null list or a list of value types such as
                        // List<int> fails the test and is left out.
                        if (member.GetValue(entity) is not IEnumerable<object> list)
                        {
                            continue;
                        }

                        var DetailEntityType = member.PropertyType.GetGenericArguments()[0];
                        // The nested conversion is a lazy Select, so detail items are converted
                        // only when the result is enumerated, and again on each further
                        // enumeration.
                        value.Add(member.Name,
                            list.Select(item => ConvertEntityToDictionary(DetailEntityType, item)));
                    }
                    else
                    {
                        var tempValue = member.GetValue(entity);
                        // Null scalars are omitted rather than stored, so a consumer sees a
                        // missing key, not a null value.
                        if (tempValue != null)
                        {
                            value.Add(member.Name, tempValue);
                        }
                    }
                }
            }

            return value;
        }

        public override List<long> SaveData(IEnumerable<T> saveTargetList, string? operatorUserId = null)
        {
            var targetType = typeof(T);
            foreach (var item in saveTargetList)
            {
                var cur = ConvertEntityToDictionary(typeof(T), item);
            }

            return new List<long>();
        }

        //保存数据
        //平常子表保存 直接从子表读取主表ID 插入子表；
        //主表保存时 仍然需要保存子表，此时主表ID是新插入的主表ID
        //但是 中间表仍然是通过任子表保存的通过查找ID的方式获取；
        //需要在此处插入中间表数据
        protected List<long> RecursionSaveData<T0>(IEnumerable<IDictionary<string, object>> saveTargetList,
            string? operatorUserId = null)
            where T0 : class, IDataEntity, new()
        {
            // Saves each dictionary as a row of T0 and returns the row keys in input order. The
            // dictionaries are changed in place: new keys and child link fields are written into
            // them.
            var type = typeof(T0);
            //根据类型获取成员
            var members = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy)
                .Where(memberInfo => memberInfo.GetCustomAttribute<SugarColumn>() != null).ToList();
            // Only the first property marked as primary key is used, so a second key column plays
            // no part in key handling.
            var primaryKeyMember = members
                .Where(propertyInfo => propertyInfo.GetCustomAttribute<SugarColumn>()?.IsPrimaryKey ?? false).FirstOrDefault();
            if (primaryKeyMember == null)
            {
                throw new Exception($"{type.Name} 主键未配置");
            }

            var primaryAttr = primaryKeyMember.GetCustomAttribute<SugarColumn>();
            // Navigation properties are found among all public properties, not only those with
            // SugarColumn, since they are not table columns.
            var navigatePropMembers = type
                .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy)
                .Where(propertyInfo => propertyInfo.GetCustomAttribute<Navigate>() != null).ToList();

            var idList = new List<long>();
            foreach (var saveTarget in saveTargetList)
            {
                // A fresh T0 per dictionary. Only SugarColumn properties are copied, and each
                // value must already have the property's type; a long value for an int property
                // makes SetValue throw.
                var tempVal = Activator.CreateInstance(type);
                List<PropertyInfo> ignoreProps = new();
                foreach (var member in members)
                {
                    //新增主表赋值成员
                    if (saveTarget.TryGetValue(member.Name, out var value))
                    {
                        var targetValue = value;
                        member.SetValue(tempVal, targetValue);
                    }
                    else
                    {
                        // Columns absent from the dictionary are collected so the insert can leave
                        // them out instead of writing the CLR default values of the fresh
                        // instance.
                        ignoreProps.Add(member);
                    }
                }

                // Storageable sorts the instance into an insert list or an update list; the code
                // below acts on whichever list received the row.
                var insertResult = SqlSugarClient.Storageable(tempVal as T0).ToStorage();
                var insert = insertResult.AsInsertable;
                // IgnoreColumns is looked up and called by reflection with the string-array
                // overload; its result replaces the insertable so the exclusions take effect.
                var insertMethod = insert.GetType().GetMethod("IgnoreColumns", new[] { typeof(string[]) });
                insert = insertMethod
                    .Invoke(insert, new object?[] { ignoreProps.Select(item => item.Name).ToArray() }) as IInsertable<T0>;
                // A row classed as existing keeps its key; only a row to insert gets a new one.
                if (insertResult.InsertList.Count == 0)
                {
                    // The existing key must be present in the dictionary under the primary key's
                    // property name; the code reads it from there.
                    idList.Add(Convert.ToInt64(saveTarget[primaryKeyMember.Name]));
                }
                else if (primaryAttr.IsIdentity)
                {
                    // An identity key comes back from the database and is written into the
                    // dictionary, so the navigation pass and any link rows below use the new
                    // value.
                    var newPrimaryKeyId = insert.ExecuteReturnIdentity();
                    saveTarget[primaryKeyMember.Name] = newPrimaryKeyId;
                    idList.Add(newPrimaryKeyId);
                }
                else
                {
                    // A non-identity key is generated as a snowflake ID, then written back and
                    // returned the same way as an identity key.
                    var newPrimaryKeyId = insert.ExecuteReturnSnowflakeId();
                    saveTarget[primaryKeyMember.Name] = newPrimaryKeyId;
                    idList.Add(newPrimaryKeyId);
                }

                // The update half of the classification runs after the insert branch, so a row
                // classed as existing is written here.
                insertResult.AsUpdateable.ExecuteCommand();
            }

            //递归更新导航属性;
            //处理导航属性;
            foreach (var navigatePropMember in navigatePropMembers)
            {
                // Runs after every row has been saved, because child links need parent keys that
                // the first loop may have only just created.
                var t1 = navigatePropMember.PropertyType;
                var navigate = navigatePropMember.GetCustomAttribute<Navigate>();
                foreach (var saveTarget in saveTargetList)
                {
                    // A dictionary that lacks the navigation key is left alone, so its children
                    // are neither saved nor relinked.
                    if (!saveTarget.TryGetValue(navigatePropMember.Name, out var listValue))
                    {
                        continue;
                    }

                    // Only generic enumerable navigation properties are handled; a single-object
                    // navigation is skipped.
                    if (!t1.IsGenericType ||
                        !typeof(IEnumerable).IsAssignableFrom(t1.GetGenericTypeDefinition()))
                    {
                        continue;
                    }

                    var listEntityType = t1.GetGenericArguments()[0];
                    // The detail type must declare a SugarColumn primary key, otherwise the lookup
                    // fails and the save is rolled back.
                    var t1Property = listEntityType.GetMembers(
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy |
                            BindingFlags.GetProperty)
                        .Select(memberInfo => new
                            { memberInfo, sugarColumn = memberInfo.GetCustomAttribute<SugarColumn>() })
                        .Where(a => a.sugarColumn != null && a.sugarColumn.IsPrimaryKey)
                        .Select(a => a.memberInfo).First() as PropertyInfo;
                    if (t1Property == null)
                    {
                        throw new Exception($"{listEntityType.Name} 明细表主键未配置");
                    }

                    if (navigate.GetNavigateType() == NavigateType.ManyToMany)
                    {
                        //处理多对多关系
                        var middleTableType = navigate.GetMappingType();
                        // The nullable annotation does not exist at runtime, so a list of
                        // IDictionary<string, object> passes this test.
                        if (listValue is not IEnumerable<IDictionary<string, object?>> targetList)
                        {
                            throw new Exception($"{t1.Name} 明细列表类型不正确，请确保类型为 IEnumerable<IDictionary<string, object?>>");
                        }

                        // The link type must have both mapping properties named by the Navigate
                        // attribute; a missing one aborts the whole save.
                        var aProperty = middleTableType.GetProperty(navigate.GetMappingAId(),
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);
                        if (aProperty == null)
                        {
                            throw new Exception($"{middleTableType.Name} 中间表，主表属性({navigate.GetName()})不存在");
                        }

                        var bProperty = middleTableType.GetProperty(navigate.GetMappingBId(),
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);
                        if (bProperty == null)
                        {
                            throw new Exception($"{middleTableType.Name} 中间表，从表属性({navigate.GetName2()})不存在");
                        }

                        //中间表列表
                        var middleTableIds = new List<long>();
                        var cascadeSaveAttr = navigatePropMember.GetCustomAttribute<CascadeSaveAttribute>();
                        if (cascadeSaveAttr != null)
                        {
                            //级联保存
                            //保存明细表
                            //循环插入再关联
                            if (targetList.Count() > 0)
                            {
                                // T0 is only known at runtime here, so the generic method is
                                // fetched by name and parameter types, closed over the detail type
                                // and invoked; it returns the detail keys in list order.
                                var detailIds = (List<long>)GetType().GetMethod("RecursionSaveData",
                                        BindingFlags.Instance | BindingFlags.NonPublic,
                                        types: new[]
                                        {
                                            typeof(IEnumerable<IDictionary<string, object>>),
                                            typeof(string)
                                        })
                                    .MakeGenericMethod(listEntityType)
                                    .Invoke(this, new object?[] { targetList, operatorUserId });
                                // This is the parent's key after the first pass, new or existing.
                                var primaryKeyValue = Convert.ToInt64(saveTarget[primaryKeyMember.Name]);
                                //更新中间表数据
                                var middleTableValues = detailIds.Select(id =>
                                {
                                    var middleTableValue = new Dictionary<string, object>
                                    {
                                        [navigate.GetMappingAId()] = primaryKeyValue,
                                        [navigate.GetMappingBId()] = id
                                    };
                                    return middleTableValue;
                                });

                                //保存到中间表
                                if (middleTableValues.Count() > 0)
                                {
                                    // Link rows are saved through the same method, so the link
                                    // type also needs a SugarColumn primary key; the link
                                    // dictionaries carry no key, so the first loop leaves it out
                                    // of the insert.
                                    GetType().GetMethod("RecursionSaveData", BindingFlags.Instance | BindingFlags.NonPublic,
                                            types: new[]
                                            {
                                                typeof(IEnumerable<IDictionary<string, object>>),
                                                typeof(string)
                                            })
                                        .MakeGenericMethod(middleTableType)
                                        .Invoke(this, new object?[] { middleTableValues, operatorUserId });
                                }
                            }
                        }

                        var cascadeDeleteAttr = navigatePropMember.GetCustomAttribute<CascadeDeleteAttribute>();
                        if (cascadeDeleteAttr != null)
                        {
                            //级联删除
                            var notInMiddleTableList = SqlSugarClient.Queryable<T0>()
                                .Where(item => !middleTableIds.Contains(item.Id)).ToList();
                        }
                    }
                    else if (navigate.GetNavigateType() == NavigateType.OneToMany)
                    {
                        //处理一对多关系
                        var t1BKeyName = string.IsNullOrWhiteSpace(navigate.GetName2())
                            ? primaryKeyMember.Name
                            : navigate.GetName2();
                        if (!saveTarget.TryGetValue(t1BKeyName, out var t1BValue))
                        {
                            throw new Exception($"类型 {type.Name} 主表关联字段值不存在");
                        }

                        if (listValue is not IEnumerable<IDictionary<string, object?>> targetList)
                        {
                            throw new Exception($"{t1.Name} 明细列表类型不正确，请确保类型为 IEnumerable<IDictionary<string, object?>>");
                        }

                        foreach (var item in targetList)
                        {
                            // Every child dictionary gets the parent value under the field named
                            // by GetName(), even when cascade save is off. With a new parent key
                            // of 42, each child receives 42 before its own save.
                            item[navigate.GetName()] = t1BValue;
                        }

                        //设置父键
                        //保存明细表
                        var cascadeSaveAttr = navigatePropMember.GetCustomAttribute<CascadeSaveAttribute>();
                        if (cascadeSaveAttr != null)
                        {
                            //级联保存
                            if (targetList.Count() > 0)
                            {
                                // Children are saved by recursion closed over the detail type;
                                // their own navigation collections are handled in the same way at
                                // the next level.
                                GetType().GetMethod("RecursionSaveData", BindingFlags.Instance | BindingFlags.NonPublic,
                                        types: new[]
                                        {
                                            typeof(IEnumerable<IDictionary<string, object>>),
                                            typeof(string)
                                        })
                                    .MakeGenericMethod(listEntityType)
                                    .Invoke(this, new object?[] { targetList, operatorUserId });
                            }
                        }

                        var cascadeDeleteAttr = navigatePropMember.GetCustomAttribute<CascadeDeleteAttribute>();
                        if (cascadeDeleteAttr != null)
                        {
                            //级联删除
                        }
                    }
                    else
                    {
                        //其他关系类型不处理
                        continue;
                    }
                }
            }

            // Holds one key per input dictionary, in input order; keys of children and link rows
            // are not included.
            return idList;
        }

        public override List<long> SaveData(IEnumerable<IDictionary<string, object>> saveTargetList,
            string? operatorUserId = null)
        {
            try
            {
                // All levels of the recursive save share this transaction, so a failure at any
                // depth undoes the parent rows as well.
                SqlSugarClient.Ado.BeginTran();
                var value = RecursionSaveData<T>(saveTargetList, operatorUserId);
                SqlSugarClient.Ado.CommitTran();
                return value;
            }
            catch
            {
                // Any exception rolls back every row written so far and is then rethrown unchanged
                // to the caller.
                SqlSugarClient.Ado.RollbackTran();
                throw;
            }
        }
    }
}
