/*
 * Runs the generic data service provider against the shared example host's database: JSON
 * conditions with ordering and paging, cascade save and delete over related entities, partial
 * saves from a dictionary, logical delete, and save failures from duplicate keys and stale
 * versions. Each test instance draws a random eight-character tag and puts it into the names it
 * writes. Employees always adds a name-like-tag clause, so rows left in the shared database by
 * other tests or runs stay out of the results. Providers come from a new DI scope on each call.
 */
using BelraNo.Database;
using BelraNo.Dataview;
using BelraNo.Dataview.Options;
using BelraNo.Dataview.Service;
using Example.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SqlSugar;
using Xunit;

namespace BelraNo.Tests;

[Collection(ExampleHostCollection.Name)]
public class DataServiceTests(ExampleHost host)
{
    /// <summary>
    /// The 'N' format drops the dashes, so the tag is eight hex digits. Every value a test must
    /// find again carries it.
    /// </summary>
    private readonly string tag = Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// A fresh scope per call, so scoped dependencies are not shared between operations within one
    /// test.
    /// </summary>
    private IDataServiceProvider<T> Provider<T>() where T : class, IDataEntity, new() =>
        host.Services.CreateScope().ServiceProvider.GetRequiredService<IDataServiceProvider<T>>();

    /// <summary>Names of this test's employees matching the condition, and the total.</summary>
    private async Task<(string Names, int Total)> Employees(string condition, string order = "[{\"f\":\"age\"}]", int pn = 1, int pc = 100)
    {
        // The JSON becomes [tagClause, "and", condition], and condition may itself be a bracketed
        // group, as in the or-test. Doubled braces in the interpolated string yield literal JSON
        // braces.
        var context = new DataServiceQueryContext
        {
            Condition = QueryConditionGroup.Parse($"[{{\"f\":\"name\",\"o\":\"like\",\"v\":\"{tag}\"}},\"and\",{condition}]"),
            OrderBy = OrderByCondition.Parse(order), PageNo = pn, PageRecCount = pc
        };
        // SelectList fills context.TotalRecCount, which is read after the await. It counts all
        // matches, not just the returned page.
        var rows = await Provider<Employee>().SelectList(context);
        // Each name is one letter plus the tag. Joining the first characters in result order gives
        // a string such as "ACD" that encodes both which rows matched and their order.
        return (string.Concat(rows.Select(e => e.Name[0])), context.TotalRecCount);
    }

    [Fact]
    public async Task Conditions_with_every_operator_order_and_paging_with_total()
    {
        // Employees A to D are aged 10, 20, 30 and 40 ('A' + index). Only D (age 40) has a null
        // email, which the null-comparison checks rely on.
        await Provider<Employee>().SaveData(new[] { 10, 20, 30, 40 }.Select((age, i) =>
            new Employee { Name = (char)('A' + i) + tag, Age = age, Email = age == 40 ? null : "e" }));
        // There is no "o" key here, and only B is returned, so the operator defaults to equality.
        Assert.Equal("B", (await Employees("{\"f\":\"age\",\"v\":20}")).Names);
        Assert.Equal("ACD", (await Employees("{\"f\":\"age\",\"o\":\"!=\",\"v\":20}")).Names);
        Assert.Equal("CD", (await Employees("{\"f\":\"age\",\"o\":\">\",\"v\":20}")).Names);
        Assert.Equal("BCD", (await Employees("{\"f\":\"age\",\"o\":\">=\",\"v\":20}")).Names);
        Assert.Equal("A", (await Employees("{\"f\":\"age\",\"o\":\"<\",\"v\":20}")).Names);
        Assert.Equal("AB", (await Employees("{\"f\":\"age\",\"o\":\"<=\",\"v\":20}")).Names);
        // "in" takes a JSON array: 10 and 30 select A and C, and "not in" leaves B and D.
        Assert.Equal("AC", (await Employees("{\"f\":\"age\",\"o\":\"in\",\"v\":[10,30]}")).Names);
        Assert.Equal("BD", (await Employees("{\"f\":\"age\",\"o\":\"not in\",\"v\":[10,30]}")).Names);
        // Equality with a null value returns D, the row whose email is null, and != null returns
        // the other three.
        Assert.Equal("D", (await Employees("{\"f\":\"email\",\"o\":\"=\",\"v\":null}")).Names);
        Assert.Equal("ABC", (await Employees("{\"f\":\"email\",\"o\":\"!=\",\"v\":null}")).Names);
        Assert.Equal("AD", (await Employees("[{\"f\":\"age\",\"v\":10},\"or\",{\"f\":\"age\",\"v\":40}]")).Names);
        // Only B's name starts with B, so likeleft treats the value as a prefix here. Likeright
        // with the full name A+tag matches A alone.
        Assert.Equal("B", (await Employees($"{{\"f\":\"name\",\"o\":\"likeleft\",\"v\":\"B\"}}")).Names);
        Assert.Equal("A", (await Employees($"{{\"f\":\"name\",\"o\":\"likeright\",\"v\":\"A{tag}\"}}")).Names);
        Assert.Equal("ABD", (await Employees($"{{\"f\":\"name\",\"o\":\"not like\",\"v\":\"C{tag}\"}}")).Names);
        // Ages sorted descending give D, C on page 1 and B, A on page 2 (page size 2), so the
        // names read "BA". The total is still 4 because every age is above 0.
        Assert.Equal(("BA", 4), await Employees("{\"f\":\"age\",\"o\":\">\",\"v\":0}", "[{\"f\":\"age\",\"n\":\"desc\"}]", 2, 2));
    }

