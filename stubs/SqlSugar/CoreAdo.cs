// Part of the stand-in for SqlSugar: every command of a client runs here (MySqlConnector), with its transaction.
using System.Diagnostics;
using MySqlConnector;

namespace SqlSugar;

/// <summary>
/// The ADO side of one client. Commands of one client run one at a time; while a transaction is open
/// they all use its connection. Nested BeginTran calls are counted: only the outermost commit commits,
/// and a rollback at any depth rolls back the whole transaction (later commits of it do nothing).
/// </summary>
internal sealed class AdoProvider : IAdo, IDisposable
{
    private readonly SqlSugarClient context;
    private readonly SemaphoreSlim gate = new(1, 1);
    private MySqlConnection tranConnection;
    private MySqlTransaction transaction;
    private int tranDepth;

    public AdoProvider(SqlSugarClient context) { this.context = context; }

    public int CommandTimeOut { get; set; } = 30;
    public TimeSpan SqlExecutionTime { get; private set; }
    public StackTraceInfo SqlStackTrace { get; private set; } = new();

    public async Task BeginTranAsync()
    {
        await gate.WaitAsync();
        try
        {
            if (tranDepth == 0)
            {
                var connection = new MySqlConnection(context.CurrentConnectionConfig.ConnectionString);
                await connection.OpenAsync();
                try
                {
                    transaction = await connection.BeginTransactionAsync();
                }
                catch
                {
                    await connection.DisposeAsync();
                    throw;
                }
                tranConnection = connection;
            }
            tranDepth++;
        }
        finally { gate.Release(); }
    }

    public async Task CommitTranAsync()
    {
        await gate.WaitAsync();
        try
        {
            if (tranDepth == 0) return;
            if (--tranDepth == 0 && transaction != null)
            {
                try { await transaction.CommitAsync(); }
                finally { await CloseTransactionAsync(); }
            }
        }
        finally { gate.Release(); }
    }

    public async Task RollbackTranAsync()
    {
        await gate.WaitAsync();
        try
        {
            if (tranDepth == 0) return;
            tranDepth--;
            if (transaction != null)
            {
                try { await transaction.RollbackAsync(); }
                finally { await CloseTransactionAsync(); }
            }
        }
        finally { gate.Release(); }
    }

    private async Task CloseTransactionAsync()
    {
        await transaction.DisposeAsync();
        await tranConnection.DisposeAsync();
        transaction = null;
        tranConnection = null;
    }

    /// <summary>Runs one command: logs it through Aop.OnLogExecuted, or reports it to Aop.OnError and throws.</summary>
    internal async Task<TResult> RunAsync<TResult>(string sql, List<SugarParameter> pars, Func<MySqlCommand, Task<TResult>> work)
    {
        pars ??= new List<SugarParameter>();
        var stackTrace = CaptureStackTrace();
        await gate.WaitAsync();
        var watch = Stopwatch.StartNew();
        MySqlConnection ownConnection = null;
        try
        {
            var connection = tranConnection;
            if (connection == null)
            {
                ownConnection = connection = new MySqlConnection(context.CurrentConnectionConfig.ConnectionString);
                await connection.OpenAsync();
            }
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = transaction;
            command.CommandTimeout = CommandTimeOut;
            foreach (var par in pars)
                command.Parameters.AddWithValue(par.ParameterName, par.Value ?? DBNull.Value);
            var result = await work(command);
            SqlExecutionTime = watch.Elapsed;
            SqlStackTrace = stackTrace;
            context.Aop.OnLogExecuted?.Invoke(sql, pars.ToArray());
            return result;
        }
        catch (Exception ex) when (ex is not SqlSugarException)
        {
            SqlExecutionTime = watch.Elapsed;
            SqlStackTrace = stackTrace;
            var error = new SqlSugarException(ex.Message, ex, sql, pars.ToArray());
            context.Aop.OnError?.Invoke(error);
            throw error;
        }
        finally
        {
            if (ownConnection != null) await ownConnection.DisposeAsync();
            gate.Release();
        }
    }

    /// <summary>Rows of a query as the given type; DataExecuted fires for each entity row once the command is done.</summary>
    internal async Task<List<object>> QueryAsync(Type type, string sql, List<SugarParameter> pars)
    {
        var reader = new EntityReader(context, type);
        var rows = await RunAsync(sql, pars, async command =>
        {
            await using var dataReader = await command.ExecuteReaderAsync();
            return await reader.ReadAllAsync(dataReader);
        });
        if (reader.EntityInfo != null && context.Aop.DataExecuted != null)
            foreach (var row in rows)
                context.Aop.DataExecuted(row, new DataAfterModel());
        return rows;
    }

    /// <summary>The caller's frames; the first is the first one outside this stand-in, System and Microsoft.</summary>
    private static StackTraceInfo CaptureStackTrace()
    {
        var info = new StackTraceInfo();
        foreach (var frame in new StackTrace(1, true).GetFrames())
        {
            var method = frame.GetMethod();
            var ns = method?.DeclaringType?.Namespace ?? "";
            if (info.FirstMethodName == null)
            {
                if (method == null || method.DeclaringType?.Assembly == typeof(AdoProvider).Assembly || ns.StartsWith("System") || ns.StartsWith("Microsoft")) continue;
                info.FirstFileName = frame.GetFileName();
                info.FirstLine = frame.GetFileLineNumber();
                info.FirstMethodName = MethodName(method);
            }
            info.Frames.Add($"{method?.DeclaringType?.FullName}.{MethodName(method)} {frame.GetFileName()}:{frame.GetFileLineNumber()}");
        }
        return info;
    }

    /// <summary>The written method's name, also for the state machine of an async method.</summary>
    private static string MethodName(System.Reflection.MethodBase method)
    {
        var typeName = method?.DeclaringType?.Name ?? "";
        if (method?.Name == "MoveNext" && typeName.StartsWith('<') && typeName.IndexOf('>') > 1)
            return typeName[1..typeName.IndexOf('>')];
        return method?.Name;
    }

    public void Dispose()
    {
        if (transaction != null)
        {
            transaction.Dispose();
            tranConnection.Dispose();
            transaction = null;
            tranConnection = null;
            tranDepth = 0;
        }
    }
}
