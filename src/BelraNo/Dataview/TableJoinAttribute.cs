/*
 * Class attributes declaring the table joins of a Dataview. Each names the joined entity type, its
 * alias and a join condition string, and each of the five subclasses fixes the SqlSugar JoinType
 * it stands for. AllowMultiple lets one class carry several joins, and Inherited passes them on to
 * subclasses.
 */
using SqlSugar;

namespace BelraNo.Dataview;

/// <summary>
/// Dataview 连表：Type 为连接的实体，Alias 为其别名，Expr 为连接条件（如 "u.DeptId == d.Id"）
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public abstract class TableJoinAttribute : Attribute
{
    protected TableJoinAttribute(Type type, string alias, string expr)
    {
        // The values are stored unchecked; Alias should match the alias used in the Expr strings
        // and in JoinColumnAttribute.Alias.
        Type = type;
        Alias = alias;
        Expr = expr;
    }

    /// <summary>
    /// 连接的实体类型
    /// </summary>
    public Type Type { get; }

    /// <summary>
    /// 表别名
    /// </summary>
    public string Alias { get; }

    /// <summary>
    /// 连接条件
    /// </summary>
    public string Expr { get; }

    /// <summary>
    /// 连接方式
    /// </summary>
    public abstract JoinType TableJoinType { get; }
}

/// <summary>
/// 左连接
/// </summary>
public class LeftJoinAttribute : TableJoinAttribute
{
    public LeftJoinAttribute(Type type, string alias, string expr) : base(type, alias, expr) { }
    public override JoinType TableJoinType => JoinType.Left;
}

/// <summary>
/// 右连接
/// </summary>
public class RightJoinAttribute : TableJoinAttribute
{
    public RightJoinAttribute(Type type, string alias, string expr) : base(type, alias, expr) { }
    public override JoinType TableJoinType => JoinType.Right;
}

/// <summary>
/// 内连接
/// </summary>
public class InnerJoinAttribute : TableJoinAttribute
{
    public InnerJoinAttribute(Type type, string alias, string expr) : base(type, alias, expr) { }
    public override JoinType TableJoinType => JoinType.Inner;
}

/// <summary>
/// 全连接
/// </summary>
public class FullJoinAttribute : TableJoinAttribute
{
    public FullJoinAttribute(Type type, string alias, string expr) : base(type, alias, expr) { }
    public override JoinType TableJoinType => JoinType.Full;
}

/// <summary>
/// 交叉连接
/// </summary>
public class CrossJoinAttribute : TableJoinAttribute
{
    public CrossJoinAttribute(Type type, string alias, string expr) : base(type, alias, expr) { }
    /// <summary>
    /// The constructor still requires an Expr here, even though the join kind is Cross.
    /// </summary>
    public override JoinType TableJoinType => JoinType.Cross;
}
