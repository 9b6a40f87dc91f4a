/*
 * Maps ex_department as the "d" dataview; the unique ascending index on Code refuses a second row
 * with the same code.
 */
using BelraNo;
using BelraNo.Dataview;
using SqlSugar;

namespace Example.Entities;

/// <summary>部门：Code 唯一（重复保存给出重复数据的错误），Version 为乐观锁版本号。</summary>
[SugarTable("ex_department")]
[SugarIndex("unique_{table}_code", nameof(Code), OrderByType.Asc, true)]
[Dataview(Title = "部门", Alias = "d")]
public class Department : BaseEntity
{
    [SugarColumn(Length = 50)]
    public string Name { get; set; }

    [SugarColumn(Length = 50)]
    public string Code { get; set; }

    /// <summary>
    /// SqlSugar checks this value on update, so an update carrying a stale Version is refused.
    /// </summary>
    [SugarColumn(IsEnableUpdateVersionValidation = true)]
    public long Version { get; set; }
}
