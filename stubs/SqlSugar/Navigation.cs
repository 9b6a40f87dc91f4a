// Stand-in for SqlSugar (not served by any registry here): the navigation write tasks.
// They keep the chain of included navigation paths and their options, which is all that the
// library's callers read; running the cascading write itself is not rebuilt here.
namespace SqlSugar;

/// <summary>
/// These option classes carry no settings here, so an options object passed to IncludeByNameString
/// is only stored as the step's Options. SqlSugar's option classes hold flags that change how the
/// cascading write treats each navigation.
/// </summary>
public class InsertNavOptions { }
public class UpdateNavOptions { }
public class DeleteNavOptions { }

/// <summary>One navigation step of an included path, with the options given for it.</summary>
public class NavPathStep
{
    public string PropertyName { get; set; }
    public object Options { get; set; }
}

/// <summary>The chain of included paths: IncludeByNameString starts a path, ThenIncludeByNameString extends the last one.
/// A task's first IncludeByNameString gives a new chain; the later calls are made on that chain.</summary>
public abstract class NavMethodInfo
{
    public List<List<NavPathStep>> IncludedPaths { get; } = new();

    protected void Include(string name, object options)
    {
        IncludedPaths.Add(new List<NavPathStep> { new() { PropertyName = name, Options = options } });
    }

    protected void ThenInclude(string name, object options)
    {
        if (IncludedPaths.Count == 0)
            throw new InvalidOperationException("ThenIncludeByNameString needs an IncludeByNameString before it");
        IncludedPaths[^1].Add(new NavPathStep { PropertyName = name, Options = options });
    }
}

public class InsertNavMethodInfo : NavMethodInfo
{
    public InsertNavMethodInfo IncludeByNameString(string navMemberName) { Include(navMemberName, null); return this; }
    public InsertNavMethodInfo IncludeByNameString(string navMemberName, InsertNavOptions insertNavOptions) { Include(navMemberName, insertNavOptions); return this; }
    public InsertNavMethodInfo ThenIncludeByNameString(string navMemberName) { ThenInclude(navMemberName, null); return this; }
    public InsertNavMethodInfo ThenIncludeByNameString(string navMemberName, InsertNavOptions insertNavOptions) { ThenInclude(navMemberName, insertNavOptions); return this; }
}

public class UpdateNavMethodInfo : NavMethodInfo
{
    public UpdateNavMethodInfo IncludeByNameString(string navMemberName) { Include(navMemberName, null); return this; }
    public UpdateNavMethodInfo IncludeByNameString(string navMemberName, UpdateNavOptions updateNavOptions) { Include(navMemberName, updateNavOptions); return this; }
    public UpdateNavMethodInfo ThenIncludeByNameString(string navMemberName) { ThenInclude(navMemberName, null); return this; }
    public UpdateNavMethodInfo ThenIncludeByNameString(string navMemberName, UpdateNavOptions updateNavOptions) { ThenInclude(navMemberName, updateNavOptions); return this; }
}

public class DeleteNavMethodInfo : NavMethodInfo
{
    public DeleteNavMethodInfo IncludeByNameString(string navMemberName) { Include(navMemberName, null); return this; }
    public DeleteNavMethodInfo IncludeByNameString(string navMemberName, DeleteNavOptions deleteNavOptions) { Include(navMemberName, deleteNavOptions); return this; }
    public DeleteNavMethodInfo ThenIncludeByNameString(string navMemberName) { ThenInclude(navMemberName, null); return this; }
    public DeleteNavMethodInfo ThenIncludeByNameString(string navMemberName, DeleteNavOptions deleteNavOptions) { ThenInclude(navMemberName, deleteNavOptions); return this; }
}

/// <summary>
/// Each of the three task starters offers only the by-name includes. SqlSugar's InsertNav,
/// UpdateNav and DeleteNav tasks also take Include with a lambda that picks the navigation
/// property.
/// </summary>
public class InsertNavTaskInit<Root, T> where Root : class, new() where T : class, new()
{
    internal InsertNavTaskInit(SqlSugarClient context, List<Root> roots) { Context = context; Roots = roots; }
    internal SqlSugarClient Context { get; }
    public List<Root> Roots { get; }
    public InsertNavMethodInfo IncludeByNameString(string navMemberName) => new InsertNavMethodInfo().IncludeByNameString(navMemberName);
    public InsertNavMethodInfo IncludeByNameString(string navMemberName, InsertNavOptions insertNavOptions) => new InsertNavMethodInfo().IncludeByNameString(navMemberName, insertNavOptions);
}

public class UpdateNavTaskInit<Root, T> where Root : class, new() where T : class, new()
{
    internal UpdateNavTaskInit(SqlSugarClient context, List<Root> roots) { Context = context; Roots = roots; }
    internal SqlSugarClient Context { get; }
    public List<Root> Roots { get; }
    public UpdateNavMethodInfo IncludeByNameString(string navMemberName) => new UpdateNavMethodInfo().IncludeByNameString(navMemberName);
    public UpdateNavMethodInfo IncludeByNameString(string navMemberName, UpdateNavOptions updateNavOptions) => new UpdateNavMethodInfo().IncludeByNameString(navMemberName, updateNavOptions);
}

public class DeleteNavTaskInit<Root, T> where Root : class, new() where T : class, new()
{
    internal DeleteNavTaskInit(SqlSugarClient context, List<Root> roots) { Context = context; Roots = roots; }
    internal SqlSugarClient Context { get; }
    public List<Root> Roots { get; }
    public DeleteNavMethodInfo IncludeByNameString(string navMemberName) => new DeleteNavMethodInfo().IncludeByNameString(navMemberName);
    public DeleteNavMethodInfo IncludeByNameString(string navMemberName, DeleteNavOptions deleteNavOptions) => new DeleteNavMethodInfo().IncludeByNameString(navMemberName, deleteNavOptions);
}
