// Part of the stand-in for SqlSugar: the insert, update, delete and storage builders behind Writes.cs.
using System.Linq.Expressions;

namespace SqlSugar;

internal static class WriteHelper
{
    /// <summary>
    /// This stub always quotes names with backticks, whatever the database is. SqlSugar quotes by
    /// the dialect of the configured DbType, for example with square brackets for SQL Server.
    /// </summary>
    public static string Quote(string name) => "`" + name.Replace("`", "``") + "`";

    /// <summary>The member names of it => new { it.A, it.B } (or it => it.A).</summary>
    public static IEnumerable<string> MemberNames(LambdaExpression expression)
    {
        var body = expression.Body is UnaryExpression { NodeType: ExpressionType.Convert } convert ? convert.Operand : expression.Body;
        return body switch
        {
            NewExpression created => created.Arguments.Select((argument, i) => argument is MemberExpression member ? member.Member.Name : created.Members![i].Name),
            MemberInitExpression init => init.Bindings.Select(binding => binding.Member.Name),
            MemberExpression member => new[] { member.Member.Name },
            _ => throw new NotSupportedException($"Columns must be given as it => new {{ it.A, it.B }}: {expression}"),
        };
    }

    public static bool IsIgnored(EntityColumnInfo column, HashSet<string> ignores) =>
        ignores.Contains(column.PropertyName) || ignores.Contains(column.DbColumnName);

    /// <summary>Aop.DataExecuting for each mapped column of an entity written by object; what it changes is written.</summary>
    public static void FireDataExecuting(SqlSugarClient db, EntityInfo info, object entity, DataFilterType operation)
    {
        if (db.Aop.DataExecuting == null) return;
        foreach (var column in info.Columns.Where(c => !c.IsIgnore))
            db.Aop.DataExecuting(column.PropertyInfo.GetValue(entity), new DataFilterModel { OperationType = operation, EntityColumnInfo = column, EntityValue = entity });
    }

    /// <summary>Adds the value of a column as a parameter (through its converter when it has one) and gives its name in SQL.</summary>
    public static string AddParameter(List<SugarParameter> pars, EntityColumnInfo column, object value, string name, int index)
    {
        var parameter = EntityMapping.ToParameter(column, value, name, index);
        pars.Add(parameter);
        return parameter.ParameterName.StartsWith('@') ? parameter.ParameterName : "@" + parameter.ParameterName;
    }
}

internal sealed class InsertableProvider<T> : IInsertable<T> where T : class, new()
{
    private readonly SqlSugarClient db;
    private readonly List<T> items;
    private readonly HashSet<string> ignores = new(StringComparer.OrdinalIgnoreCase);

    public InsertableProvider(SqlSugarClient db, List<T> items)
    {
        this.db = db;
        this.items = items;
    }

    public IInsertable<T> IgnoreColumns(params string[] columns)
    {
        ignores.UnionWith(columns ?? Array.Empty<string>());
        return this;
    }

    public IInsertable<T> IgnoreColumns(Expression<Func<T, object>> columns)
    {
        ignores.UnionWith(WriteHelper.MemberNames(columns));
        return this;
    }

