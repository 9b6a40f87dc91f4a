// Stand-in for SqlSugar (not served by any registry here): the client, its configuration,
// ADO access over MySqlConnector, AOP events and entity metadata.
using System.Data;
using System.Reflection;

namespace SqlSugar;

public class ConnectionConfig
{
    /// <summary>
    /// The stub never uses this to pick a provider: every command goes through MySqlConnector
    /// whatever it says. SqlSugar chooses the database provider from this value.
    /// </summary>
    public DbType DbType { get; set; } = DbType.MySql;
    public string ConnectionString { get; set; }
    /// <summary>
    /// The stub never reads this flag and opens and disposes a connection for each command outside
    /// a transaction. In SqlSugar the flag decides whether the connection closes after each
    /// command.
    /// </summary>
    public bool IsAutoCloseConnection { get; set; }
    public InitKeyType InitKeyType { get; set; } = InitKeyType.Attribute;
    public ConfigureExternalServices ConfigureExternalServices { get; set; } = new();
}

public class ConfigureExternalServices
{
    public Action<PropertyInfo, EntityColumnInfo> EntityService { get; set; }
    public Action<Type, EntityInfo> EntityNameService { get; set; }
    public List<SqlFuncExternal> SqlFuncServices { get; set; }
}

public class EntityInfo
{
    public string DbTableName { get; set; }
    public List<EntityColumnInfo> Columns { get; set; } = new();
}

public class EntityColumnInfo
{
    public PropertyInfo PropertyInfo { get; set; }
    public string PropertyName { get; set; }
    public string DbColumnName { get; set; }
    public bool IsPrimarykey { get; set; }
    public bool IsIdentity { get; set; }
    public bool IsNullable { get; set; }
    public bool IsIgnore { get; set; }
    public int Length { get; set; }
    public int DecimalDigits { get; set; }
    public string DataType { get; set; }
    public string DefaultValue { get; set; }
    public bool IsOnlyIgnoreInsert { get; set; }
    public bool IsOnlyIgnoreUpdate { get; set; }
    public bool IsEnableUpdateVersionValidation { get; set; }
    public object SqlParameterDbType { get; set; }
    public Type UnderType { get; set; }
}

public class SugarParameter
{
    public SugarParameter(string name, object value)
    {
        ParameterName = name;
        Value = value;
    }
    public string ParameterName { get; set; }
    public object Value { get; set; }
}

public class SqlSugarException : Exception
{
    public SqlSugarException(string message, Exception inner, string sql, object parametres) : base(message, inner)
    {
        Sql = sql;
        Parametres = parametres;
    }
    public string Sql { get; }
    public object Parametres { get; }
}

public class StackTraceInfo
{
    public string FirstFileName { get; set; }
    public int FirstLine { get; set; }
    public string FirstMethodName { get; set; }
    public List<string> Frames { get; set; } = new();
    public override string ToString() => string.Join(Environment.NewLine, Frames);
}

public enum DataFilterType { UpdateByObject = 0, InsertByObject = 1, DeleteByObject = 2 }

public class DataFilterModel
{
    public DataFilterType OperationType { get; set; }
    public EntityColumnInfo EntityColumnInfo { get; set; }
    public object EntityValue { get; set; }
}

/// <summary>
/// In this stub the model carries nothing, so a DataExecuted handler gets only the row object.
/// SqlSugar's model also gives the entity's column information and value.
/// </summary>
public class DataAfterModel { }

/// <summary>What a write asked to log its difference (EnableDiffLogEvent) changed: its rows before and after.</summary>
public class DiffLogModel
{
    public object BusinessData { get; set; }
    public List<Dictionary<string, object>> BeforeData { get; set; }
    public List<Dictionary<string, object>> AfterData { get; set; }
}

public class AopProvider
{
    public Action<string, SugarParameter[]> OnLogExecuted { get; set; }
    public Action<SqlSugarException> OnError { get; set; }
    public Action<object, DataFilterModel> DataExecuting { get; set; }
    public Action<object, DataAfterModel> DataExecuted { get; set; }
    public Action<DiffLogModel> OnDiffLogEvent { get; set; }
}

/// <summary>Commands and the transaction of one client; AsTenant() gives the same transaction.</summary>
public interface IAdo : ITenant
{
    int CommandTimeOut { get; set; }
    TimeSpan SqlExecutionTime { get; }
    StackTraceInfo SqlStackTrace { get; }
}

public interface ITenant
{
    Task BeginTranAsync();
    Task CommitTranAsync();
    Task RollbackTranAsync();
}

