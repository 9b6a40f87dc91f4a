using System.Reflection;
using BelraNo.Database;
using BelraNo.Dataview;
using BelraNo.Dataview.Extentions;
using BelraNo.Dataview.Options;
using Example.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SqlSugar;
using Xunit;

namespace BelraNo.Tests;

/// <summary>J7 dataview fluent API, J8 interaction context, J9 field helpers, J16 navigation helpers.</summary>
[Collection(ExampleHostCollection.Name)]
public class FluentApiTests
{
    [SugarTable("fl_snow")]
    public class FlSnow : IDataEntity
    {
        [SugarColumn(IsPrimaryKey = true, IsIdentity = false)] public long Id { get; set; }
        [SugarColumn(IsNullable = true)] public long? Creator { get; set; }
        [SugarColumn(IsNullable = true)] public long? Modifier { get; set; }
        [SugarColumn(IsNullable = true)] public DateTime? CreatedAt { get; set; }
        [SugarColumn(IsNullable = true)] public DateTime? UpdatedAt { get; set; }
        [SugarColumn(Length = 40)] public string Name { get; set; }
    }

    /// <summary>The example's categories with a child list and a parent reference.</summary>
    [SugarTable("ex_category")]
    public class FlNode : BaseEntity
    {
        [SugarColumn] public long ParentId { get; set; }
        [SugarColumn(Length = 50)] public string Name { get; set; }
        [Navigate(NavigateType.OneToMany, nameof(ParentId))] public List<FlNode> Kids { get; set; }
        [Navigate(NavigateType.OneToOne, nameof(Id), nameof(ParentId))] public FlNode Parent { get; set; }
    }

    private readonly ExampleHost host;

    public FluentApiTests(ExampleHost host)
    {
        this.host = host;
        host.Db.CodeFirst.InitTables(typeof(FlSnow));
    }

    private static string U() => Guid.NewGuid().ToString("N")[..12];

    [Fact]
    public async Task DataviewQueryable_JoinsFiltersOrdersGroupsAndPages()
    {
        var db = host.Db;
        var u = U();
        var deptId = await db.Insertable(new Department { Name = "D" + u, Code = u }).ExecuteReturnBigIdentityAsync();
        foreach (var (name, age) in new[] { ("a", 30), ("b", 20), ("c", 20) })
            await db.Insertable(new Employee { Name = name + u, Age = age, DeptId = deptId, Remark = "r" }).ExecuteReturnBigIdentityAsync();

        var rows = await db.DataviewQueryable<Employee>().Where(e => e.DeptId == deptId).OrderBy(e => e.Age).OrderBy("Name").ToListAsync();
        Assert.Equal(new[] { "b", "c", "a" }, rows.Select(r => r.Name[..1]));
        Assert.All(rows, r => Assert.Equal(("D" + u, null), (r.DeptName, r.Remark)));

        var byDept = new List<IConditionalModel> { new ConditionalModel { FieldName = "DeptName", FieldValue = "D" + u, ConditionalType = ConditionalType.Equal } };
        var young = await db.DataviewQueryable<Employee>().Where(byDept).WhereIF(false, e => e.Age > 100).WhereIF(true, e => e.Age < 25)
            .OrderByDescending(e => e.Name).Skip(1).Take(1).ToListAsync();
        Assert.Equal("b" + u, Assert.Single(young).Name);

        RefAsync<int> total = 0;
        var page = await db.DataviewQueryable<Employee>().Where(e => e.DeptId == deptId).OrderBy("Name", OrderByType.Desc).ToPageListAsync(2, 2, total);
        Assert.Equal((3, "a" + u), (total.Value, Assert.Single(page).Name));

        Assert.Equal(2, (await db.DataviewQueryable<Employee>().Where(e => e.DeptId == deptId).GroupBy(e => e.Age).Distinct().ToListAsync()).Count);
        var old = await db.DataviewQueryable<Employee>().Where(e => e.DeptId == deptId).GroupBy("Age").Having(e => e.Age > 25).ToListAsync();
        Assert.Equal(30, Assert.Single(old).Age);
    }