    /// <summary>The INSERT of one item; with a snowflake id the key gets SnowFlakeSingle.NextId() and is always written.
    /// KeyWritten tells whether the key column is among the written ones.</summary>
    private (string Sql, List<SugarParameter> Pars, bool KeyWritten) Build(T item, bool snowflake)
    {
        var info = db.EntityMaintenance.GetEntityInfo(typeof(T));
        var key = info.Columns.FirstOrDefault(c => c.IsPrimarykey);
        if (snowflake && key != null)
            key.PropertyInfo.SetValue(item, EntityMapping.ChangeType(SnowFlakeSingle.NextId(), key.PropertyInfo.PropertyType));
        WriteHelper.FireDataExecuting(db, info, item, DataFilterType.InsertByObject);
        var columns = info.Columns.Where(c => !c.IsIgnore && !c.IsOnlyIgnoreInsert
                                              && ((snowflake && c == key) || (!c.IsIdentity && !WriteHelper.IsIgnored(c, ignores)))).ToList();
        var pars = new List<SugarParameter>();
        var names = columns.Select((c, i) => WriteHelper.AddParameter(pars, c, c.PropertyInfo.GetValue(item), "@i" + i, i)).ToList();
        var sql = $"INSERT INTO {WriteHelper.Quote(info.DbTableName)} ({string.Join(", ", columns.Select(c => WriteHelper.Quote(c.DbColumnName)))}) VALUES ({string.Join(", ", names)})";
        return (sql, pars, key != null && columns.Contains(key));
    }

    /// <summary>Inserts one item and gives its key: the written key value, else LAST_INSERT_ID() of the same command.</summary>
    private async Task<object> InsertReturnKeyAsync(T item, bool snowflake)
    {
        var (sql, pars, keyWritten) = Build(item, snowflake);
        if (!keyWritten)
            return await db.ScalarAsync(sql + "; SELECT LAST_INSERT_ID();", pars);
        await db.ExecuteAsync(sql, pars);
        return db.EntityMaintenance.GetEntityInfo(typeof(T)).Columns.First(c => c.IsPrimarykey).PropertyInfo.GetValue(item);
    }

    public async Task<int> ExecuteCommandAsync()
    {
        var count = 0;
        foreach (var item in items)
        {
            var (sql, pars, _) = Build(item, false);
            count += await db.ExecuteAsync(sql, pars);
        }
        return count;
    }

    /// <summary>Inserts the items and gives the identity (LAST_INSERT_ID) of the last one.</summary>
    public async Task<long> ExecuteReturnBigIdentityAsync()
    {
        long id = 0;
        foreach (var item in items)
        {
            var (sql, pars, _) = Build(item, false);
            id = Convert.ToInt64(await db.ScalarAsync(sql + "; SELECT LAST_INSERT_ID();", pars));
        }
        return id;
    }

    /// <summary>Inserts the items with snowflake keys and gives the key of the last one.</summary>
    public async Task<long> ExecuteReturnSnowflakeIdAsync()
    {
        long id = 0;
        foreach (var item in items)
            id = Convert.ToInt64(await InsertReturnKeyAsync(item, true));
        return id;
    }

    /// <summary>Inserts the items and gives their keys in order.</summary>
    public List<TPk> ExecuteReturnPkList<TPk>() => ExecuteReturnPkListAsync<TPk>().GetAwaiter().GetResult();

    private async Task<List<TPk>> ExecuteReturnPkListAsync<TPk>()
    {
        var ids = new List<TPk>();
        foreach (var item in items)
            ids.Add((TPk)EntityMapping.ChangeType(await InsertReturnKeyAsync(item, false), typeof(TPk)));
        return ids;
    }
}

internal sealed class UpdateableProvider<T> : IUpdateable<T> where T : class, new()
{
    private readonly SqlSugarClient db;
    private readonly List<T> items;
    private readonly HashSet<string> ignores = new(StringComparer.OrdinalIgnoreCase);
    private bool diffLog;
    private object diffLogData;

    public UpdateableProvider(SqlSugarClient db, List<T> items)
    {
        this.db = db;
        this.items = items;
    }

    public IUpdateable<T> IgnoreColumns(params string[] columns)
    {
        ignores.UnionWith(columns ?? Array.Empty<string>());
        return this;
    }

    public IUpdateable<T> IgnoreColumns(Expression<Func<T, object>> columns)
    {
        ignores.UnionWith(WriteHelper.MemberNames(columns));
        return this;
    }

