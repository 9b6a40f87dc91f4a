// Stand-in for SqlSugar (not served by any registry here): insert, update, delete and
// storage (upsert) builders.
using System.Linq.Expressions;

namespace SqlSugar;

public interface IInsertable<T>
{
    IInsertable<T> IgnoreColumns(params string[] columns);
    IInsertable<T> IgnoreColumns(Expression<Func<T, object>> columns);
    Task<int> ExecuteCommandAsync();
    Task<long> ExecuteReturnBigIdentityAsync();
    Task<long> ExecuteReturnSnowflakeIdAsync();
    List<TPk> ExecuteReturnPkList<TPk>();
}

public interface IUpdateable<T>
{
    IUpdateable<T> IgnoreColumns(params string[] columns);
    IUpdateable<T> IgnoreColumns(Expression<Func<T, object>> columns);
    IUpdateable<T> SetColumns(Expression<Func<T, T>> columns);
    IUpdateable<T> EnableDiffLogEvent(object businessData = null);
    int ExecuteCommand();
    Task<int> ExecuteCommandAsync();
    Task<int> ExecuteCommandWithOptLockAsync(bool isThrowError = false);
}

public interface IDeleteable<T>
{
    IDeleteable<T> In<PkType>(PkType[] primaryKeyValues);
    IDeleteable<T> Where(Expression<Func<T, bool>> expression);
    LogicDeleteProvider<T> IsLogic();
    Task<int> ExecuteCommandAsync();
}

public class LogicDeleteProvider<T>
{
    internal LogicDeleteProvider(Func<string, object, Task<int>> execute) { Execute = execute; }
    private Func<string, object, Task<int>> Execute { get; }
    /// <summary>Sets the column (property or column name) to the value (true when none) on the rows instead of deleting them.</summary>
    public Task<int> ExecuteCommandAsync(string logicFieldName = "IsDeleted", object deleteValue = null) => Execute(logicFieldName, deleteValue ?? true);
}

public interface IStorageable<T> where T : class, new()
{
    IStorageable<T> SplitInsert(Func<StorageableInfo<T>, bool> conditions);
    IStorageable<T> SplitUpdate(Func<StorageableInfo<T>, bool> conditions);
    StorageableResult<T> ToStorage();
}

public class StorageableInfo<T>
{
    internal bool Exists { get; set; }
    /// <summary>True when a row with this item's primary key is already in the table.</summary>
    public bool Any() => Exists;
}

public class StorageableResult<T> where T : class, new()
{
    public List<T> InsertList { get; set; } = new();
    public List<T> UpdateList { get; set; } = new();
    public IInsertable<T> AsInsertable { get; set; }
    public IUpdateable<T> AsUpdateable { get; set; }
}
