/*
 * Runs the dataview fluent API, the interaction context, the field helpers and the navigation
 * helpers against the shared example host's database. Each test builds a 12-character suffix with
 * U() and puts it into the names or codes it writes, then reads back only rows that carry that
 * suffix or a key it was just given. Rows written by other tests or earlier runs therefore do not
 * affect the assertions. Add, Rows and One each read host.Db, which opens a new container scope on
 * every access, so each helper call uses its own client. The nested classes map extra shapes onto
 * ex_category, ex_project and fl_snowflake.
 */
using System.Linq.Expressions;
using System.Reflection;
using BelraNo.Database;
using BelraNo.Database.Dataview.Extentions;
using BelraNo.Dataview;
using BelraNo.Dataview.Extentions;
using BelraNo.Dataview.Options;
using Example.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SqlSugar;
using Row = System.Collections.Generic.Dictionary<string, object>;

namespace BelraNo.Tests;

/// <summary>The dataview fluent API, the interaction context, the field helpers and the navigation helpers.</summary>
[Collection(ExampleHostCollection.Name)]
public class FluentApiTests
{
    /// <summary>
    /// Maps fl_snowflake, the table the constructor creates with only id and name columns.
    /// </summary>
    [SugarTable("fl_snowflake")]
    public class FlSnow : IDataEntity
    {
        /// <summary>
        /// IsIdentity = false means no identity value is read back after an insert, so Save has to
        /// supply the key; the cascade test saves one of these and reads it back by the returned
        /// id.
        /// </summary>
        [SugarColumn(IsPrimaryKey = true, IsIdentity = false)] public long Id { get; set; }
        public long? Creator { get; set; }
        public long? Modifier { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
        [SugarColumn] public string Name { get; set; }
    }

    /// <summary>ex_category with a child list and a parent reference.</summary>
    [SugarTable("ex_category")]
    public class FlNode : BaseEntity
    {
        [SugarColumn] public long ParentId { get; set; }
        [SugarColumn(Length = 50)] public string Name { get; set; }
        /// <summary>
        /// Children are the ex_category rows whose ParentId equals this row's Id; the
        /// auto-navigation test loads them two levels deep.
        /// </summary>
        [Navigate(NavigateType.OneToMany, nameof(ParentId))] public List<FlNode> Kids { get; set; }
        /// <summary>
        /// The auto-navigation test expects a loaded child's Parent to be the root row.
        /// </summary>
        [Navigate(NavigateType.OneToOne, nameof(Id), nameof(ParentId))] public FlNode Parent { get; set; }
    }

    /// <summary>ex_project with a cascading many-to-many.</summary>
    [SugarTable("ex_project")]
    public class FlProject : BaseEntity
    {
        [SugarColumn] public string Name { get; set; }
        /// <summary>
        /// Links run through ProjectTag rows (ProjectId, TagId). CascadeSave and CascadeDelete make
        /// Save add and drop link rows and make the delete remove them; the storage and
        /// many-to-many tests check both.
        /// </summary>
        [Navigate(typeof(ProjectTag), nameof(ProjectTag.ProjectId), nameof(ProjectTag.TagId)), CascadeSave, CascadeDelete]
        public List<Tag> Tags { get; set; }
    }

    private readonly ExampleHost host;

    /// <summary>
    /// xUnit builds a new instance for every test, so the CREATE TABLE IF NOT EXISTS runs before
    /// each test and does nothing once the table exists.
    /// </summary>
    public FluentApiTests(ExampleHost host)
    {
        this.host = host;
        // Not auto-increment, so only a snowflake id fills the key.
        ExampleHost.Sql("CREATE TABLE IF NOT EXISTS fl_snowflake (id BIGINT PRIMARY KEY, name VARCHAR(40))");
    }

