/*
 * Registers SqlSugar database access with dependency injection and attaches the logging, filtering
 * and entity-mapping behaviour each client needs. The static constructor runs first: it sets up
 * dynamic LINQ parsing and builds one shared SQL logger with a separate file sink for each log
 * level. The AddSqlSugar overloads run each connection config through SettingConnectionConfig
 * once, at registration. They then register a scoped ISqlSugarClient whose factory applies
 * GetSqlSugarConfig's query filters and AOP hooks to every new client. Query filters added through
 * AddSqlSugarQueryFilter are kept in shared static state, so they must be added before clients are
 * resolved.
 */
using BelraNo.Database;
using BelraNo.Database.SqlSugarSupport;
using BelraNo.Dataview.Options;
using BelraNo.Logging;
using BelraNo.SqlSugarSupport.Extentions;
using BelraNo.SqlSugarSupport.Filters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SqlSugar;
using System.ComponentModel.DataAnnotations;
using System.Linq.Dynamic.Core;
using System.Reflection;

namespace BelraNo.SqlSugarSupport
{
    /// <summary>
    /// SqlSugar注入扩展类
    /// </summary>
    public static class SqlSugarServiceCollectionExtentions
    {
        /// <summary>
        /// Runs once, before any member of this class is used, so the parser settings and SqlLogger
        /// exist before any client is configured.
        /// </summary>
        static SqlSugarServiceCollectionExtentions()
        {
            StaticConfig.DynamicExpressionParserType = typeof(DynamicExpressionParser);
            StaticConfig.DynamicExpressionParsingConfig = new ParsingConfig() { CustomTypeProvider = new SqlSugarTypeProvider() };
            // Error is always written; Information and Warning are added only in debug mode,
            // matching the debug-only logging in OnLogExecuted.
            List<LogLevel> logLevelList = new() { LogLevel.Error };
            var appOptions = MkApp.Settings;
            if (appOptions != null && appOptions.UseDebug)
            {
                logLevelList.Add(LogLevel.Information);
                logLevelList.Add(LogLevel.Warning);
            }
            //log
            SqlLogger = Log.CreateLoggerFactory((builder) =>
            {
                // Adds one file sink per level. Each sink writes only messages of exactly its own
                // level, so errors, warnings and information go to separate files.
                Array.ForEach(logLevelList.ToArray(), logLevel =>
                {
                    builder.AddFile("logs/sql/{0:yyyy}-{0:MM}/{1}-{0:dd}.log", sqlLogOptions =>
                    {
                        //如果数据库日志文件很大，可以自定义分割自定义 FileNameRule = Fun<string, string> 
                        sqlLogOptions.DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff zzz dddd";
                        // Fills the path template with the current UTC time and the lower-cased
                        // level. For Warning this gives logs/sql/yyyy-MM/warning-dd.log.
                        sqlLogOptions.FileNameRule = fileName => string.Format(fileName, DateTime.UtcNow, logLevel.ToString().ToLower());
                        sqlLogOptions.WriteFilter = logMsg => logMsg.LogLevel == logLevel;
                        // 10 * 1024 * 1024 = 10,485,760 bytes (10 MB) per file. With 50 rolling
                        // files, each level can use about 500 MB.
                        sqlLogOptions.FileSizeLimitBytes = 10 * 1024 * 1024;
                        sqlLogOptions.MaxRollingFiles = 50;
                        sqlLogOptions.WithTraceId = true;
                        sqlLogOptions.WithStackFrame = true;
                        sqlLogOptions.HandleWriteError = (writeError) =>
                        {
                            // If a write fails, it switches to a sibling name with "-oops" before
                            // the extension, so error-05.log becomes error-05-oops.log.
                            writeError.UseRollbackFileName(Path.GetFileNameWithoutExtension(writeError.CurrentFileName) + "-oops" + Path.GetExtension(writeError.CurrentFileName));
                        };
                    });
                });
            }).CreateLogger("SQL");
        }

        /// <summary>
        /// sql日志
        /// </summary>
        static ILogger SqlLogger;

        /// <summary>
        /// Multicast delegate built up by AddSqlSugarQueryFilter. Because it is static, it is
        /// shared by all registrations, and every client created later invokes it.
        /// </summary>
        static Action<QueryFilterProvider> SqlSugarQueryFilterAction;

