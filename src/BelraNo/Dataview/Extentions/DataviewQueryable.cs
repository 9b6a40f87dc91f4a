/*
 * Builds a SqlSugar query for an entity type from attributes on that type. The constructor reads
 * the view alias, the join attributes and the ignored fields, adds the joins, projects a column
 * list, wraps the result with MergeTable and clears the logic-delete and valid-data filters. The
 * other methods forward to the wrapped queryable and return the same instance so that calls can be
 * chained. ToListAsync and ToPageListAsync run the query.
 */
using System.Dynamic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using BelraNo.Database;
using BelraNo.SqlSugarSupport;
using BelraNo.SqlSugarSupport.Filters;
using SqlSugar;

namespace BelraNo.Dataview.Extentions;

public class DataviewQueryable<T> where T : class,IDataEntity
{
    protected ISugarQueryable<T> Queryable { get ; set; }=default!;

    public DataviewQueryable(ISqlSugarClient client)
    {
        var entityType = typeof(T);
        var ignoreAttr = entityType.GetCustomAttribute<QueryIgnoresAttribute>();
        var dataviewAttr = entityType.GetCustomAttribute<DataviewAttribute>();
        // This alias names the main table in the FROM clause and is the prefix for every column
        // not taken from a join.
        string mainTableAlias = dataviewAttr?.Alias??entityType.Name;
        Queryable = client.Queryable<T>(mainTableAlias);
        var joinTables = entityType.GetCustomAttributes<TableJoinAttribute>().ToList();
        // Maps each alias to its entity type. Add throws on a duplicate alias, for example two
        // joins of the same type with no alias, or a join alias equal to the main alias.
        Dictionary<string,Type> joinTableDic = new Dictionary<string,Type>(){{mainTableAlias,entityType}};
        if(joinTables.Count!=0)
        {
            // All aliases are registered before any join is added, so each join gets the complete
            // alias map.
            foreach (var item in joinTables)
            {
                joinTableDic.Add(item.Alias??item.Type.Name,item.Type);
            }
            foreach (var item in joinTables)
            {
                // Left stays the join type when the attribute is none of the five listed join
                // subclasses.
                JoinType joinType = JoinType.Left;
                switch(item)
                {
                    case LeftJoinAttribute leftAttr:
                        joinType = leftAttr.TableJoinType;
                        break;
                    case RightJoinAttribute rightJoinAttribute:
                        joinType = rightJoinAttribute.TableJoinType;
                        break;
                    case InnerJoinAttribute innerJoinAttribute:
                        joinType = innerJoinAttribute.TableJoinType;
                        break;
                    case FullJoinAttribute fullJoinAttribute:
                        joinType = fullJoinAttribute.TableJoinType;
                        break;
                    case CrossJoinAttribute crossJoinAttribute:
                        joinType = crossJoinAttribute.TableJoinType;
                        break;
                    default:
                        break;
                }
                // The join condition text from the attribute is resolved against the alias map.
                Queryable.AddJoinInfo(item.Type,joinTableDic,FormattableStringFactory.Create(item.Expr),joinType);
            }
        }
        Queryable.AutoNavigationQueryable<T>();
        // With no QueryIgnoresAttribute, the ignore list is empty and every query field is kept.
        var tableFields = DataviewHelper.GetTableQueryFields(entityType,ignoreAttr?.Fields??Array.Empty<string>());//过滤掉忽略字段
        var resultFieldList = tableFields.Select(fieldInfo =>
        {
            var joinColumnAttr = fieldInfo.GetCustomAttribute<JoinColumnAttribute>();
            // A field mapped to join alias d and column DeptName gives "d.DeptName as DeptName". A
            // plain field Id with main alias u gives "u.Id".
            return joinColumnAttr!=null?$"{joinColumnAttr.Alias}.{joinColumnAttr.Name} as {fieldInfo.Name}":mainTableAlias+"."+fieldInfo.Name;
        }).ToList();
        // For the two fields above this gives "new (u.Id,d.DeptName as DeptName)", which is turned
        // into a projection over the joined tables.
        var resultField = "new ("+string.Join(",",resultFieldList)+")";
        Queryable.Select<T>(DynamicCoreHelper.GetMember(joinTableDic,entityType,FormattableStringFactory.Create(resultField)));//新建动态类型返回只返回查询的属性
        List<IConditionalModel> conditionalModels = client.Utilities.JsonToConditionalModels("[]");
        Queryable.Where(conditionalModels);
        // MergeTable returns a new queryable, so the result must be assigned. Later Where, OrderBy
        // and GroupBy calls then act on the merged projection.
        Queryable = Queryable.MergeTable();
        // The filters are cleared after the merge, on the outer query that the other methods
        // extend.
        Queryable.ClearFilter<ILogicDeletedFilter>();//清除逻辑删除谓语
        Queryable.ClearFilter<IValidDataFilter>();//清除数据过滤谓语
    }
    
