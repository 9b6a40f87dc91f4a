// Part of the stand-in for SqlSugar: entity metadata, value conversion and reading rows into objects.
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace SqlSugar;

internal static class EntityMapping
{
    private static readonly ConcurrentDictionary<Type, ISugarDataConverter> Converters = new();

    /// <summary>Table and columns of a type: SugarTable/SugarColumn first, then the configured external services.</summary>
    public static EntityInfo BuildEntityInfo(SqlSugarClient context, Type type)
    {
        var services = context.CurrentConnectionConfig.ConfigureExternalServices;
        var info = new EntityInfo
        {
            DbTableName = type.GetCustomAttribute<SugarTable>(false)?.TableName ?? type.Name,
        };
        services?.EntityNameService?.Invoke(type, info);
        // Properties of base classes come first, as they are declared.
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0)
            .OrderBy(p => Depth(p.DeclaringType));
        foreach (var property in properties)
        {
            // A property without SugarColumn takes the one of the interface property it implements (e.g. IValidDataFilter.Valid).
            var attr = property.GetCustomAttribute<SugarColumn>()
                       ?? type.GetInterfaces().Select(i => i.GetProperty(property.Name)?.GetCustomAttribute<SugarColumn>()).FirstOrDefault(a => a != null);
            var propertyType = property.PropertyType;
            // Only the SugarColumn settings listed here reach the column info, while SqlSugar also
            // carries others, such as ColumnDescription and IsJson, into its EntityColumnInfo.
            var column = new EntityColumnInfo
            {
                PropertyInfo = property,
                PropertyName = property.Name,
                DbColumnName = string.IsNullOrEmpty(attr?.ColumnName) ? property.Name : attr.ColumnName,
                IsPrimarykey = attr?.IsPrimaryKey ?? false,
                IsIdentity = attr?.IsIdentity ?? false,
                IsIgnore = attr?.IsIgnore ?? false,
                IsNullable = attr?.IsNullable ?? false,
                Length = attr?.Length ?? 0,
                DecimalDigits = attr?.DecimalDigits ?? 0,
                DataType = attr?.ColumnDataType,
                DefaultValue = attr?.DefaultValue,
                IsOnlyIgnoreInsert = attr?.IsOnlyIgnoreInsert ?? false,
                IsOnlyIgnoreUpdate = attr?.IsOnlyIgnoreUpdate ?? false,
                IsEnableUpdateVersionValidation = attr?.IsEnableUpdateVersionValidation ?? false,
                SqlParameterDbType = attr?.SqlParameterDbType,
                UnderType = Nullable.GetUnderlyingType(propertyType) ?? propertyType,
            };
            if (property.GetCustomAttribute<Navigate>() != null || !property.CanRead || !property.CanWrite
                || (!IsSimpleType(propertyType) && GetConverter(column) == null))
                column.IsIgnore = true;
            services?.EntityService?.Invoke(property, column);
            info.Columns.Add(column);
        }
        return info;
    }

    private static int Depth(Type type)
    {
        var depth = 0;
        for (var t = type; t != null; t = t.BaseType) depth++;
        return depth;
    }

    /// <summary>True for the types a single column holds.</summary>
    public static bool IsSimpleType(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
               || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(byte[]);
    }

    /// <summary>The ISugarDataConverter that SqlParameterDbType names, if it names one.</summary>
    public static ISugarDataConverter GetConverter(EntityColumnInfo column)
    {
        if (column.SqlParameterDbType is Type type && typeof(ISugarDataConverter).IsAssignableFrom(type))
            return Converters.GetOrAdd(type, t => (ISugarDataConverter)Activator.CreateInstance(t)!);
        return null;
    }

    /// <summary>The parameter of a column value: through its converter when it has one, else named <paramref name="name"/>.</summary>
    public static SugarParameter ToParameter(EntityColumnInfo column, object value, string name, int index)
    {
        var converter = GetConverter(column);
        if (converter == null) return new SugarParameter(name, value);
        var method = typeof(ISugarDataConverter).GetMethod(nameof(ISugarDataConverter.ParameterConverter))!.MakeGenericMethod(column.PropertyInfo.PropertyType);
        return (SugarParameter)method.Invoke(converter, new[] { value, (object)index })!;
    }

    /// <summary>A database value as the given type (DBNull as null or default).</summary>
    public static object ChangeType(object value, Type type)
    {
        if (value == null || value is DBNull)
            return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target.IsInstanceOfType(value)) return value;
        if (target.IsEnum) return Enum.ToObject(target, Convert.ChangeType(value, Enum.GetUnderlyingType(target), CultureInfo.InvariantCulture)!);
        if (target == typeof(Guid)) return value is byte[] raw ? new Guid(raw) : Guid.Parse(value.ToString()!);
        if (target == typeof(string)) return value is byte[] bytes ? Encoding.UTF8.GetString(bytes) : Convert.ToString(value, CultureInfo.InvariantCulture);
        if (target == typeof(bool) && value is string flag) return flag == "1" || bool.Parse(flag);
        if (target == typeof(DateTimeOffset) && value is DateTime time) return new DateTimeOffset(time);
        if (target == typeof(TimeSpan) && value is string span) return TimeSpan.Parse(span, CultureInfo.InvariantCulture);
        return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
    }
}

