/*
 * Creates database tables from entity classes through SqlSugar code first. Migration builds a
 * client from the given connection settings, defaulting to MySQL. That client makes any property
 * named id a primary key and makes nullable-annotated non-key columns nullable. It then passes a
 * migrator wrapping the client to the caller's action. Inside the action, CreateTablesByType takes
 * one type's namespace, and CreateTablesByAssembly initialises a table for each type in the listed
 * namespaces that carries SugarTable.
 */
using SqlSugar;
using System.Reflection;
using System.Transactions;

namespace SqlSugar
{
    /// <summary>
    /// 数据库迁移
    /// </summary>
    public class SqlSugarDatabaseMigrations
    {
        public ISqlSugarClient DbClient;
        /// <summary>
        /// ctr
        /// </summary>
        /// <param name="db"></param>
        public SqlSugarDatabaseMigrations(ISqlSugarClient db)
        {
            DbClient = db;
        }
        /// <summary>
        ///  ef迁移（code firest） 
        /// </summary>
        /// <param name="classType">ef表实体类型:sqlsugar包</param>
        public void CreateTablesByType(Type classType)
        {
            var dll = System.Reflection.Assembly.GetAssembly(classType)!;
            // A type in the global namespace has no namespace to match, so it is reported instead
            // of migrated.
            if (dll != null && classType.Namespace != null)
                this.CreateTablesByAssembly(dll, new[] { classType.Namespace });
            else
                Console.WriteLine("未能找到迁移对象：{0}", classType.Namespace);
        }

        /// <summary>
        /// ef迁移（code firest） 
        /// </summary>
        /// <param name="assembly">程序集：通过反射程序集获取单个表ef实体</param>
        /// <param name="namespaceList">命名空间数组：String[] {"a","b"...}</param>
        public void CreateTablesByAssembly(System.Reflection.Assembly assembly, string[] namespaceList)
        {
            var tList = assembly?.GetTypes();
            if (tList != null)
                foreach (var t in tList)
                {
                    // The namespace must match exactly, so types in sub-namespaces are skipped, as
                    // are types without the SugarTable attribute.
                    if (namespaceList.Contains(t.Namespace) && t.GetCustomAttribute<SugarTable>() != null)
                    {
                        DbClient.CodeFirst.InitTables(t);
                        Console.WriteLine(t.FullName + " ： {0}", "migration ok");
                    }
                }
        }
        /// <summary>
        /// 数据迁移
        /// </summary>
        /// <param name="config">数据库连接配置</param>
        /// <param name="action">迁移</param>
        public static void Migration(ConnectionConfig config, Action<SqlSugarDatabaseMigrations> action)
        {
            var mysqlsugar = new SqlSugarScope(new ConnectionConfig()
            {
                ConnectionString = config?.ConnectionString,
                DbType = config?.DbType ?? DbType.MySql,
                IsAutoCloseConnection = true
            },
            db =>
            {
                db.CurrentConnectionConfig.ConfigureExternalServices = new()
                {
                    EntityService = (t, column) =>
                    {
                        // The comparison ignores case, so Id, ID and id all become primary keys.
                        if (column.PropertyName.ToLower() == "id") { column.IsPrimarykey = true; }
                        // WriteState reads the property's nullable annotation, so a string? or
                        // int? column allows NULL while key columns stay required.
                        if (column.IsPrimarykey == false && new NullabilityInfoContext().Create(t).WriteState is NullabilityState.Nullable)
                        {
                            column.IsNullable = true;
                        }
                    }
                };
                db.Aop.OnError = (ex) =>
                {
                    Console.WriteLine("SQL ERR {0}", ex);

                };
            });
            action.Invoke(new SqlSugarDatabaseMigrations(mysqlsugar));
        }
    }
}