    [Fact]
    public async Task DataviewQueryable_TreeTypeNests_PageStaysFlat()
    {
        var db = host.Db;
        var u = U();
        var root = await db.Insertable(new Category { Name = "r" + u }).ExecuteReturnBigIdentityAsync();
        await db.Insertable(new Category { Name = "c" + u, ParentId = root }).ExecuteReturnBigIdentityAsync();

        var tree = await db.DataviewQueryable<Category>().Where(c => c.Id == root || c.ParentId == root).ToListAsync();
        Assert.Equal("c" + u, Assert.Single(Assert.Single(tree).Children).Name);

        RefAsync<int> total = 0;
        var flat = await db.DataviewQueryable<Category>().Where(c => c.Id == root || c.ParentId == root).ToPageListAsync(1, 10, total);
        Assert.Equal((2, 2), (flat.Count, total.Value));
    }

    [Fact]
    public async Task DataviewStorageable_SavesEntities_IdentitySnowflakeAndCascade()
    {
        var db = host.Db;
        var u = U();
        var project = new Project { Name = u, Tasks = [new() { Title = "a" }, new() { Title = "b" }] };
        var id = await db.DataviewStorageable<Project>().Save(project);
        Assert.Equal(id, project.Id);
        var tasks = await db.Queryable<ProjectTask>().Where(t => t.ProjectId == id).OrderBy(t => t.Title).ToListAsync();
        Assert.Equal(new[] { "a", "b" }, tasks.Select(t => t.Title));

        tasks[0].Title = "a2";
        project.Name = u + "x";
        project.Tasks = [tasks[0], new() { Title = "c" }];
        Assert.Equal(id, await db.DataviewStorageable<Project>().Save(project));
        Assert.Equal(u + "x", (await db.Queryable<Project>().Where(p => p.Id == id).ToListAsync()).Single().Name);
        var titles = (await db.Queryable<ProjectTask>().Where(t => t.ProjectId == id).ToListAsync()).Select(t => t.Title).ToList();
        Assert.Contains("a2", titles);
        Assert.Contains("c", titles);

        project.Tasks = [];
        await db.DataviewStorageable<Project>().Save(project);
        Assert.Empty(await db.Queryable<ProjectTask>().Where(t => t.ProjectId == id).ToListAsync());

        var snowId = await db.DataviewStorageable<FlSnow>().Save(new FlSnow { Name = u });
        Assert.True(snowId > uint.MaxValue);
        Assert.Equal(u, (await db.Queryable<FlSnow>().Where(s => s.Id == snowId).ToListAsync()).Single().Name);
    }

    [Fact]
    public async Task DataviewStorageable_DictionaryWritesOnlyGivenKeys_EntityWritesAllButIgnored()
    {
        var db = host.Db;
        var u = U();
        var id = await db.DataviewStorageable<Employee>().Save(new Dictionary<string, object> { ["name"] = u, ["age"] = 41, ["email"] = "e@x" });
        await db.DataviewStorageable<Employee>().Save(new Dictionary<string, object> { ["Id"] = id, ["Name"] = u + "d" });
        var row = (await db.Queryable<Employee>().Where(e => e.Id == id).ToListAsync()).Single();
        Assert.Equal((u + "d", 41, "e@x"), (row.Name, row.Age, row.Email));

        await db.DataviewStorageable<Employee>().IgnoreColumns(nameof(Employee.Age)).Save(new Employee { Id = id, Name = u + "e", Age = 1 });
        row = (await db.Queryable<Employee>().Where(e => e.Id == id).ToListAsync()).Single();
        Assert.Equal((u + "e", 41, null), (row.Name, row.Age, row.Email));
    }

    [Fact]
    public async Task UseTransactionSave_CommitsAllOrNothing()
    {
        var db = host.Db;
        var u = U();
        var ids = await db.DataviewStorageable<Department>().UseTransactionSave(new[] { new Department { Name = "a", Code = u + "a" }, new Department { Name = "b", Code = u + "b" } });
        Assert.Equal(2, (await db.Queryable<Department>().Where(d => ids.Contains(d.Id)).ToListAsync()).Count);

        await Assert.ThrowsAnyAsync<Exception>(() => db.DataviewStorageable<Department>()
            .UseTransactionSave(new[] { new Department { Name = "c", Code = u + "c" }, new Department { Name = "d", Code = u + "a" } }));
        var dup = await Assert.ThrowsAsync<DataviewStorageableException>(() => db.DataviewStorageable<Department>()
            .UseTransactionSave(new Dictionary<string, object> { ["Name"] = "e", ["Code"] = u + "b" }));
        Assert.Contains("重复", dup.Message);
        await Assert.ThrowsAnyAsync<Exception>(() => db.DataviewStorageable<Department>().UseTransactionSave(new[]
            { new Dictionary<string, object> { ["Name"] = "f", ["Code"] = u + "f" }, new Dictionary<string, object> { ["Name"] = "g", ["Code"] = u + "a" } }));
        Assert.Empty(await db.Queryable<Department>().Where(d => d.Code == u + "c" || d.Code == u + "f").ToListAsync());
    }