/// <summary>Reads the rows of a data reader as one type: dictionaries, a simple value of the first column, or entities.</summary>
internal sealed class EntityReader
{
    private readonly Type type;

    public EntityReader(SqlSugarClient context, Type type)
    {
        this.type = type;
        if (type != typeof(object) && !typeof(IDictionary<string, object>).IsAssignableFrom(type) && !EntityMapping.IsSimpleType(type))
            EntityInfo = context.EntityMaintenance.GetEntityInfo(type);
    }

    /// <summary>Set when rows are read as entities.</summary>
    public EntityInfo EntityInfo { get; }

    public async Task<List<object>> ReadAllAsync(DbDataReader reader)
    {
        var rows = new List<object>();
        var setters = EntityInfo != null ? MatchColumns(reader) : null;
        while (await reader.ReadAsync())
        {
            if (EntityInfo != null)
            {
                var entity = Activator.CreateInstance(type)!;
                for (var i = 0; i < setters!.Length; i++)
                {
                    var column = setters[i];
                    if (column == null) continue;
                    var converter = EntityMapping.GetConverter(column);
                    object value;
                    if (converter != null)
                        value = reader.IsDBNull(i) ? null : typeof(ISugarDataConverter).GetMethod(nameof(ISugarDataConverter.QueryConverter))!
                            .MakeGenericMethod(column.PropertyInfo.PropertyType).Invoke(converter, new object[] { reader, i });
                    else
                        value = EntityMapping.ChangeType(reader.GetValue(i), column.PropertyInfo.PropertyType);
                    column.PropertyInfo.SetValue(entity, value);
                }
                rows.Add(entity);
            }
            else if (EntityMapping.IsSimpleType(type))
            {
                rows.Add(EntityMapping.ChangeType(reader.GetValue(0), type));
            }
            else
            {
                var row = new Dictionary<string, object>();
                for (var i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
        }
        return rows;
    }

    /// <summary>The column info each reader column fills: by DbColumnName, else by PropertyName, in any case.</summary>
    private EntityColumnInfo[] MatchColumns(IDataRecord reader)
    {
        var result = new EntityColumnInfo[reader.FieldCount];
        for (var i = 0; i < reader.FieldCount; i++)
        {
            var name = reader.GetName(i);
            var candidates = EntityInfo!.Columns.Where(c => c.PropertyInfo.CanWrite && (!c.IsIgnore || EntityMapping.IsSimpleType(c.PropertyInfo.PropertyType))).ToList();
            result[i] = candidates.FirstOrDefault(c => string.Equals(c.DbColumnName, name, StringComparison.OrdinalIgnoreCase))
                        ?? candidates.FirstOrDefault(c => string.Equals(c.PropertyName, name, StringComparison.OrdinalIgnoreCase));
        }
        return result;
    }
}