    /// <summary>
    /// Conditions are added to the merged query, and this instance is returned for chaining.
    /// </summary>
    public DataviewQueryable<T> Where(List<IConditionalModel> conditions)
    {
        Queryable.Where(conditions);
        return this;
    }
    public DataviewQueryable<T> Where(Expression<Func<T,bool>> whereExpr)
    {
        Queryable.Where(whereExpr);
        return this;
    }
    public DataviewQueryable<T> WhereIF(bool isWhere,Expression<Func<T,bool>> whereExpr)
    {
        Queryable.WhereIF(isWhere, whereExpr);
        return this;
    }
    
    public async Task<List<T>> ToListAsync()
    {
        Type entityType = typeof(T);
        var treeDataview = entityType.GetCustomAttribute<DataviewTreeAttribute>();
        // A DataviewTreeAttribute makes the result nest by parent id instead of coming back as a
        // flat list.
        if(treeDataview!=null)//为树形表格转为树行
        {
            // Children defaults to "Children" and the key to "Id", but the parent id field must
            // come from the attribute. The root parent value is passed as null.
            return await Queryable.ToTreeAsync(
                treeDataview.ChildrenFieldName??"Children", 
                treeDataview.ParentIdFieldName, 
                null,
                treeDataview.PrimarKeyFieldName??"Id"
            );
        }
        return await Queryable.ToListAsync();
    }
    /// <summary>
    /// no is the page number and recCount the page size. totalRecCount receives the total row
    /// count.
    /// </summary>
    public async Task<List<T>> ToPageListAsync(int no,int recCount,RefAsync<int> totalRecCount)
    {
        return await Queryable.ToPageListAsync(no,recCount,totalRecCount);
    }
    public DataviewQueryable<T> OrderBy(string fieldName,OrderByType type = OrderByType.Asc)
    {
        // Sorts by a property name given as a string, which lets the sort column be chosen at
        // runtime.
        Queryable.OrderByPropertyName(fieldName,type);
        return this;
    }
    public DataviewQueryable<T> OrderBy(Expression<Func<T,object>> expression,OrderByType type = OrderByType.Asc)
    {
        Queryable.OrderBy(expression,type);
        return this;
    }
    public DataviewQueryable<T> OrderByDescending(Expression<Func<T,object>> expression)
    {
        Queryable.OrderByDescending(expression);
        return this;
    }
    public DataviewQueryable<T> GroupBy(Expression<Func<T,object>> expression)
    {
        Queryable.GroupBy(expression);
        return this;
    }
    public DataviewQueryable<T> GroupBy(string groupByFields)
    {
        Queryable.GroupBy(groupByFields);
        return this;
    }
    public DataviewQueryable<T> Having(Expression<Func<T,bool>> expression)
    {
        Queryable.Having(expression);
        return this;
    }
    public DataviewQueryable<T> Distinct()
    {
        Queryable.Distinct();
        return this;
    }
    public DataviewQueryable<T> Take(int num)
    {
        Queryable.Take(num);
        return this;
    }
    public DataviewQueryable<T> Skip(int index)
    {
        Queryable.Skip(index);
        return this;
    }
}