    /// <summary>
    /// The first 12 hex characters of a new GUID, used as the per-test tag, for example in names
    /// such as "a" + u or codes such as u + "1".
    /// </summary>
    private static string U() => Guid.NewGuid().ToString("N")[..12];
    /// <summary>
    /// Inserts through the app's client and returns the database-generated key as a long, so it
    /// only suits entities whose key is auto-increment.
    /// </summary>
    private Task<long> Add<T>(T row) where T : class, new() => host.Db.Insertable(row).ExecuteReturnBigIdentityAsync();
    private Task<List<T>> Rows<T>(Expression<Func<T, bool>> where) => host.Db.Queryable<T>().Where(where).ToListAsync();
    /// <summary>
    /// Single throws unless exactly one row matches, which makes every One call an assertion too.
    /// </summary>
    private async Task<T> One<T>(Expression<Func<T, bool>> where) => (await Rows(where)).Single();

    [Fact]
    public async Task DataviewQueryable_JoinsFiltersOrdersGroupsAndPages()
    {
        // Three employees go into a new department: a is 30, and b and c are both 20.
        var (db, u) = (host.Db, U());
        var deptId = await Add(new Department { Name = "D" + u, Code = u });
        foreach (var (name, age) in new[] { ("a", 30), ("b", 20), ("c", 20) })
            await Add(new Employee { Name = name + u, Age = age, DeptId = deptId, Remark = "r" });
        DataviewQueryable<Employee> Q() => db.DataviewQueryable<Employee>().Where(e => e.DeptId == deptId);

        // Sorting by age first and then by name puts the two 20-year-olds, b and c, before a.
        // DeptName is filled by the join, and Remark comes back null because it is Employee's
        // query ignore (see the field-helper test).
        var rows = await Q().OrderBy(e => e.Age).OrderBy("Name").ToListAsync();
        Assert.Equal(new[] { "b", "c", "a" }, rows.Select(r => r.Name[..1]));
        Assert.All(rows, r => Assert.Equal(("D" + u, null), (r.DeptName, r.Remark)));

        // A condition list can filter on DeptName, a joined column, by its field name rather than
        // by an expression.
        var byDept = new List<IConditionalModel> { new ConditionalModel { FieldName = "DeptName", FieldValue = "D" + u } };
        // WhereIF(false) drops the Age > 100 filter and WhereIF(true) keeps Age < 25, which leaves
        // b and c. Descending by name gives c, b, and Skip(1).Take(1) leaves only b.
        var young = await db.DataviewQueryable<Employee>().Where(byDept).WhereIF(false, e => e.Age > 100).WhereIF(true, e => e.Age < 25)
            .OrderByDescending(e => e.Name).Skip(1).Take(1).ToListAsync();
        Assert.Equal("b" + u, Assert.Single(young).Name);

        // ToPageListAsync writes the total row count of the unpaged query into this RefAsync.
        RefAsync<int> total = 0;
        // Descending by name gives c, b, a. Page 2 with a page size of 2 therefore holds only a,
        // while the total is still 3.
        var page = await Q().OrderBy("Name", OrderByType.Desc).ToPageListAsync(2, 2, total);
        Assert.Equal((3, "a" + u), (total.Value, Assert.Single(page).Name));

        // Grouping by age leaves the distinct ages 20 and 30, which makes two rows.
        Assert.Equal(2, (await Q().GroupBy(e => e.Age).Distinct().ToListAsync()).Count);
        // The Having clause keeps only the group for age 30.
        Assert.Equal(30, Assert.Single(await Q().GroupBy("Age").Having(e => e.Age > 25).ToListAsync()).Age);
    }

    [Fact]
    public async Task DataviewQueryable_TreeTypeNests_PageStaysFlat()
    {
        var (db, u) = (host.Db, U());
        // A root category and one child under it; the query below selects both rows.
        var root = await Add(new Category { Name = "r" + u });
        await Add(new Category { Name = "c" + u, ParentId = root });
        DataviewQueryable<Category> Q() => db.DataviewQueryable<Category>().Where(c => c.Id == root || c.ParentId == root);

        // For Category, ToListAsync nests the child under its root's Children, so the top level
        // holds a single entry.
        var tree = await Q().ToListAsync();
        Assert.Equal("c" + u, Assert.Single(Assert.Single(tree).Children).Name);

        RefAsync<int> total = 0;
        // Paging does not nest: both rows come back side by side, and the total counts both.
        var flat = await Q().ToPageListAsync(1, 10, total);
        Assert.Equal((2, 2), (flat.Count, total.Value));
    }

