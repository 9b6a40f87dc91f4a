/*
 * Maps ex_category as the "c" dataview, where each row points to its parent through parent_id and
 * the whole list is returned for tree building.
 */
using BelraNo;
using BelraNo.Dataview;
using SqlSugar;

namespace Example.Entities;

/// <summary>分类树：全部列表（allList）按 ParentId 组成树。</summary>
[SugarTable("ex_category")]
[Dataview(Title = "分类", Alias = "c")]
[DataviewTree(nameof(ParentId), ChildrenFieldName = nameof(Children))]
[DvQueryAllList]
public class Category : BaseEntity
{
    [SugarColumn(ColumnName = "parent_id")]
    public long ParentId { get; set; }

    [SugarColumn(Length = 50)]
    public string Name { get; set; }

    /// <summary>
    /// Children is not a column; the DataviewTree attribute names it as the field that holds a
    /// node's children.
    /// </summary>
    [SugarColumn(IsIgnore = true)]
    public List<Category>? Children { get; set; }
}
