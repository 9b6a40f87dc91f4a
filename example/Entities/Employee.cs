/*
 * Maps ex_employee as the "u" dataview, left-joined to the department dataview aliased "d" on
 * DeptId, so each employee row can carry its department's name.
 */
using BelraNo;
using BelraNo.Dataview;
using SqlSugar;

namespace Example.Entities;

/// <summary>员工：左连接部门，DeptName 取自部门名称；Remark 不参与查询。</summary>
[SugarTable("ex_employee")]
[Dataview(Title = "员工", Alias = "u")]
[LeftJoin(typeof(Department), "d", "u.DeptId == d.Id")]
[QueryIgnores(nameof(Remark))]
public class Employee : BaseEntity
{
    [SugarColumn(Length = 50)]
    public string Name { get; set; }

    [SugarColumn]
    public int Age { get; set; }

    [SugarColumn(Length = 100, IsNullable = true)]
    public string? Email { get; set; }

    /// <summary>
    /// Nullable, so an employee with no department still comes back through the left join, with no
    /// DeptName.
    /// </summary>
    [SugarColumn(ColumnName = "dept_id", IsNullable = true)]
    public long? DeptId { get; set; }

    [SugarColumn(Length = 200, IsNullable = true)]
    public string? Remark { get; set; }

    /// <summary>
    /// Not a column of ex_employee; JoinColumn fills it from Name of the joined "d" alias.
    /// </summary>
    [SugarColumn(IsIgnore = true)]
    [JoinColumn("d", nameof(Department.Name))]
    public string? DeptName { get; set; }
}
