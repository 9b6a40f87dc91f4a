/*
 * Maps one key-to-value system configuration row onto the mk_sys_cfgs table.
 */
using BelraNo.SqlSugarSupport;
using BelraNo.Supports;
using SqlSugar;
using System.ComponentModel.DataAnnotations;
namespace BelraNo.BasicMs.Data.Entitys;

/// <summary>
/// Full-row updates are disabled for this table, and a unique ascending index on Key rejects a
/// second row with the same key; Value is stored in a blob column through BytesToStringConvert.
/// </summary>
[SugarTable("mk_sys_cfgs", IsDisabledUpdateAll = true)]
[SugarIndex("unique_{table}_Key", nameof(SystemConfigEntity.Key), OrderByType.Asc, true)]
public class SystemConfigEntity : BaseEntity, IBusinessConfigEntity
{
    /// <summary>
    /// 名称
    /// </summary>
    [SugarColumn(ColumnName = "key", Length = 50)]
    [Required(ErrorMessage = "配置key不能为空")]
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// 类型
    /// </summary>
    [SugarColumn(ColumnName = "type", Length = 50, DefaultValue = "string")]
    public string Type { get; set; } = "string";

    /// <summary>
    /// 值
    /// </summary>
    [SugarColumn(ColumnName = "value", ColumnDataType = "blob", SqlParameterDbType = typeof(BytesToStringConvert))]
    public string Value { get; set; } = string.Empty;
}