    [Fact]
    public async Task DataviewStorageable_SavesEntities_IdentitySnowflakeAndCascade()
    {
        var (db, u) = (host.Db, U());
        // The project has a one-to-one charter and two tasks. The second task sets no Priority, so
        // it is read back as 0.
        var project = new Project { Name = u, Charter = new() { Text = "ch" }, Tasks = [new() { Title = "a", Priority = 2 }, new() { Title = "b" }] };
        // Save returns the new project's id and writes the charter and the tasks with that
        // ProjectId.
        var id = await db.DataviewStorageable<Project>().Save(project);
        Assert.Equal("ch", (await One<ProjectCharter>(c => c.ProjectId == id)).Text);
        var tasks = (await Rows<ProjectTask>(t => t.ProjectId == id)).OrderBy(t => t.Title).ToList();
        Assert.Equal(new[] { ("a", 2), ("b", 0) }, tasks.Select(t => (t.Title, t.Priority)));

        // The second save passes the loaded task "a" with a new title and a new task "c". It
        // leaves out "b", which is then gone, so the project holds exactly a2 and c.
        tasks[0].Title = "a2";
        project.Tasks = [tasks[0], new() { Title = "c" }];
        await db.DataviewStorageable<Project>().Save(project);
        Assert.Equal(new[] { "a2", "c" }, (await Rows<ProjectTask>(t => t.ProjectId == id)).Select(t => t.Title).OrderBy(t => t));

        // A tag left out of the list loses its link; a new one gets one.
        var m2m = new FlProject { Name = u, Tags = [new() { Name = "g5" }, new() { Name = "g6" }] };
        // Saving a new FlProject inserts both tags and their two link rows and sets m2m.Id, which
        // the queries below use.
        await db.DataviewStorageable<FlProject>().Save(m2m);
        var links = await Rows<ProjectTag>(l => l.ProjectId == m2m.Id);
        // The first link's tag is kept as a loaded row and a new tag g7 is added, so the second
        // tag's link must disappear.
        m2m.Tags = [await One<Tag>(t => t.Id == links[0].TagId), new() { Name = "g7" }];
        await db.DataviewStorageable<FlProject>().Save(m2m);
        var linked = (await Rows<ProjectTag>(l => l.ProjectId == m2m.Id)).Select(l => l.TagId).ToList();
        Assert.Equal(2, linked.Count);
        Assert.Contains(links[0].TagId, linked);
        Assert.DoesNotContain(links[1].TagId, linked);

        // Saving an empty task list removes every task of the project.
        project.Tasks = [];
        await db.DataviewStorageable<Project>().Save(project);
        Assert.Empty(await Rows<ProjectTask>(t => t.ProjectId == id));

        // FlSnow has no identity column, so the id Save returns is the key it generated and wrote
        // itself.
        var snowId = await db.DataviewStorageable<FlSnow>().Save(new FlSnow { Name = u });
        Assert.Equal(u, (await One<FlSnow>(s => s.Id == snowId)).Name);
    }