    /// <summary>it => data: the entity whose columns are written.</summary>
    public IUpdateable<T> SetColumns(Expression<Func<T, T>> columns)
    {
        // This stub runs the expression with a null argument and replaces the items with the
        // entity it builds. As a result, every mapped non-key column of that entity is written,
        // and its key picks the row. SqlSugar instead sets only the members listed in the
        // expression.
        var data = columns.Compile()(null);
        items.Clear();
        items.Add(data);
        return this;
    }

    /// <summary>Raises Aop.OnDiffLogEvent with the rows before and after each update.</summary>
    public IUpdateable<T> EnableDiffLogEvent(object businessData = null)
    {
        diffLog = true;
        diffLogData = businessData;
        return this;
    }

    /// <summary>The rows that the update of item touches, as they are now.</summary>
    private Task<List<Dictionary<string, object>>> RowsOf(T item)
    {
        var info = db.EntityMaintenance.GetEntityInfo(typeof(T));
        var pars = new List<SugarParameter>();
        return db.QueryListAsync<Dictionary<string, object>>($"SELECT * FROM {WriteHelper.Quote(info.DbTableName)} WHERE {KeyCondition(info, item, pars)}", pars);
    }

    /// <summary>The UPDATE of one item, or null when it has no column to set; with a version column the WHERE
    /// also holds its old value and the SET writes <paramref name="newVersion"/>.</summary>
    private (string Sql, List<SugarParameter> Pars)? Build(T item, EntityColumnInfo versionColumn, object newVersion)
    {
        var info = db.EntityMaintenance.GetEntityInfo(typeof(T));
        WriteHelper.FireDataExecuting(db, info, item, DataFilterType.UpdateByObject);
        var columns = info.Columns.Where(c => !c.IsIgnore && !c.IsOnlyIgnoreUpdate && !c.IsPrimarykey && !c.IsIdentity
                                              && c != versionColumn && !WriteHelper.IsIgnored(c, ignores)).ToList();
        var pars = new List<SugarParameter>();
        var sets = columns.Select((c, i) => $"{WriteHelper.Quote(c.DbColumnName)} = {WriteHelper.AddParameter(pars, c, c.PropertyInfo.GetValue(item), "@u" + i, i)}").ToList();
        if (versionColumn != null)
        {
            pars.Add(new SugarParameter("@newVersion", newVersion));
            sets.Add($"{WriteHelper.Quote(versionColumn.DbColumnName)} = @newVersion");
        }
        if (sets.Count == 0) return null;
        var where = KeyCondition(info, item, pars);
        if (versionColumn != null)
        {
            pars.Add(new SugarParameter("@oldVersion", versionColumn.PropertyInfo.GetValue(item)));
            where += $" AND {WriteHelper.Quote(versionColumn.DbColumnName)} <=> @oldVersion";
        }
        return ($"UPDATE {WriteHelper.Quote(info.DbTableName)} SET {string.Join(", ", sets)} WHERE {where}", pars);
    }

    private static string KeyCondition(EntityInfo info, T item, List<SugarParameter> pars)
    {
        var keys = info.Columns.Where(c => c.IsPrimarykey).ToList();
        if (keys.Count == 0) throw new InvalidOperationException($"{typeof(T).Name} has no primary key to update by");
        return string.Join(" AND ", keys.Select((k, i) =>
        {
            pars.Add(new SugarParameter("@key" + i, k.PropertyInfo.GetValue(item)));
            return $"{WriteHelper.Quote(k.DbColumnName)} = @key{i}";
        }));
    }

    public int ExecuteCommand() => ExecuteCommandAsync().GetAwaiter().GetResult();

    public async Task<int> ExecuteCommandAsync()
    {
        var count = 0;
        foreach (var item in items)
        {
            var command = Build(item, null, null);
            if (command == null) continue;
            var before = diffLog ? await RowsOf(item) : null;
            count += await db.ExecuteAsync(command.Value.Sql, command.Value.Pars);
            if (diffLog)
                db.Aop.OnDiffLogEvent?.Invoke(new DiffLogModel { BusinessData = diffLogData, BeforeData = before, AfterData = await RowsOf(item) });
        }
        return count;
    }