public interface ICodeFirst
{
    /// <summary>
    /// Here it takes one entity type per call. SqlSugar's ICodeFirst also has overloads that take
    /// several types.
    /// </summary>
    void InitTables(Type entityType);
}

public interface ISugarDataConverter
{
    SugarParameter ParameterConverter<T>(object columnValue, int columnIndex);
    T QueryConverter<T>(IDataRecord dataRecord, int dataRecordIndex);
}

public static class SnowFlakeSingle
{
    public static int WorkId { get; set; } = 1;
    private static readonly DateTime Epoch = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly object Gate = new();
    private static long lastTimestamp = -1;
    private static long sequence;

    /// <summary>The next id of this process (41-bit ms time, worker, sequence).</summary>
    public static long NextId()
    {
        lock (Gate)
        {
            var timestamp = (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;
            // A clock set back keeps the last time, so ids stay increasing.
            if (timestamp < lastTimestamp) timestamp = lastTimestamp;
            if (timestamp == lastTimestamp)
            {
                sequence = (sequence + 1) & 0xFFF;
                if (sequence == 0)
                {
                    while (timestamp <= lastTimestamp) timestamp = (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;
                }
            }
            else
            {
                sequence = 0;
            }
            lastTimestamp = timestamp;
            return ((timestamp & 0x1FFFFFFFFFFL) << 22) | ((long)(WorkId & 0x1F) << 12) | sequence;
        }
    }
}

public static class StaticConfig
{
    public static Type DynamicExpressionParserType { get; set; }
    public static object DynamicExpressionParsingConfig { get; set; }
}

public static class UtilMethods
{
    /// <summary>SQL text with each parameter replaced by its literal value, for logs.</summary>
    public static string GetNativeSql(string sql, SugarParameter[] pars)
    {
        if (string.IsNullOrEmpty(sql) || pars == null || pars.Length == 0) return sql;
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var par in pars)
            values[par.ParameterName.StartsWith('@') ? par.ParameterName : "@" + par.ParameterName] = par.Value;
        return System.Text.RegularExpressions.Regex.Replace(sql, @"@\w+", m => values.TryGetValue(m.Value, out var value) ? ToLiteral(value) : m.Value);
    }

    private static string ToLiteral(object value) => value switch
    {
        null or DBNull => "NULL",
        string text => "'" + text.Replace("\\", "\\\\").Replace("'", "''") + "'",
        bool flag => flag ? "1" : "0",
        DateTime time => "'" + time.ToString("yyyy-MM-dd HH:mm:ss.fff") + "'",
        byte[] bytes => "0x" + Convert.ToHexString(bytes),
        Enum item => Convert.ToInt64(item).ToString(),
        IFormattable number => number.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => "'" + value.ToString()!.Replace("'", "''") + "'",
    };
}

public interface ISqlSugarClient
{
    ConnectionConfig CurrentConnectionConfig { get; }
    AopProvider Aop { get; }
    IAdo Ado { get; }
    ICodeFirst CodeFirst { get; }
    EntityMaintenance EntityMaintenance { get; }
    IContextMethods Utilities { get; }
    QueryFilterProvider QueryFilter { get; }
    ITenant AsTenant();
    ISugarQueryable<T> Queryable<T>();
    ISugarQueryable<T> Queryable<T>(string shortName);
    ISugarQueryable<T> SqlQueryable<T>(string sql) where T : class, new();
    QueryMethodInfo QueryableByObject(Type entityType, string shortName);
    IInsertable<T> Insertable<T>(T insertObj) where T : class, new();
    IUpdateable<T> Updateable<T>(T updateObj) where T : class, new();
    IDeleteable<T> Deleteable<T>() where T : class, new();
    IStorageable<T> Storageable<T>(List<T> dataList) where T : class, new();
    IStorageable<T> Storageable<T>(T data) where T : class, new();
    InsertNavTaskInit<T, T> InsertNav<T>(T data) where T : class, new();
    UpdateNavTaskInit<T, T> UpdateNav<T>(T data) where T : class, new();
    DeleteNavTaskInit<T, T> DeleteNav<T>(T data) where T : class, new();
}

/// <summary>Entity metadata: table and column names after SugarTable/SugarColumn and the external services.</summary>
public class EntityMaintenance
{
    internal EntityMaintenance(SqlSugarClient context) { Context = context; }
    internal SqlSugarClient Context { get; }
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Type, EntityInfo> cache = new();
    public EntityInfo GetEntityInfo(Type type) => cache.GetOrAdd(type, t => EntityMapping.BuildEntityInfo(Context, t));
    public string GetTableName(Type entityType) => GetEntityInfo(entityType).DbTableName;
    public string GetDbColumnName(string propertyName, Type entityType)
    {
        var columns = GetEntityInfo(entityType).Columns;
        var column = columns.FirstOrDefault(c => c.PropertyName == propertyName)
                     ?? columns.FirstOrDefault(c => string.Equals(c.PropertyName, propertyName, StringComparison.OrdinalIgnoreCase));
        return column?.DbColumnName ?? propertyName;
    }
}

public class SqlSugarClient : ISqlSugarClient, IDisposable
{
    public SqlSugarClient(ConnectionConfig config, Action<SqlSugarClient> configAction)
    {
        CurrentConnectionConfig = config;
        AdoProvider = new AdoProvider(this);
        Ado = AdoProvider;
        CodeFirst = new CodeFirstProvider(this);
        EntityMaintenance = new EntityMaintenance(this);
        Utilities = new ContextMethods(this);
        configAction?.Invoke(this);
    }
    /// <summary>
    /// Only the first config is kept, and an empty list throws. SqlSugar keeps every config in the
    /// list as a separate tenant database.
    /// </summary>
    public SqlSugarClient(List<ConnectionConfig> configs, Action<SqlSugarClient> configAction) : this(configs[0], configAction) { }

