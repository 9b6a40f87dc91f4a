/*
 * Checks the SqlSugar wiring of the library against the example host. It covers how AddSqlSugar
 * picks its connection string, the built-in and app query filters and the save filter on the
 * client, SQL log files per level, and the delete, query and diff-log filter hooks. It also covers
 * table migration through both migration entry points, the transaction around controller actions,
 * and the blob converters for text and JSON. All tests share one host and database through the
 * collection fixture and create or drop their own tables with ExampleHost.Sql. DataFilterRecorder
 * collects what the filter hooks receive, and DbRow, JsonBlobRow and JsonPayload are the entities
 * the checks write.
 */
using System.Diagnostics;
using System.Net;
using BelraNo.BasicMs.Data.Entitys;
using BelraNo.Database;
using BelraNo.SqlSugarSupport;
using BelraNo.SqlSugarSupport.Filters;
using Example.Entities;
using MySqlConnector;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using SqlSugar;
using Xunit;

namespace BelraNo.Tests;

/// <summary>Database registration, migrations, action transactions and blob converters.</summary>
[Collection(ExampleHostCollection.Name)]
public class DatabaseTests(ExampleHost host)
{
    [Fact]
    public void AddSqlSugar_TakesConnectionConfig_ThenDBConnectionOptions_ElseFails()
    {
        // Replaces the static SysaLio.Configuration through reflection with an in-memory
        // configuration. It then builds a new container with AddSqlSugar and reads the client's
        // connection string. The saved configuration is restored in finally, so a throw does not
        // leave other tests on these settings.
        string ConnectionOf(Dictionary<string, string> settings)
        {
            var property = typeof(SysaLio).GetProperty(nameof(SysaLio.Configuration))!;
            var saved = SysaLio.Configuration;
            property.SetValue(null, new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
            try
            {
                var services = new ServiceCollection();
                services.AddSqlSugar();
                return services.BuildServiceProvider().GetRequiredService<ISqlSugarClient>().CurrentConnectionConfig.ConnectionString;
            }
            finally { property.SetValue(null, saved); }
        }

        // With both sections set, ConnectionConfig wins. With only DBConnectionOptions, that
        // section is used. With neither, resolving the client throws a plain Exception whose
        // message is compared.
        Assert.Equal("Server=first", ConnectionOf(new() { ["ConnectionConfig:ConnectionString"] = "Server=first", ["DBConnectionOptions:ConnectionString"] = "Server=second" }));
        Assert.Equal("Server=second", ConnectionOf(new() { ["DBConnectionOptions:ConnectionString"] = "Server=second" }));
        Assert.Equal("未找到数据库连接配置", Assert.Throws<Exception>(() => ConnectionOf(new())).Message);
    }

    [Fact]
    public async Task AppClient_NamesColumns_HidesDeletedInvalidAndAppFilteredRows_AndRunsSaveFilter()
    {
        // The app's own filter joins the built-in ones on clients made after it is added.
        new ServiceCollection().AddSqlSugarQueryFilter(filters => filters.AddTableFilter<IHiddenRow>(it => it.Hidden == 0));
        var db = host.Db;
        // Dropping the table lets InitTables create it from the current DbRow with no earlier
        // rows, which the count of 4 at the end depends on.
        ExampleHost.Sql("DROP TABLE IF EXISTS `test_db_rows`");
        db.CodeFirst.InitTables(typeof(DbRow));
        // SugarTable comes from the base class; unnamed columns get underscore names.
        Assert.Equal("test_db_rows", db.EntityMaintenance.GetTableName(typeof(DbRow)));
        Assert.Equal("row_name", db.EntityMaintenance.GetDbColumnName(nameof(DbRow.RowName), typeof(DbRow)));

        // Four rows, one per case: one stays visible, one gets logically deleted, one is set to
        // Valid 0, and one has Hidden 1.
        await db.Insertable(new DbRow { RowName = "alive" }).ExecuteReturnBigIdentityAsync();
        var deleted = await db.Insertable(new DbRow { RowName = "deleted" }).ExecuteReturnBigIdentityAsync();
        var invalid = await db.Insertable(new DbRow { RowName = "invalid" }).ExecuteReturnBigIdentityAsync();
        await db.Insertable(new DbRow { RowName = "hidden", Hidden = 1 }).ExecuteReturnBigIdentityAsync();
        // IsLogic turns the delete into an update that sets IsDelete to 1, and exactly one row is
        // affected.
        Assert.Equal(1, await db.Deleteable<DbRow>().In(new[] { deleted }).IsLogic().ExecuteCommandAsync(nameof(DbRow.IsDelete), 1));
        // The whole entity is written back, with Valid set to 0 for this row.
        await db.Updateable(new DbRow { Id = invalid, RowName = "invalid", Valid = 0 }).ExecuteCommandAsync();

        // The plain query passes through the logical-delete, valid-data and hidden-row filters,
        // and only "alive" gets through all three.
        var rows = await db.Queryable<DbRow>().ToListAsync();
        Assert.Equal(new[] { "alive" }, rows.Select(r => r.RowName));
        // DbDataServiceSaveFilter, the app's ISaveFilter, stamped the insert.
        Assert.NotNull(rows[0].CreatedAt);
        // Clearing all three filters shows that all four rows are still stored.
        Assert.Equal(4, (await db.Queryable<DbRow>().ClearFilter<ILogicDeletedFilter>().ClearFilter<IValidDataFilter>().ClearFilter<IHiddenRow>().ToListAsync()).Count);
    }

    [Fact]
    public async Task SqlLogs_GoToInformationWarningAndErrorFiles()
    {
        var db = host.Db;
        // A fresh marker makes this run's entries findable in log files that build up across runs.
        var marker = Guid.NewGuid().ToString("N");
        string traceId;
        // The query runs inside a started Activity so its log entry can be matched to that trace
        // id.
        using (var activity = new Activity("sql-log").Start())
        {
            traceId = activity.TraceId.ToString();
            // The value goes as a parameter, which the log writes in.
            await db.Queryable<Department>().Where(d => d.Name == "fast-" + marker).ToListAsync();
        }
        // Takes over a second, and the test expects it in the warning log. The marker sits in the
        // SQL as a literal, so it appears in the logged text.
        await db.SqlQueryable<object>($"SELECT SLEEP(1.1) AS `s`, 'slow-{marker}' AS `m`").ToListAsync();
        // The table does not exist. The thrown SqlSugarException carries the SQL, and the error
        // log is expected to hold it.
        var error = await Assert.ThrowsAsync<SqlSugarException>(() => db.SqlQueryable<object>($"SELECT * FROM `missing_{marker}`").ToListAsync());
        Assert.Contains(marker, error.Sql);

        // Log paths follow logs/sql/yyyy-MM/level-dd.log, built from the current UTC date.
        var now = DateTime.UtcNow;
        string Log(string level) => Path.GetFullPath($"logs/sql/{now:yyyy}-{now:MM}/{level}-{now:dd}.log");
        // Polls because entries may reach the files only after the queries have returned.
        await WaitFor(() => Read(Log("information")).Contains("'fast-" + marker + "'")
                            && Read(Log("warning")).Contains("'slow-" + marker + "'")
                            && Read(Log("error")).Contains("missing_" + marker));
        var information = Read(Log("information"));
        // The slow query must go to the warning file only, not to information as well.
        Assert.DoesNotContain("slow-" + marker, information);
        // An entry written inside an activity carries its trace id.
        Assert.Contains("'fast-" + marker + "'", information[information.LastIndexOf("trace-id: " + traceId)..]);
    }

    [Fact]
    public async Task DeleteQueryAndDiffLogFilters_AreCalledAtTheirEvents()
    {
        // Resolved from the root provider. Its queues grow over the whole run, so the checks look
        // for this row's id or mark rather than for counts.
        var recorder = host.Services.GetRequiredService<DataFilterRecorder>();
        var db = host.Db;
        // Creates the table only if it is absent; unlike the earlier test, nothing is dropped
        // here.
        db.CodeFirst.InitTables(typeof(DbRow));
        var id = await db.Insertable(new DbRow { RowName = "before" }).ExecuteReturnBigIdentityAsync();
        var row = (await db.Queryable<DbRow>().Where(r => r.Id == id).ToListAsync()).Single();
        // The query-executed hook received the materialized row.
        Assert.Contains(recorder.Read, value => value is DbRow read && read.Id == id);

        row.RowName = "after";
        var mark = Guid.NewGuid().ToString("N");
        // A unique mark passed as business data picks this diff out of everything recorded. Before
        // and after data are keyed by column name, hence row_name.
        await db.Updateable(row).EnableDiffLogEvent(mark).ExecuteCommandAsync();
        var diff = Assert.Single(recorder.Diffs, d => Equals(d.BusinessData, mark));
        Assert.Equal("before", diff.BeforeData.Single()["row_name"]);
        Assert.Equal("after", diff.AfterData.Single()["row_name"]);

        await db.Deleteable<DbRow>().In(new[] { id }).ExecuteCommandAsync();
        // The delete hook receives the key value that was deleted.
        Assert.Contains(recorder.Deleted, value => Equals(value, id));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Migration_CreatesSystemConfigTable_OnTheConfigHandedIn(bool sqlSugarDatabaseMigrations)
    {
        // A fresh config for each theory case, so the migration runs on its own client instead of
        // the host's.
        var config = new ConnectionConfig { ConnectionString = ExampleHost.MySql };
        void Migrate()
        {
            if (sqlSugarDatabaseMigrations)
                SqlSugarDatabaseMigrations.Migration(config, m => m.CreateTablesByType(typeof(SystemConfigEntity)));
            else
                DatabaseMigrations.Migration(config, m => m.CreateTablesByType(typeof(SystemConfigEntity)));
        }

        // With the table dropped, the first Migrate creates it and the second works on an existing
        // table.
        ExampleHost.Sql("DROP TABLE IF EXISTS `mk_sys_cfgs`");
        Migrate();
        // Expects a unique index on the key column (NON_UNIQUE 0), a blob value column and an
        // auto-increment primary Id.
        Assert.Equal("0:key", ExampleHost.Sql("SELECT CONCAT(`NON_UNIQUE`, ':', `COLUMN_NAME`) FROM information_schema.`STATISTICS` WHERE `TABLE_SCHEMA` = DATABASE() AND `TABLE_NAME` = 'mk_sys_cfgs' AND `INDEX_NAME` = 'unique_mk_sys_cfgs_Key'"));
        Assert.Equal("blob", ExampleHost.Sql("SELECT `DATA_TYPE` FROM information_schema.`COLUMNS` WHERE `TABLE_SCHEMA` = DATABASE() AND `TABLE_NAME` = 'mk_sys_cfgs' AND `COLUMN_NAME` = 'value'"));
        Assert.Equal("PRI auto_increment", ExampleHost.Sql("SELECT CONCAT(`COLUMN_KEY`, ' ', `EXTRA`) FROM information_schema.`COLUMNS` WHERE `TABLE_SCHEMA` = DATABASE() AND `TABLE_NAME` = 'mk_sys_cfgs' AND `COLUMN_NAME` = 'Id'"));

        // On an existing table a missing column is added back.
        ExampleHost.Sql("ALTER TABLE `mk_sys_cfgs` DROP COLUMN `type`");
        Migrate();
        Assert.Equal(1L, Convert.ToInt64(ExampleHost.Sql("SELECT COUNT(*) FROM information_schema.`COLUMNS` WHERE `TABLE_SCHEMA` = DATABASE() AND `TABLE_NAME` = 'mk_sys_cfgs' AND `COLUMN_NAME` = 'type'")));
    }

    [Theory]
    [InlineData("belrano")]
    [InlineData("sqlsugar")]
    public async Task AutoTransaction_CommitsWhenActionReturns_RollsBackWhenItThrows(string filter)
    {
        // Unique names so the counts below see only this case's rows.
        var kept = "kept-" + Guid.NewGuid().ToString("N");
        var undone = "undone-" + Guid.NewGuid().ToString("N");
        // The route segment names which transaction filter the example endpoint uses. fail=true
        // makes the action throw, which returns 500.
        Assert.Equal(HttpStatusCode.OK, (await host.Client.PostAsync($"/api/transaction/{filter}/{kept}", null)).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await host.Client.PostAsync($"/api/transaction/{filter}/{undone}?fail=true", null)).StatusCode);

        // Read after both requests: the committed name is found once, and the rolled-back name not
        // at all.
        async Task<int> Count(string name) => (await host.Db.Queryable<TransactionRow>().Where(r => r.Name == name).ToListAsync()).Count;
        Assert.Equal(1, await Count(kept));
        Assert.Equal(0, await Count(undone));
    }

    [Fact]
    public async Task BlobConverters_RoundTripStringAndJson()
    {
        // BytesToStringConvert: SystemConfigEntity.Value, on the client and table of the migration.
        var key = "cfg-" + Guid.NewGuid().ToString("N");
        // Non-ASCII text checks that the byte conversion keeps every character.
        var value = "värde ✓ " + key;
        // Captured inside the migration callback so the insert and read use the client and table
        // the migration created.
        ISqlSugarClient migrationClient = null;
        ExampleHost.Sql("DROP TABLE IF EXISTS `mk_sys_cfgs`");
        SqlSugarDatabaseMigrations.Migration(new ConnectionConfig { ConnectionString = ExampleHost.MySql }, m =>
        {
            m.CreateTablesByType(typeof(SystemConfigEntity));
            migrationClient = m.DbClient;
        });
        await migrationClient.Insertable(new SystemConfigEntity { Key = key, Value = value }).ExecuteCommandAsync();
        var read = (await migrationClient.Queryable<SystemConfigEntity>().Where(c => c.Key == key).ToListAsync()).Single();
        Assert.Equal(value, read.Value);

        // BytesToJson: an object stored as JSON text in a blob.
        var db = host.Db;
        db.CodeFirst.InitTables(typeof(JsonBlobRow));
        var payload = new JsonPayload { Name = key, Numbers = new List<int> { 1, 2, 3 } };
        var id = await db.Insertable(new JsonBlobRow { Data = payload }).ExecuteReturnBigIdentityAsync();
        // The raw blob cast to text equals Newtonsoft's serialization of the payload, showing the
        // column holds JSON text.
        Assert.Equal(JsonConvert.SerializeObject(payload), ExampleHost.Sql("SELECT CAST(`data` AS CHAR) FROM `test_db_json` WHERE `id` = @id", new MySqlParameter("@id", id)));
        var row = (await db.Queryable<JsonBlobRow>().Where(r => r.Id == id).ToListAsync()).Single();
        Assert.Equal(key, row.Data.Name);
        Assert.Equal(new[] { 1, 2, 3 }, row.Data.Numbers);
    }

    /// <summary>
    /// Returns empty while the file does not exist yet. ReadWrite and Delete sharing allow reading
    /// while the logger keeps the file open.
    /// </summary>
    private static string Read(string path)
    {
        if (!File.Exists(path)) return "";
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return new StreamReader(stream).ReadToEnd();
    }

    /// <summary>
    /// Tries up to 50 times at 100 ms, about five seconds, then asserts once more, so a timeout
    /// fails on the condition's final state.
    /// </summary>
    private static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 50 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }
}

