/*
 * Maps ex_note as the "n" dataview, with logical deletion through ILogicDeletedFilter.
 */
using BelraNo;
using BelraNo.Database;
using BelraNo.Dataview;
using SqlSugar;

namespace Example.Entities;

/// <summary>便签：逻辑删除，删除只把 IsDelete 置为 1。</summary>
[SugarTable("ex_note")]
[Dataview(Title = "便签", Alias = "n")]
public class Note : BaseEntity, ILogicDeletedFilter
{
    [SugarColumn(Length = 200)]
    public string Content { get; set; }

    /// <summary>
    /// Column is_delete holds 0 for a live note and 1 once it is deleted.
    /// </summary>
    [SugarColumn(ColumnName = "is_delete")]
    public int IsDelete { get; set; }
}
