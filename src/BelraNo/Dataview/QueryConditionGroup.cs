using Newtonsoft.Json.Linq;

namespace BelraNo.Dataview;

/// <summary>
/// 查询条件组：JSON 数组，项为条件 {"f","o","v"}、连接符 "and"/"or" 或嵌套的条件组
/// </summary>
public class QueryConditionGroup : JArray
{
    /// <summary>
    /// 解析查询条件，嵌套的数组成为条件组
    /// </summary>
    public static new QueryConditionGroup Parse(string json)
    {
        return FromArray(JArray.Parse(json));
    }

    private static QueryConditionGroup FromArray(JArray array)
    {
        var group = new QueryConditionGroup();
        foreach (var item in array)
        {
            group.Add(item is JArray nested ? FromArray(nested) : item);
        }
        return group;
    }
}

/// <summary>
/// 排序条件：JSON 数组，项为 {"f": 字段, "n": "asc"/"desc"}
/// </summary>
public class OrderByCondition : JArray
{
    /// <summary>
    /// 解析排序条件
    /// </summary>
    public static new OrderByCondition Parse(string json)
    {
        var order = new OrderByCondition();
        foreach (var item in JArray.Parse(json))
        {
            order.Add(item);
        }
        return order;
    }
}