/// <summary>
/// Each overload is one filter hook and only enqueues what it receives. Concurrent queues allow
/// hooks to be called from different threads while tests read.
/// </summary>
public sealed class DataFilterRecorder : IDeleteFilter, IQueryExecutedFilter, IDataOperationFilter
{
    public System.Collections.Concurrent.ConcurrentQueue<object> Deleted { get; } = new();
    public System.Collections.Concurrent.ConcurrentQueue<object> Read { get; } = new();
    public System.Collections.Concurrent.ConcurrentQueue<DiffLogModel> Diffs { get; } = new();

    public void Handler(SqlSugarClient client, object value, DataFilterModel model) => Deleted.Enqueue(value);
    public void Handler(SqlSugarClient client, object value, DataAfterModel model) => Read.Enqueue(value);
    public void Handler(SqlSugarClient client, DiffLogModel model) => Diffs.Enqueue(model);
}

/// <summary>
/// The table name is set on the base class. DbRow inherits it, as the registration test checks.
/// </summary>
[SugarTable("test_db_rows")]
public class DbRowBase : BaseEntity { }

/// <summary>
/// The app-defined filter interface. The filter added in the test keeps only rows whose Hidden is
/// 0.
/// </summary>
public interface IHiddenRow
{
    int Hidden { get; set; }
}

public class DbRow : DbRowBase, ILogicDeletedFilter, IValidDataFilter, IHiddenRow
{
    [SugarColumn(Length = 40)]
    public string RowName { get; set; }

    /// <summary>
    /// Column default 0, both here and on Hidden.
    /// </summary>
    [SugarColumn(DefaultValue = "0")]
    public int IsDelete { get; set; }

    public int Valid { get; set; }

    [SugarColumn(DefaultValue = "0")]
    public int Hidden { get; set; }
}

[SugarTable("test_db_json")]
public class JsonBlobRow
{
    [SugarColumn(ColumnName = "id", IsPrimaryKey = true, IsIdentity = true)]
    public long Id { get; set; }

    /// <summary>
    /// Stored in a blob column. BytesToJson turns the payload into JSON bytes and back.
    /// </summary>
    [SugarColumn(ColumnName = "data", ColumnDataType = "blob", SqlParameterDbType = typeof(BytesToJson))]
    public JsonPayload Data { get; set; }
}

public class JsonPayload
{
    public string Name { get; set; }
    public List<int> Numbers { get; set; }
}