    [Fact]
    public async Task Cascade_save_writes_one_to_one_one_to_many_and_links_removes_dropped_ones_and_cascade_delete_clears_them()
    {
        // A project with a one-to-one charter, two one-to-many tasks (t2 left at priority 0) and
        // two tags joined through link rows.
        var project = new Project
        {
            Name = "P" + tag,
            Charter = new ProjectCharter { Text = "c" },
            Tasks = [new ProjectTask { Title = "t1", Priority = 3 }, new ProjectTask { Title = "t2" }],
            Tags = [new Tag { Name = "g1" + tag }, new Tag { Name = "g2" + tag }],
        };
        // One SaveData on the root writes the related rows too. The children are then read
        // straight through the database client, without the provider, using the returned key.
        var id = await Provider<Project>().SaveData(project);
        var tasks = await host.Db.Queryable<ProjectTask>().Where(t => t.ProjectId == id).ToListAsync();
        var links = await host.Db.Queryable<ProjectTag>().Where(l => l.ProjectId == id).ToListAsync();
        // Order() sorts the priorities so the read order does not matter: t2 has 0 and t1 has 3.
        Assert.Equal(new[] { 0, 3 }, tasks.Select(t => t.Priority).Order());
        Assert.Equal(2, links.Count);
        Assert.Single(await host.Db.Queryable<ProjectCharter>().Where(c => c.ProjectId == id).ToListAsync());

        // Saved again with one task and one tag: the other task and link go.
        var kept = (await host.Db.Queryable<Tag>().Where(t => t.Id == links[0].TagId).ToListAsync()).Single();
        // The same Id makes this an update. tasks[0] and kept are rows read back from the
        // database, so they carry their stored ids, and the two checks below expect exactly those
        // ids to survive.
        await Provider<Project>().SaveData(new Project { Id = id, Name = "P" + tag, Tasks = [tasks[0]], Tags = [kept] });
        Assert.Equal(tasks[0].Id, (await host.Db.Queryable<ProjectTask>().Where(t => t.ProjectId == id).ToListAsync()).Single().Id);
        Assert.Equal(kept.Id, (await host.Db.Queryable<ProjectTag>().Where(l => l.ProjectId == id).ToListAsync()).Single().TagId);

        // DeleteByRecId takes the key as a string and returns true. The four checks that follow
        // show the delete also reaches the tasks, tag links and charter.
        Assert.True(await Provider<Project>().DeleteByRecId(id.ToString()));
        Assert.Empty(await host.Db.Queryable<ProjectTask>().Where(t => t.ProjectId == id).ToListAsync());
        Assert.Empty(await host.Db.Queryable<ProjectTag>().Where(l => l.ProjectId == id).ToListAsync());
        Assert.Empty(await host.Db.Queryable<ProjectCharter>().Where(c => c.ProjectId == id).ToListAsync());
        Assert.Empty(await host.Db.Queryable<Project>().Where(p => p.Id == id).ToListAsync());
    }

