/*
 * Translates a dataview condition's operator text to the numeric ConditionalType value that
 * SqlSugar uses.
 */
using SqlSugar;

namespace BelraNo.Dataview;

/// <summary>
/// 条件运算符（小写、无空白）到 SqlSugar ConditionalType 值的映射
/// </summary>
public class ConditionOperatorCharMap
{
    /// <summary>
    /// Keys are matched exactly with the default case-sensitive comparer, so callers must pass the
    /// lowercase, space-free form. "LIKE" or "not like" would throw. Both "!=" and "&lt;&gt;" map
    /// to NoEqual, and "isnull" maps to EqualNull.
    /// </summary>
    private static readonly Dictionary<string, ConditionalType> Map = new()
    {
        ["="] = ConditionalType.Equal,
        ["!="] = ConditionalType.NoEqual,
        ["<>"] = ConditionalType.NoEqual,
        [">"] = ConditionalType.GreaterThan,
        [">="] = ConditionalType.GreaterThanOrEqual,
        ["<"] = ConditionalType.LessThan,
        ["<="] = ConditionalType.LessThanOrEqual,
        ["like"] = ConditionalType.Like,
        ["notlike"] = ConditionalType.NoLike,
        ["likeleft"] = ConditionalType.LikeLeft,
        ["likeright"] = ConditionalType.LikeRight,
        ["in"] = ConditionalType.In,
        ["notin"] = ConditionalType.NotIn,
        ["isnull"] = ConditionalType.EqualNull,
        ["isnot"] = ConditionalType.IsNot,
    };

    /// <summary>
    /// 运算符对应的 ConditionalType 值；未知运算符抛出 KeyNotFoundException
    /// </summary>
    public int this[string operatorChar] => (int)Map[operatorChar];
}