    /// <summary>Updates only rows whose version column still holds the entity's value and gives it a new one;
    /// a stale row is not updated and, when asked, throws.</summary>
    public async Task<int> ExecuteCommandWithOptLockAsync(bool isThrowError = false)
    {
        var versionColumn = db.EntityMaintenance.GetEntityInfo(typeof(T)).Columns.FirstOrDefault(c => c.IsEnableUpdateVersionValidation);
        if (versionColumn == null) return await ExecuteCommandAsync();
        var count = 0;
        foreach (var item in items)
        {
            var newVersion = NewVersion(versionColumn.UnderType);
            var (sql, pars) = Build(item, versionColumn, newVersion)!.Value;
            var rows = await db.ExecuteAsync(sql, pars);
            if (rows == 0 && isThrowError)
                throw new SqlSugarException("Version validation failed: the row was changed or removed since it was read", null, sql, pars.ToArray());
            if (rows > 0) versionColumn.PropertyInfo.SetValue(item, EntityMapping.ChangeType(newVersion, versionColumn.PropertyInfo.PropertyType));
            count += rows;
        }
        return count;
    }

    private static object NewVersion(Type type)
    {
        if (type == typeof(long)) return DateTime.Now.Ticks;
        if (type == typeof(Guid)) return Guid.NewGuid();
        if (type == typeof(string)) return Guid.NewGuid().ToString();
        if (type == typeof(DateTime)) return DateTime.Now;
        throw new NotSupportedException($"A version column must be long, Guid, string or DateTime, not {type.Name}");
    }
}

internal sealed class DeleteableProvider<T> : IDeleteable<T> where T : class, new()
{
    private readonly SqlSugarClient db;
    private readonly List<string> wheres = new();
    private readonly List<SugarParameter> pars = new();
    private readonly List<object> keyValues = new();

    public DeleteableProvider(SqlSugarClient db) { this.db = db; }

    /// <summary>Rows whose primary key is one of the values.</summary>
    public IDeleteable<T> In<PkType>(PkType[] primaryKeyValues)
    {
        var key = db.EntityMaintenance.GetEntityInfo(typeof(T)).Columns.FirstOrDefault(c => c.IsPrimarykey)
                  ?? throw new InvalidOperationException($"{typeof(T).Name} has no primary key to delete by");
        if (primaryKeyValues.Length == 0)
        {
            wheres.Add("1 = 0");
            return this;
        }
        var names = primaryKeyValues.Select(value =>
        {
            var name = "@d" + pars.Count;
            pars.Add(new SugarParameter(name, value));
            keyValues.Add(value);
            return name;
        }).ToList();
        wheres.Add($"{WriteHelper.Quote(key.DbColumnName)} IN ({string.Join(", ", names)})");
        return this;
    }

    public IDeleteable<T> Where(Expression<Func<T, bool>> expression)
    {
        wheres.Add(new SqlTranslator(db, pars).Translate(expression, (string)null));
        return this;
    }

    public LogicDeleteProvider<T> IsLogic() => new(LogicDeleteAsync);

    private string WhereSql => wheres.Count == 0 ? "" : " WHERE " + string.Join(" AND ", wheres.Select(w => $"({w})"));

    /// <summary>Aop.DataExecuting (DeleteByObject) for each key given to In, with the key as its value.</summary>
    private void FireDataExecuting(EntityInfo info)
    {
        var key = info.Columns.FirstOrDefault(c => c.IsPrimarykey);
        if (db.Aop.DataExecuting == null || key == null) return;
        foreach (var value in keyValues)
        {
            var entity = new T();
            key.PropertyInfo.SetValue(entity, EntityMapping.ChangeType(value, key.PropertyInfo.PropertyType));
            db.Aop.DataExecuting(value, new DataFilterModel { OperationType = DataFilterType.DeleteByObject, EntityColumnInfo = key, EntityValue = entity });
        }
    }