    [Fact]
    public async Task Dictionary_save_writes_only_the_keys_given()
    {
        var id = await Provider<Employee>().SaveData(new Employee { Name = "K" + tag, Age = 33, Email = "kept" });
        // The dictionary holds only id and age, with column-style lower-case keys. The same id
        // comes back, and the read shows that name and the "kept" email are untouched while age
        // goes from 33 to 34.
        Assert.Equal(id, await Provider<Employee>().SaveData(new Dictionary<string, object> { ["id"] = id, ["age"] = 34 }));
        var row = (await host.Db.Queryable<Employee>().Where(e => e.Id == id).ToListAsync()).Single();
        Assert.Equal(("K" + tag, 34, "kept"), (row.Name, row.Age, row.Email));
    }

    [Fact]
    public async Task Logical_delete_only_flags_the_row_and_hides_it_from_later_queries()
    {
        var id = await Provider<Note>().SaveData(new Note { Content = "N" + tag });
        // Returns true although the row stays in the table.
        Assert.True(await Provider<Note>().DeleteByRecId(id.ToString()));
        var context = new DataServiceQueryContext { Condition = QueryConditionGroup.Parse($"[{{\"f\":\"id\",\"v\":{id}}}]") };
        // SelectList applies the logical-delete filter, so a query by this exact id comes back
        // empty.
        Assert.Empty(await Provider<Note>().SelectList(context));
        // With that filter cleared on the raw client, the row is still there with IsDelete 1.
        Assert.Equal(1, (await host.Db.Queryable<Note>().ClearFilter<ILogicDeletedFilter>().Where(n => n.Id == id).ToListAsync()).Single().IsDelete);
    }

    [Fact]
    public async Task Duplicate_key_and_stale_version_fail_the_save()
    {
        // Code U+tag is stored once. Saving a second department with the same code fails as
        // DataviewStorageableException, and its message is checked.
        await Provider<Department>().SaveData(new Department { Name = "x", Code = "U" + tag });
        var duplicate = await Assert.ThrowsAsync<DataviewStorageableException>(() => Provider<Department>().SaveData(new Department { Name = "y", Code = "U" + tag }));
        Assert.Equal("保存失败！可能存在重复的数据 !", duplicate.Message);

        // IOptions<T>.Value is one cached instance, so flipping the flag affects every provider
        // resolved afterwards. That is why it is reset in finally.
        var settings = host.Services.GetRequiredService<IOptions<DataviewSettingsOptions>>().Value;
        var id = await Provider<Department>().SaveData(new Department { Name = "v", Code = "V" + tag });
        settings.SaveApiIsEnableUpdateVersionValidation = true;
        try
        {
            // Version 0 matches the stored row, so this update succeeds. The identical update
            // after it then holds a stale version and throws.
            await Provider<Department>().SaveData(new Department { Id = id, Name = "v1", Code = "V" + tag, Version = 0 });
            await Assert.ThrowsAsync<DataviewStorageableException>(() => Provider<Department>().SaveData(new Department { Id = id, Name = "v2", Code = "V" + tag, Version = 0 }));
        }
        finally
        {
            settings.SaveApiIsEnableUpdateVersionValidation = false;
        }
        // Without the validation the stale version is written over.
        await Provider<Department>().SaveData(new Department { Id = id, Name = "v3", Code = "V" + tag, Version = 0 });
        Assert.Equal("v3", (await host.Db.Queryable<Department>().Where(d => d.Id == id).ToListAsync()).Single().Name);
    }
}