    [Fact]
    public async Task DataviewStorageable_DictionaryWritesOnlyGivenKeys_EntityWritesAllButIgnored()
    {
        var (db, u) = (host.Db, U());
        // With no Id key the dictionary is inserted. Its keys are lower-case here and are still
        // matched to the columns.
        var id = await db.DataviewStorageable<Employee>().Save(new Row { ["name"] = u, ["age"] = 41, ["email"] = "e@x" });
        // With an Id key the dictionary updates only the keys it holds, so Age 41 and Email e@x
        // stay as they were.
        await db.DataviewStorageable<Employee>().Save(new Row { ["Id"] = id, ["Name"] = u + "d" });
        var row = await One<Employee>(e => e.Id == id);
        Assert.Equal((u + "d", 41, "e@x"), (row.Name, row.Age, row.Email));

        // Each dictionary of a list writes its own keys.
        var ids = await db.DataviewStorageable<Employee>().Save(new Row[] { new() { ["Name"] = u + "h1", ["Age"] = 50 }, new() { ["Name"] = u + "h2", ["Age"] = 51, ["Email"] = "h2@x" } });
        // The ids come back in input order. h2 keeps its own Email and Age even though the first
        // dictionary has no Email key.
        var h2 = await One<Employee>(e => e.Id == ids[1]);
        Assert.Equal((51, "h2@x"), (h2.Age, h2.Email));

        // An entity writes every mapped column except the ignored ones. The unset Email is written
        // as null, while Age keeps 41 instead of taking 1.
        await db.DataviewStorageable<Employee>().IgnoreColumns(nameof(Employee.Age)).Save(new Employee { Id = id, Name = u + "e", Age = 1 });
        row = await One<Employee>(e => e.Id == id);
        Assert.Equal((u + "e", 41, null), (row.Name, row.Age, row.Email));
    }

    [Fact]
    public async Task UseTransactionSave_CommitsAllOrNothing()
    {
        var (db, u) = (host.Db, U());
        // Both helpers give codes of the form u + c, so "a" repeats the code saved by the first
        // batch.
        Department D(string c) => new() { Name = c, Code = u + c };
        // The dictionary form carries Version explicitly as 0L.
        Row R(string c) => new() { ["Name"] = c, ["Code"] = u + c, ["Version"] = 0L };
        DataviewStorageable<Department> S() => db.DataviewStorageable<Department>();
        var ids = await S().UseTransactionSave([D("a"), D("b")]);
        Assert.Equal(2, (await Rows<Department>(d => ids.Contains(d.Id))).Count);

        // Each batch repeats the existing code "a" after a fresh row and is expected to throw, in
        // both the entity form and the dictionary form.
        await Assert.ThrowsAnyAsync<Exception>(() => S().UseTransactionSave([D("c"), D("a")]));
        await Assert.ThrowsAnyAsync<Exception>(() => S().UseTransactionSave([R("f"), R("a")]));
        // Neither c nor f was kept: the row written before the failing one was rolled back with
        // it.
        Assert.Empty(await Rows<Department>(d => d.Code == u + "c" || d.Code == u + "f"));
    }

    [Fact]
    public async Task DataviewStorageable_UpdateChecksVersion_WhenSettingsAsk()
    {
        var (db, u) = (host.Db, U());
        // CurrentValue is the shared settings object the app reads, so changing it changes
        // behaviour for the whole host. The finally block restores it, and tests in this
        // collection run one at a time.
        var settings = host.Services.GetRequiredService<IOptionsMonitor<DataviewSettingsOptions>>().CurrentValue;
        var dept = new Department { Name = "v", Code = u };
        Task<long> Save(Department d) => db.DataviewStorageable<Department>().Save(d);
        async Task<string> Name() => (await One<Department>(d => d.Id == dept.Id)).Name;
        await Save(dept);
        // The stale copy carries the Version the department had right after its first save.
        var stale = new Department { Id = dept.Id, Name = "stale", Code = u, Version = dept.Version };
        settings.SaveApiIsEnableUpdateVersionValidation = true;
        try
        {
            dept.Name = "v2";
            // This save changes the stored version, so with validation on the stale copy no longer
            // matches and is refused. The name stays v2.
            await Save(dept);
            await Assert.ThrowsAsync<DataviewStorageableException>(() => Save(stale));
            Assert.Equal("v2", await Name());
        }
        finally { settings.SaveApiIsEnableUpdateVersionValidation = false; }
        // With validation off, the stale version is not checked and the stale name overwrites v2.
        await Save(stale);
        Assert.Equal("stale", await Name());
    }