    public Task<int> ExecuteCommandAsync()
    {
        var info = db.EntityMaintenance.GetEntityInfo(typeof(T));
        FireDataExecuting(info);
        return db.ExecuteAsync($"DELETE FROM {WriteHelper.Quote(info.DbTableName)}{WhereSql}", pars);
    }

    private Task<int> LogicDeleteAsync(string logicFieldName, object deleteValue)
    {
        var info = db.EntityMaintenance.GetEntityInfo(typeof(T));
        FireDataExecuting(info);
        var column = info.Columns.FirstOrDefault(c => string.Equals(c.PropertyName, logicFieldName, StringComparison.OrdinalIgnoreCase))
                     ?? info.Columns.FirstOrDefault(c => string.Equals(c.DbColumnName, logicFieldName, StringComparison.OrdinalIgnoreCase));
        var commandPars = new List<SugarParameter>(pars) { new("@logicValue", deleteValue) };
        return db.ExecuteAsync($"UPDATE {WriteHelper.Quote(info.DbTableName)} SET {WriteHelper.Quote(column?.DbColumnName ?? logicFieldName)} = @logicValue{WhereSql}", commandPars);
    }
}

internal sealed class StorageableProvider<T> : IStorageable<T> where T : class, new()
{
    private readonly SqlSugarClient db;
    private readonly List<T> items;
    private readonly List<(Func<StorageableInfo<T>, bool> Condition, bool Insert)> splits = new();

    public StorageableProvider(SqlSugarClient db, List<T> items)
    {
        this.db = db;
        this.items = items;
    }

    public IStorageable<T> SplitInsert(Func<StorageableInfo<T>, bool> conditions)
    {
        splits.Add((conditions, true));
        return this;
    }

    public IStorageable<T> SplitUpdate(Func<StorageableInfo<T>, bool> conditions)
    {
        splits.Add((conditions, false));
        return this;
    }

    /// <summary>Each item goes to the first split (in the order given) whose condition it meets.</summary>
    public StorageableResult<T> ToStorage() => ToStorageAsync().GetAwaiter().GetResult();

    private async Task<StorageableResult<T>> ToStorageAsync()
    {
        var info = db.EntityMaintenance.GetEntityInfo(typeof(T));
        var key = info.Columns.FirstOrDefault(c => c.IsPrimarykey);
        var existing = new HashSet<object>();
        var keyValues = key == null ? new List<object>() : items.Select(item => key.PropertyInfo.GetValue(item)).Where(v => v != null).Distinct().ToList();
        if (keyValues.Count > 0)
        {
            var pars = keyValues.Select((v, i) => new SugarParameter("@k" + i, v)).ToList();
            var sql = $"SELECT {WriteHelper.Quote(key!.DbColumnName)} FROM {WriteHelper.Quote(info.DbTableName)} WHERE {WriteHelper.Quote(key.DbColumnName)} IN ({string.Join(", ", pars.Select(p => p.ParameterName))})";
            existing.UnionWith(await db.QueryListAsync(key.UnderType, sql, pars));
        }
        var result = new StorageableResult<T>();
        foreach (var item in items)
        {
            var value = key?.PropertyInfo.GetValue(item);
            var itemInfo = new StorageableInfo<T> { Exists = value != null && existing.Contains(EntityMapping.ChangeType(value, key!.UnderType)) };
            foreach (var split in splits)
            {
                if (!split.Condition(itemInfo)) continue;
                (split.Insert ? result.InsertList : result.UpdateList).Add(item);
                break;
            }
        }
        result.AsInsertable = new InsertableProvider<T>(db, result.InsertList);
        result.AsUpdateable = new UpdateableProvider<T>(db, result.UpdateList);
        return result;
    }
}