    [Fact]
    public async Task DataviewStorageable_UpdateChecksVersion_WhenSettingsAsk()
    {
        var db = host.Db;
        var u = U();
        var settings = host.Services.GetRequiredService<IOptionsMonitor<DataviewSettingsOptions>>().CurrentValue;
        var dept = new Department { Name = "v", Code = u };
        await db.DataviewStorageable<Department>().Save(dept);
        var stale = new Department { Id = dept.Id, Name = "stale", Code = u, Version = dept.Version };
        settings.SaveApiIsEnableUpdateVersionValidation = true;
        try
        {
            dept.Name = "v2";
            await db.DataviewStorageable<Department>().Save(dept);
            await Assert.ThrowsAsync<DataviewStorageableException>(() => db.DataviewStorageable<Department>().Save(stale));
            Assert.Equal("v2", (await db.Queryable<Department>().Where(d => d.Id == dept.Id).ToListAsync()).Single().Name);
        }
        finally
        {
            settings.SaveApiIsEnableUpdateVersionValidation = false;
        }
        await db.DataviewStorageable<Department>().Save(stale);
        Assert.Equal("stale", (await db.Queryable<Department>().Where(d => d.Id == dept.Id).ToListAsync()).Single().Name);
    }

    [Fact]
    public async Task DataviewDeleteable_CascadesAndDeletesLogically()
    {
        var db = host.Db;
        var u = U();
        var noteId = await db.Insertable(new Note { Content = u }).ExecuteReturnBigIdentityAsync();
        Assert.True(await db.DataviewDeleteable<Note>().ExecuteCommandById(noteId));
        Assert.Empty(await db.Queryable<Note>().Where(n => n.Id == noteId).ToListAsync());
        Assert.Equal(1, Assert.Single(await db.DataviewQueryable<Note>().Where(n => n.Id == noteId).ToListAsync()).IsDelete);

        var projectId = await db.Insertable(new Project { Name = u }).ExecuteReturnBigIdentityAsync();
        foreach (var title in new[] { "a", "b" })
            await db.Insertable(new ProjectTask { ProjectId = projectId, Title = title }).ExecuteReturnBigIdentityAsync();
        Assert.True(await db.DataviewDeleteable<Project>().ExecuteCommandById(projectId));
        Assert.Empty(await db.Queryable<Project>().Where(p => p.Id == projectId).ToListAsync());
        Assert.Empty(await db.Queryable<ProjectTask>().Where(t => t.ProjectId == projectId).ToListAsync());

        await Assert.ThrowsAsync<ArgumentNullException>(() => db.DataviewDeleteable<Project>().ExecuteCommandById());
    }

    [Fact]
    public async Task InteractionContext_StorageableInsertsNewAndUpdatesExisting()
    {
        var db = host.Db;
        var u = U();
        var context = new DataviewInteractionContext<Department>(db);
        var first = context.Storageable(new Department { Name = "one", Code = u + "1" });
        var existing = (await context.Queryable().Where(d => d.Id == first).ToListAsync()).Single();
        existing.Name = "one2";

        var ids = context.Storageable(new List<Department> { existing, new() { Name = "two", Code = u + "2" } });
        Assert.Equal(2, ids.Count);
        Assert.Equal(first, ids[1]);
        var rows = (await context.Queryable().Where(d => ids.Contains(d.Id)).ToListAsync()).ToDictionary(d => d.Id, d => d.Name);
        Assert.Equal(("two", "one2"), (rows[ids[0]], rows[first]));
    }

