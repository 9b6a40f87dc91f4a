using SqlSugar;

namespace BelraNo.SqlSugarSupport.Filters
{
    /// <summary>
    /// 业务数据是否可用，此项控制数据是否显示
    /// </summary>
    public interface IValidDataFilter
    {
        /// <summary>
        /// 1  0
        /// </summary>
        [SugarColumn(ColumnName = "valid", ColumnDataType = "tinyint", Length = 1, DefaultValue = "1", IsOnlyIgnoreInsert = true)]
        int Valid { get; set; }
    }
}
