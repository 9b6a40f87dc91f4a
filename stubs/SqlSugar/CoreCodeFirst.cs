// Part of the stand-in for SqlSugar: code-first tables on MySQL/MariaDB.
using System.Reflection;

namespace SqlSugar;

/// <summary>Creates the table of an entity when it is missing, else adds the columns it lacks; existing columns are not altered.</summary>
internal sealed class CodeFirstProvider : ICodeFirst
{
    private readonly SqlSugarClient context;

    public CodeFirstProvider(SqlSugarClient context) { this.context = context; }

    public void InitTables(Type entityType) => InitTableAsync(entityType).GetAwaiter().GetResult();

    /// <summary>
    /// Always writes MySQL DDL (backquoted names, AUTO_INCREMENT, information_schema with
    /// DATABASE()), whatever the config's DbType. SqlSugar writes the DDL of the configured
    /// database.
    /// </summary>
    private async Task InitTableAsync(Type entityType)
    {
        var info = context.EntityMaintenance.GetEntityInfo(entityType);
        var columns = info.Columns.Where(c => !c.IsIgnore).ToList();
        var table = Quote(info.DbTableName);
        var existing = await context.QueryListAsync<string>(
            "SELECT `COLUMN_NAME` FROM information_schema.`COLUMNS` WHERE `TABLE_SCHEMA` = DATABASE() AND `TABLE_NAME` = @table",
            new List<SugarParameter> { new("@table", info.DbTableName) });
        if (existing.Count > 0)
        {
            foreach (var column in columns.Where(c => !existing.Contains(c.DbColumnName, StringComparer.OrdinalIgnoreCase)))
            {
                var pars = new List<SugarParameter>();
                await context.ExecuteAsync($"ALTER TABLE {table} ADD COLUMN {ColumnDefinition(column, pars)}", pars);
            }
            return;
        }

        var parameters = new List<SugarParameter>();
        var parts = columns.Select(c => ColumnDefinition(c, parameters)).ToList();
        var keys = columns.Where(c => c.IsPrimarykey).Select(c => Quote(c.DbColumnName)).ToList();
        if (keys.Count > 0) parts.Add($"PRIMARY KEY ({string.Join(", ", keys)})");
        foreach (var index in entityType.GetCustomAttributes<SugarIndexAttribute>())
        {
            var fields = index.FieldName.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(f => Quote(context.EntityMaintenance.GetDbColumnName(f, entityType)) + (index.SortType == OrderByType.Desc ? " DESC" : " ASC"));
            var name = index.IndexName.Replace("{table}", info.DbTableName);
            parts.Add($"{(index.IsUnique ? "UNIQUE " : "")}INDEX {Quote(name)} ({string.Join(", ", fields)})");
        }
        await context.ExecuteAsync($"CREATE TABLE IF NOT EXISTS {table} ({string.Join(", ", parts)})", parameters);
    }

    private static string Quote(string name) => "`" + name.Replace("`", "``") + "`";

    /// <summary>`name` type [NOT] NULL [AUTO_INCREMENT] [DEFAULT value]; the default goes in as a parameter.</summary>
    private static string ColumnDefinition(EntityColumnInfo column, List<SugarParameter> pars)
    {
        var sql = $"{Quote(column.DbColumnName)} {ColumnType(column)} {(column.IsNullable && !column.IsPrimarykey ? "NULL" : "NOT NULL")}";
        if (column.IsIdentity) sql += " AUTO_INCREMENT";
        if (column.DefaultValue != null)
        {
            var name = "@default" + pars.Count;
            pars.Add(new SugarParameter(name, column.DefaultValue));
            sql += " DEFAULT " + name;
        }
        return sql;
    }

    private static string ColumnType(EntityColumnInfo column)
    {
        if (!string.IsNullOrEmpty(column.DataType))
            return column.Length > 0 && !column.DataType.Contains('(')
                ? $"{column.DataType}({column.Length}{(column.DecimalDigits > 0 ? "," + column.DecimalDigits : "")})"
                : column.DataType;
        var type = column.UnderType ?? column.PropertyInfo.PropertyType;
        if (type.IsEnum) return "int";
        if (type == typeof(long)) return "bigint";
        if (type == typeof(int)) return "int";
        if (type == typeof(short)) return "smallint";
        if (type == typeof(byte)) return "tinyint unsigned";
        if (type == typeof(bool)) return "tinyint(1)";
        if (type == typeof(string)) return column.Length > 16000 ? "longtext" : $"varchar({(column.Length > 0 ? column.Length : 255)})";
        if (type == typeof(DateTime) || type == typeof(DateTimeOffset)) return "datetime";
        if (type == typeof(decimal)) return $"decimal({(column.Length > 0 ? column.Length : 18)},{(column.DecimalDigits > 0 ? column.DecimalDigits : 2)})";
        if (type == typeof(double)) return "double";
        if (type == typeof(float)) return "float";
        if (type == typeof(Guid)) return "char(36)";
        if (type == typeof(TimeSpan)) return "time";
        if (type == typeof(byte[])) return "blob";
        // A column written through a converter.
        return "longblob";
    }
}