        /// <summary>
        /// 配置server 客户端并注入切面事件
        /// </summary>
        /// <returns></returns>
        static Action<SqlSugarClient> GetSqlSugarConfig(Action<SqlSugarClient> configAction)
        {
            var appOptions = MkApp.Settings;
            // The returned action runs on each new SqlSugarClient. The factory calls this method
            // per scope, so MkApp.Settings is read again each time.
            return (client) =>
            {
                // Command timeout in seconds.
                client.Ado.CommandTimeOut = 10; //设置超时时间 默认30秒
                //注入软删除过滤器
                client.QueryFilter.AddTableFilter<ILogicDeletedFilter>(it => it.IsDelete != 1);
                // Unlike the delete filter, this one keeps only rows whose Valid is exactly 1.
                client.QueryFilter.AddTableFilter<IValidDataFilter>(it => it.Valid == 1);
                // Runs after the built-in filters, so custom filters are added on top of them.
                SqlSugarQueryFilterAction?.Invoke(client.QueryFilter);

                //全局aop，方便打印sql，请依据switch进行开发和生产环境进行分离打印
                client.Aop.OnLogExecuted = (sql, paramters) =>
                {
                    //Debug模式下打印sql和参数
                    if (appOptions.UseDebug)
                    {
                        //获取执行超过1s的sql并打印
                        var isSlow = client.Ado.SqlExecutionTime.TotalSeconds > 1;
                        // The first frame of the SQL stack trace shows where in application code
                        // the statement came from.
                        var fileName = client.Ado.SqlStackTrace.FirstFileName;
                        var fileLine = client.Ado.SqlStackTrace.FirstLine;
                        var method = client.Ado.SqlStackTrace.FirstMethodName;
                        string message = UtilMethods.GetNativeSql(sql, paramters) +
                        $"{(isSlow ? "[慢]" : "")}" +
                        $"[time]:  {client.Ado.SqlExecutionTime.TotalSeconds} s \r\n" +
                        $"[stack]:  {fileName} {fileLine} [{method}]";
                        // A run counts as slow only when it takes strictly more than 1 second, so
                        // exactly 1.0 s is logged as information.
                        if (isSlow)
                        {
                            SqlLogger.LogWarning(message);
                        }
                        else
                        {
                            SqlLogger.LogInformation(message);
                        }
                    }
                };

                //全局aop，方便收集sql和异常
                client.Aop.OnError = (ex) =>
                {
                    var fileName = client.Ado.SqlStackTrace.FirstFileName;
                    var fileLine = client.Ado.SqlStackTrace.FirstLine;
                    // Uses the whole stack trace for errors, while OnLogExecuted uses only the
                    // first method name.
                    var method = client.Ado.SqlStackTrace.ToString();
                    // The "as" cast yields null when the parameters are not a SugarParameter
                    // array.
                    string message = UtilMethods.GetNativeSql(ex.Sql, ex.Parametres as SugarParameter[]) +
                                    $"[message]:  {ex.Message} \r\n" +
                                    $"[stack]:  {fileName} {fileLine} [{method}]";
                    SqlLogger.LogError(message);
                };

                //客户端sql数据执行完成后返回的数据 
                client.Aop.DataExecuted = (value, model) =>
                {
                    // Passes the client, the returned value and the model to every registered
                    // IQueryExecutedFilter. The ?. skips this when nothing is returned.
                    MkApp.GetServices<IQueryExecutedFilter>()?.ToList().ForEach(filter => filter.Handler(client, value, model));
                };

                //客户端sql数据执行完成前过滤，目前仅过滤实体数据
                client.Aop.DataExecuting = (oldValue, model) =>
                {
                    //手动注入sql查询过滤器
                    if (model.EntityColumnInfo.IsPrimarykey)
                    {
                        // Any other operation type falls through with no filter call.
                        switch (model.OperationType)
                        {
                            case DataFilterType.InsertByObject:
                            case DataFilterType.UpdateByObject:
                                // Save filters, including DbDataServiceSaveFilter registered
                                // below, run for both inserts and updates by object.
                                MkApp.GetServices<ISaveFilter>()?.ToList().ForEach(filter => filter.Handler(client, model));
                                break;
                            case DataFilterType.DeleteByObject:
                                MkApp.GetServices<IDeleteFilter>()?.ToList().ForEach(filter => filter.Handler(client, oldValue, model));
                                break;
                        }
                    }
                };

                //基于propertyinfo的orm差异日志操作
                client.Aop.OnDiffLogEvent = (model) =>
                {
                    MkApp.GetServices<IDataOperationFilter>()?.ToList().ForEach(filter => filter.Handler(client, model));
                };

                // The caller's action runs last, so it can override any setting above.
                configAction?.Invoke(client);
            };
        }

        /// <summary>
        /// 添加查询过滤器
        /// </summary>
        /// <param name="services"></param>
        /// <param name="action"></param>
        public static void AddSqlSugarQueryFilter(this IServiceCollection services, Action<QueryFilterProvider> action)
        {
            // Combines with earlier actions rather than replacing them, so every registered action
            // runs for each client.
            SqlSugarQueryFilterAction += action;
        }