    public ConnectionConfig CurrentConnectionConfig { get; protected set; }
    public AopProvider Aop { get; } = new();
    public IAdo Ado { get; protected set; }
    public ICodeFirst CodeFirst { get; protected set; }
    public EntityMaintenance EntityMaintenance { get; protected set; }
    public IContextMethods Utilities { get; protected set; }
    public QueryFilterProvider QueryFilter { get; } = new();

    internal AdoProvider AdoProvider { get; }

    public ITenant AsTenant() => AdoProvider;

    // ---- internal core used by the query and write builders ----
    /// <summary>Rows read with a DbDataReader: T = object or Dictionary gives Dictionary&lt;string, object&gt; rows
    /// (DBNull as null); an entity type is filled by column name (DbColumnName or PropertyName, any case),
    /// with ISugarDataConverter columns read through QueryConverter; DataExecuted fires for each entity row.</summary>
    internal async Task<List<T>> QueryListAsync<T>(string sql, List<SugarParameter> pars) => (await QueryListAsync(typeof(T), sql, pars)).Cast<T>().ToList();
    internal Task<List<object>> QueryListAsync(Type type, string sql, List<SugarParameter> pars) => AdoProvider.QueryAsync(type, sql, pars);
    internal Task<int> ExecuteAsync(string sql, List<SugarParameter> pars) => AdoProvider.RunAsync(sql, pars, cmd => cmd.ExecuteNonQueryAsync());
    internal Task<object> ScalarAsync(string sql, List<SugarParameter> pars) => AdoProvider.RunAsync(sql, pars, async cmd => { var value = await cmd.ExecuteScalarAsync(); return value is DBNull ? null : value; });

    public ISugarQueryable<T> Queryable<T>() => Queryable<T>(null);
    public ISugarQueryable<T> Queryable<T>(string shortName) => QueryableFactory.Create<T>(this, shortName);
    public ISugarQueryable<T> SqlQueryable<T>(string sql) where T : class, new() => QueryableFactory.FromSql<T>(this, sql);
    public QueryMethodInfo QueryableByObject(Type entityType, string shortName) => QueryableFactory.ByObject(this, entityType, shortName);
    public IInsertable<T> Insertable<T>(T insertObj) where T : class, new() => new InsertableProvider<T>(this, new List<T> { insertObj });
    public IUpdateable<T> Updateable<T>(T updateObj) where T : class, new() => new UpdateableProvider<T>(this, new List<T> { updateObj });
    public IDeleteable<T> Deleteable<T>() where T : class, new() => new DeleteableProvider<T>(this);
    public IStorageable<T> Storageable<T>(List<T> dataList) where T : class, new() => new StorageableProvider<T>(this, dataList);
    public IStorageable<T> Storageable<T>(T data) where T : class, new() => Storageable(new List<T> { data });
    public InsertNavTaskInit<T, T> InsertNav<T>(T data) where T : class, new() => new(this, new List<T> { data });
    public UpdateNavTaskInit<T, T> UpdateNav<T>(T data) where T : class, new() => new(this, new List<T> { data });
    public DeleteNavTaskInit<T, T> DeleteNav<T>(T data) where T : class, new() => new(this, new List<T> { data });

    public void Dispose() => AdoProvider.Dispose();
}

/// <summary>A client meant to be kept for the app's life; here the same as SqlSugarClient.</summary>
public class SqlSugarScope : SqlSugarClient
{
    public SqlSugarScope(ConnectionConfig config, Action<SqlSugarClient> configAction) : base(config, configAction) { }
}
