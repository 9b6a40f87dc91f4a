/*
 * Creates database tables from entity classes through SqlSugar code-first. Migration builds a
 * client whose entity rules make a property named "id" (in any letter case) the primary key and
 * make other nullable-annotated properties nullable columns. It then hands a DatabaseMigrations
 * wrapping that client to the caller's action. CreateTablesByType narrows the work to one class's
 * assembly and namespace, and CreateTablesByAssembly initialises each matching type.
 */
using System.Reflection;

namespace SqlSugar;

public class DatabaseMigrations{

	public ISqlSugarClient DbClient;

	public DatabaseMigrations(ISqlSugarClient db) {
		DbClient = db;
	}

	/// <summary>
	/// 根据类型生成表结构, 这里使用程序集获取所有表迁移, 请确保引入的程序集只有表结构, 没有其他的类
	/// </summary>
	/// <param name="classType"></param>
	public void CreateTablesByType(Type classType) {
		var assembly = Assembly.GetAssembly(classType);
		if (assembly != null && classType.Namespace != null) {
			CreateTablesByAssembly(assembly, [classType.Namespace]);
		} else {
			Console.WriteLine("未能找到迁移对象：{0}", classType.Namespace);
		}
	}

	/// <summary>
	/// 根据程序集生成表结构
	/// </summary>
	/// <param name="assembly">程序集</param>
	/// <param name="namespaceList">命名空间</param>
	public void CreateTablesByAssembly(Assembly assembly, string[] namespaceList) {
		
		Type[]? types = assembly?.GetTypes();
		if (types != null) {
			foreach (Type type in types) {
				// Only types whose namespace matches a listed one exactly are migrated, so
				// sub-namespaces are left out; types without SugarTable are skipped too.
				if (namespaceList.Contains(type.Namespace) && type.GetCustomAttribute<SugarTable>() != null) {
					DbClient.CodeFirst.InitTables(type);
					Console.WriteLine(type.FullName + " ： {0}", "migration ok");
				}
			}
		}
	}

	/// <summary>
	/// 迁移表结构
	/// </summary>
	/// <param name="config">数据库配置项（需要注意：服务层的实体模型和基础层的实体模型属性特性都不一样）</param>
	/// <param name="action">迁移执行内容，主动迁移的执行逻辑访问 DatabaseMigrations 类。</param>
	public static void Migration(ConnectionConfig config, Action<DatabaseMigrations> action) {
		SqlSugarScope client = new(new ConnectionConfig() {
			ConnectionString = config.ConnectionString
			, DbType = config.DbType
			, IsAutoCloseConnection = true
		}, db => {
			/*
			* 配置数据迁移相关的实体特性
			*/
			db.CurrentConnectionConfig.ConfigureExternalServices = new ConfigureExternalServices {
				EntityService = (t, column) => {
					//默认主键名称必须为：Id
					if (column.PropertyName.ToLower() == "id") {
						column.IsPrimarykey = true;
					}
					//字段类型如果是null 说明是可空的类型
					bool isnull = new NullabilityInfoContext().Create(t).WriteState == NullabilityState.Nullable;
					// This runs after the key check, so a nullable Id property still stays a
					// non-null key.
					if (!column.IsPrimarykey && isnull) {
						column.IsNullable = true;
					}
				}
			};
			//SQL 错误打印
			db.Aop.OnError = (ex) => {
				Console.WriteLine("SQL ERR {0}", ex);
			};
		});
		//执行关注逻辑
		action.Invoke(new DatabaseMigrations(client));
	}
}