        /// <summary>
        /// 添加数据服务
        /// </summary>
        /// <param name="services"></param>
        public static void AddDbDataServiceProvider(this IServiceCollection services)
        {
            // The open generic lets one provider type serve every entity type.
            services.AddDataServiceProvider(typeof(DbDataServiceProvider<>));
            services.AddSingleton<ISaveFilter, DbDataServiceSaveFilter>();
            services.AddConfigurableOptions<DataviewSettingsOptions>();
        }

        /// <summary>
        /// 数据库连接设置
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        internal static ConnectionConfig SettingConnectionConfig(ConnectionConfig options)
        {
            var appOptions = MkApp.Settings;
            // Sets the process-wide Snowflake worker id. Each call sets it again, so with several
            // configs the last one applied wins.
            SnowFlakeSingle.WorkId = appOptions.WorkerId;
            options.IsAutoCloseConnection = true;
            options.InitKeyType = InitKeyType.Attribute;

            // Added with +=, so a handler already on the config still runs as well.
            options.ConfigureExternalServices.EntityNameService += new Action<Type, EntityInfo>((type, entity) =>
            {
                // The true argument also picks up a SugarTable declared on a base class.
                var tableAttr = type.GetCustomAttribute<SugarTable>(true);
                if (tableAttr != null)
                {
                    entity.DbTableName = tableAttr.TableName;
                }
            });

            options.ConfigureExternalServices.EntityService += new Action<PropertyInfo, EntityColumnInfo>((type, columnInfo) =>
            {
                var sugarAttr = type.GetCustomAttribute<SugarColumn>();
                // With no SugarColumn, or one with no ColumnName, the column name comes from the
                // property name through ToUnderline.
                if (string.IsNullOrEmpty(sugarAttr?.ColumnName))
                {
                    columnInfo.DbColumnName = type.Name.ToUnderline();
                }

                if (sugarAttr?.IsPrimaryKey ?? false)
                {
                    // A primary key is an identity column only when Snowflake ids are off.
                    // Otherwise the key value is not expected from the database.
                    columnInfo.IsIdentity = !appOptions.IsOpenSnowflakeId;
                }
            });

            // Appends to an existing function list rather than replacing functions the caller
            // already set.
            if (options.ConfigureExternalServices.SqlFuncServices != null)
            {
                options.ConfigureExternalServices.SqlFuncServices!.AddRange(MkSqlFunc.ExternalFuncs);
            }
            else
            {
                options.ConfigureExternalServices.SqlFuncServices = MkSqlFunc.ExternalFuncs;
            }

            return options;
        }

        /// <summary>
        /// SqlSugar数据库依赖注入
        /// </summary>
        /// <param name="services"></param>
        /// <param name="options"></param>
        /// <param name="configAction"></param>
        /// <exception cref="System.Exception"></exception>
        public static void AddSqlSugar(this IServiceCollection services, ConnectionConfig options, Action<SqlSugarClient> configAction = null)
        {
            // Settings are applied once at registration. Every scoped client shares this same
            // config object.
            options = SettingConnectionConfig(options);

            // Each DI scope gets its own client, but all of them share the same prepared config
            // object.
            services.AddScoped<ISqlSugarClient>(s => new SqlSugarClient(options, GetSqlSugarConfig(configAction)));
            services.AddDbDataServiceProvider();
        }

        /// <summary>
        /// SqlSugar数据库依赖注入
        /// </summary>
        /// <param name="services"></param>
        /// <param name="options"></param>
        /// <param name="configAction"></param>
        /// <exception cref="System.Exception"></exception>
        public static void AddSqlSugar(this IServiceCollection services, List<ConnectionConfig> options, Action<SqlSugarClient>? configAction = null)
        {
            // Each config is prepared separately, so the mapping handlers and function list are
            // attached to every connection.
            options = options.Select(o => SettingConnectionConfig(o)).ToList();

            services.AddScoped<ISqlSugarClient>(s => new SqlSugarClient(options, GetSqlSugarConfig(configAction)));
            services.AddDbDataServiceProvider();
        }

        /// <summary>
        /// SqlSugar数据库依赖注入（默认配置）
        /// </summary>
        /// <param name="services"></param>
        /// <param name="configAction"></param>
        /// <exception cref="System.Exception"></exception>
        public static void AddSqlSugar(this IServiceCollection services, Action<SqlSugarClient>? configAction = null)
        {
            // Reads the ConnectionConfig section first and falls back to DBConnectionOptions when
            // binding the first gives null.
            var options = MkApp.Configuration.GetSection("ConnectionConfig").Get<ConnectionConfig>() ??
                MkApp.Configuration.GetSection("DBConnectionOptions").Get<ConnectionConfig>();
            if (options != null)
            {
                services.AddSqlSugar(options, configAction);
            }
            else
            {
                // With neither section present, registration stops here with this exception.
                throw new Exception("未找到数据库连接配置");
            }
        }
    }
}
