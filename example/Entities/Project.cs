/*
 * Maps a project and its related tables. ex_project_charter and ex_project_task hold rows keyed
 * back to a project by project_id, and ex_project_tag links projects to ex_tag rows. The
 * navigation properties on Project tie these together, and the cascade attributes make saving or
 * deleting a project carry through to its charter, tasks and tags.
 */
using BelraNo;
using BelraNo.Dataview;
using SqlSugar;

namespace Example.Entities;

/// <summary>项目：章程一对一、任务一对多、标签多对多（经 ProjectTag），均级联保存与删除。</summary>
[SugarTable("ex_project")]
[Dataview(Title = "项目", Alias = "p")]
[CascadeSave(nameof(Tags))]
[CascadeDelete(nameof(Tags))]
public class Project : BaseEntity
{
    [SugarColumn(Length = 50)]
    public string Name { get; set; }

    [Navigate(NavigateType.OneToOne, nameof(ProjectCharter.ProjectId))]
    [CascadeSave]
    [CascadeDelete]
    public ProjectCharter? Charter { get; set; }

    /// <summary>
    /// Tasks are the ProjectTask rows whose ProjectId equals this project's Id.
    /// </summary>
    [Navigate(NavigateType.OneToMany, nameof(ProjectTask.ProjectId))]
    [CascadeSave]
    [CascadeDelete]
    public List<ProjectTask>? Tasks { get; set; }

    /// <summary>
    /// Many-to-many through ProjectTag, where ProjectId points to the project and TagId to the tag.
    /// Its cascade comes from the class-level CascadeSave and CascadeDelete attributes that name
    /// Tags.
    /// </summary>
    [Navigate(typeof(ProjectTag), nameof(ProjectTag.ProjectId), nameof(ProjectTag.TagId))]
    public List<Tag>? Tags { get; set; }
}

/// <summary>项目的章程。</summary>
[SugarTable("ex_project_charter")]
public class ProjectCharter : BaseEntity
{
    [SugarColumn(ColumnName = "project_id")]
    public long ProjectId { get; set; }

    [SugarColumn(Length = 200)]
    public string Text { get; set; }
}

/// <summary>项目的任务。</summary>
[SugarTable("ex_project_task")]
public class ProjectTask : BaseEntity
{
    [SugarColumn(ColumnName = "project_id")]
    public long ProjectId { get; set; }

    [SugarColumn(Length = 50)]
    public string Title { get; set; }

    [SugarColumn]
    public int Priority { get; set; }
}

/// <summary>标签。</summary>
[SugarTable("ex_tag")]
public class Tag : BaseEntity
{
    [SugarColumn(Length = 50)]
    public string Name { get; set; }
}

/// <summary>项目与标签的关联。</summary>
[SugarTable("ex_project_tag")]
public class ProjectTag : BaseEntity
{
    /// <summary>
    /// Holds the Id of the linked Project.
    /// </summary>
    [SugarColumn(ColumnName = "project_id")]
    public long ProjectId { get; set; }

    /// <summary>
    /// Holds the Id of the linked Tag.
    /// </summary>
    [SugarColumn(ColumnName = "tag_id")]
    public long TagId { get; set; }
}