    [Fact]
    public async Task DataviewDeleteable_CascadesAndDeletesLogically()
    {
        var (db, u) = (host.Db, U());
        var noteId = await Add(new Note { Content = u });
        // Deleting a Note is logical: the row is still returned by DataviewQueryable, with
        // IsDelete set to 1.
        Assert.True(await db.DataviewDeleteable<Note>().ExecuteCommandById(noteId));
        Assert.Equal(1, Assert.Single(await db.DataviewQueryable<Note>().Where(n => n.Id == noteId).ToListAsync()).IsDelete);

        var projectId = await Add(new Project { Name = u });
        await Add(new ProjectTask { ProjectId = projectId, Title = "a" });
        // Deleting a Project also deletes its tasks; neither the project nor its tasks are found
        // afterwards.
        Assert.True(await db.DataviewDeleteable<Project>().ExecuteCommandById(projectId));
        Assert.Empty(await Rows<Project>(p => p.Id == projectId));
        Assert.Empty(await Rows<ProjectTask>(t => t.ProjectId == projectId));

        // Calling ExecuteCommandById with no ids throws ArgumentNullException.
        await Assert.ThrowsAsync<ArgumentNullException>(() => db.DataviewDeleteable<Project>().ExecuteCommandById());
    }

    [Fact]
    public async Task InteractionContext_StorageableInsertsNewAndUpdatesExisting()
    {
        var (db, u) = (host.Db, U());
        // The context wraps the given client. Its Storageable calls run synchronously and return
        // the saved ids.
        var context = new DataviewInteractionContext<Department>(db);
        var first = context.Storageable(new Department { Name = "one", Code = u + "1" });
        var existing = await One<Department>(d => d.Id == first);
        existing.Name = "one2";

        // The list holds the updated row first and a new row second. The test expects the updated
        // row's id at index 1, after the inserted row's id.
        var ids = context.Storageable(new List<Department> { existing, new() { Name = "two", Code = u + "2" } });
        Assert.Equal((2, first), (ids.Count, ids[1]));
        var rows = (await context.Queryable().Where(d => ids.Contains(d.Id)).ToListAsync()).ToDictionary(d => d.Id, d => d.Name);
        Assert.Equal(("two", "one2"), (rows[ids[0]], rows[first]));
    }

    [Fact]
    public void FieldHelpers_HonourNavigateIgnoreJoinColumnAndQueryIgnores()
    {
        // N reduces a list of fields to their property names.
        static string[] N(IEnumerable<PropertyInfo> fields) => fields.Select(f => f.Name).ToArray();
        // Remark is Employee's only query ignore.
        Assert.Equal(new[] { "Remark" }, DataviewResolverHelper.GetQueryIgnores(typeof(Employee)));

        // Query fields include the joined DeptName and leave out Remark.
        var query = N(DataviewResolverHelper.GetQueryFields<Employee>());
        Assert.True(query.Contains("DeptName") && !query.Contains("Remark"));
        // Passing a name list replaces the default ignores, so Remark comes back.
        Assert.Contains("Remark", N(DataviewResolverHelper.GetQueryFields<Employee>("Age")));
        // Query fields leave out navigation lists such as Tasks and Children, while table fields
        // keep Tasks but drop Remark.
        Assert.DoesNotContain("Tasks", N(DataviewResolverHelper.GetQueryFields<Project>()));
        Assert.DoesNotContain("Children", N(DataviewResolverHelper.GetQueryFields<Category>()));
        Assert.Contains("Tasks", N(DataviewResolverHelper.GetTableFields<Project>()));
        Assert.DoesNotContain("Remark", N(DataviewResolverHelper.GetTableFields<Employee>()));

        // GetTableQueryFields agrees with GetQueryFields here: it has DeptName but not Remark, and
        // it has Tasks but not Children.
        var table = N(DataviewHelper.GetTableQueryFields(typeof(Employee)));
        Assert.True(table.Contains("DeptName") && !table.Contains("Remark"));
        Assert.Contains("Tasks", N(DataviewHelper.GetTableQueryFields(typeof(Project))));
        Assert.DoesNotContain("Children", N(DataviewHelper.GetTableQueryFields(typeof(Category))));
        // Form fields are the reverse: they include Remark and exclude the joined DeptName.
        var form = N(DataviewHelper.GetFormFields(typeof(Employee)));
        Assert.True(form.Contains("Remark") && !form.Contains("DeptName"));
    }