    [Fact]
    public void FieldHelpers_HonourNavigateIgnoreJoinColumnAndQueryIgnores()
    {
        static string[] N(IEnumerable<PropertyInfo> fields) => fields.Select(f => f.Name).ToArray();
        Assert.Equal(new[] { "Remark" }, DataviewResolverHelper.GetQueryIgnores(typeof(Employee)));
        Assert.Equal(N(typeof(Employee).GetProperties()).Order(), N(DataviewResolverHelper.GetAllFields(typeof(Employee))).Order());
        Assert.Equal(N(DataviewResolverHelper.GetAllFields(typeof(Project))), N(DataviewHelper.GetAllFields(typeof(Project))));

        var query = N(DataviewResolverHelper.GetQueryFields<Employee>());
        Assert.Contains("DeptName", query);
        Assert.DoesNotContain("Remark", query);
        Assert.Contains("Remark", N(DataviewResolverHelper.GetQueryFields<Employee>("Age")));
        Assert.DoesNotContain("Tasks", N(DataviewResolverHelper.GetQueryFields<Project>()));
        Assert.DoesNotContain("Children", N(DataviewResolverHelper.GetQueryFields<Category>()));
        Assert.Contains("Tasks", N(DataviewResolverHelper.GetTableFields<Project>()));
        Assert.DoesNotContain("Remark", N(DataviewResolverHelper.GetTableFields<Employee>()));

        var table = N(DataviewHelper.GetTableQueryFields(typeof(Employee)));
        Assert.Contains("DeptName", table);
        Assert.DoesNotContain("Remark", table);
        Assert.Contains("Tasks", N(DataviewHelper.GetTableQueryFields(typeof(Project))));
        Assert.DoesNotContain("Children", N(DataviewHelper.GetTableQueryFields(typeof(Category))));
        var form = N(DataviewHelper.GetFormFields(typeof(Employee)));
        Assert.Contains("Remark", form);
        Assert.DoesNotContain("DeptName", form);
    }

    [Fact]
    public async Task AutoNavigationQueryable_LoadsNavigations_NestedIncluded()
    {
        var db = host.Db;
        var u = U();
        var projectId = await db.Insertable(new Project { Name = u }).ExecuteReturnBigIdentityAsync();
        await db.Insertable(new ProjectTask { ProjectId = projectId, Title = "t" }).ExecuteReturnBigIdentityAsync();
        var tagId = await db.Insertable(new Tag { Name = "g" + u }).ExecuteReturnBigIdentityAsync();
        await db.Insertable(new ProjectTag { ProjectId = projectId, TagId = tagId }).ExecuteReturnBigIdentityAsync();
        var project = Assert.Single(await db.DataviewQueryable<Project>().Where(p => p.Id == projectId).ToListAsync());
        Assert.Equal(("t", "g" + u), (Assert.Single(project.Tasks).Title, Assert.Single(project.Tags).Name));

        var root = await db.Insertable(new FlNode { Name = "r" + u }).ExecuteReturnBigIdentityAsync();
        var kid = await db.Insertable(new FlNode { Name = "k" + u, ParentId = root }).ExecuteReturnBigIdentityAsync();
        await db.Insertable(new FlNode { Name = "g" + u, ParentId = kid }).ExecuteReturnBigIdentityAsync();
        var node = Assert.Single(await db.Queryable<FlNode>().AutoNavigationQueryable().Where(n => n.Id == root).ToListAsync());
        var child = Assert.Single(node.Kids);
        Assert.Equal(("g" + u, root), (Assert.Single(child.Kids).Name, child.Parent.Id));
    }

    [Fact]
    public void AutoNavigation_IncludesEveryPathWithItsOptions()
    {
        var db = host.Db;
        static string[] Paths(NavMethodInfo info) => info.IncludedPaths.Select(p => string.Join(".", p.Select(s => s.PropertyName))).ToArray();
        var insertOptions = new InsertNavOptions { OneToManyIfExistsNoInsert = true };
        var insert = db.InsertNav(new Project()).AutoNavigation(new() { ["Tasks"] = insertOptions });
        Assert.Equal(new[] { "Tasks", "Tags" }, Paths(insert));
        Assert.Equal((insertOptions, null), (insert.IncludedPaths[0][0].Options, insert.IncludedPaths[1][0].Options));
        Assert.Equal(new[] { "Tasks", "Tags" }, Paths(db.UpdateNav(new Project()).AutoNavigation()));

        var deleteOptions = new DeleteNavOptions { ManyToManyIsDeleteA = true };
        var delete = db.DeleteNav(new FlNode()).AutoNavigation(new() { ["Kids.Parent"] = deleteOptions });
        Assert.Contains("Kids.Parent.Kids.Kids.Kids", Paths(delete));
        Assert.Contains("Parent.Parent.Parent.Parent.Parent", Paths(delete));
        var path = delete.IncludedPaths.First(p => p[1].PropertyName == "Parent");
        Assert.Equal(new object[] { null, deleteOptions, null }, path.Take(3).Select(s => s.Options));
    }
}
