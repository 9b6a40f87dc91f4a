using System.Collections.Generic;

namespace BelraNo.Dataview
{
    /// <summary>
    /// 查询表达式信息
    /// 
    /// 通常，其类型为：
    /// <see cref="QueryExpressionInfo&lt;T&gt; "/>
    /// </summary>
    public class QueryExpressionInfo
    {
        /// <summary>
        /// 字段名称
        /// </summary>
        public required string FieldName { get; set; }

        /// <summary>
        /// 比较符或逻辑符, 空格符为And, _为Or
        /// 请使用 "Dataview.ExpressionOperator.XXX"
        /// </summary>
        public required string OperatorChar { get; set; }

        /// <summary>
        /// 查询的值
        /// <para>IEnumerable<T>的情况下, xxx in values</para>
        /// <para>IEnumerable<T>?的情况下, xxx not in values</para>
        /// </summary>
        public required object Value { get; set; }
    }
}