    [Fact]
    public async Task ManyToManyCascades_AutoNavigationQueryableLoadsNestedPaths()
    {
        var (db, u) = (host.Db, U());
        // FlProject and Project map the same ex_project table, so a project saved with tags is
        // read back through Project's navigations.
        var m2m = new FlProject { Name = u, Tags = [new() { Name = "a" }, new() { Name = "b" }] };
        await db.DataviewStorageable<FlProject>().Save(m2m);
        await Add(new ProjectTask { ProjectId = m2m.Id, Title = "t" });
        // DataviewQueryable<Project> loads both the Tasks and the Tags navigation without being
        // asked.
        var project = Assert.Single(await db.DataviewQueryable<Project>().Where(p => p.Id == m2m.Id).ToListAsync());
        Assert.Equal(("t", 2), (Assert.Single(project.Tasks).Title, project.Tags.Count));
        // Saving again with the loaded tags, which already have ids, keeps exactly two link rows
        // and adds no duplicates.
        m2m.Tags = project.Tags;
        await db.DataviewStorageable<FlProject>().Save(m2m);
        Assert.Equal(2, (await Rows<ProjectTag>(l => l.ProjectId == m2m.Id)).Count);
        // The cascading delete removes the link rows as well.
        await db.DataviewDeleteable<FlProject>().ExecuteCommandById(m2m.Id);
        Assert.Empty(await Rows<ProjectTag>(l => l.ProjectId == m2m.Id));

        // A three-level chain in ex_category: a root, a kid under the root, and a grandchild under
        // the kid.
        var root = await Add(new FlNode { Name = "r" + u });
        var kid = await Add(new FlNode { Name = "k" + u, ParentId = root });
        await Add(new FlNode { Name = "g" + u, ParentId = kid });
        // AutoNavigationQueryable fills Kids two levels down and the child's Parent.
        var node = Assert.Single(await db.Queryable<FlNode>().AutoNavigationQueryable().Where(n => n.Id == root).ToListAsync());
        var child = Assert.Single(node.Kids);
        Assert.Equal(("g" + u, root), (Assert.Single(child.Kids).Name, child.Parent.Id));
    }

    [Fact]
    public void AutoNavigation_IncludesEveryPathWithItsOptions()
    {
        var db = host.Db;
        // Paths joins the property names of each included path with dots, for example
        // "Kids.Parent".
        static string[] Paths(NavMethodInfo info) => info.IncludedPaths.Select(p => string.Join(".", p.Select(s => s.PropertyName))).ToArray();
        var insertOptions = new InsertNavOptions();
        // Options are given only for Tasks. The included paths must equal every Navigate property
        // of Project, one per property.
        var insert = db.InsertNav(new Project()).AutoNavigation(new() { ["Tasks"] = insertOptions });
        var navs = typeof(Project).GetProperties().Where(p => p.IsDefined(typeof(Navigate))).Select(p => p.Name).ToArray();
        Assert.Equal(navs, Paths(insert));
        // Only the Tasks path's first step carries insertOptions; every other path's first step
        // has null.
        Assert.All(insert.IncludedPaths, p => Assert.Equal(p[0].PropertyName == "Tasks" ? insertOptions : null, p[0].Options));

        var deleteOptions = new DeleteNavOptions();
        // On the self-referencing FlNode the paths recurse through Kids and Parent, at least as
        // deep as five steps. Options keyed by "Kids.Parent" go only on the Parent step of that
        // path.
        var delete = db.DeleteNav(new FlNode()).AutoNavigation(new() { ["Kids.Parent"] = deleteOptions });
        Assert.Contains("Kids.Parent.Kids.Kids.Kids", Paths(delete));
        var path = delete.IncludedPaths.First(p => p[1].PropertyName == "Parent");
        // On the first path whose second step is Parent, the steps carry null, deleteOptions and
        // null.
        Assert.Equal(new object[] { null, deleteOptions, null }, path.Take(3).Select(s => s.Options));
    }
}
