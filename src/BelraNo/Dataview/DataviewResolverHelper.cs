/*
 * Decides by reflection which properties of an entity type a data interface may query or process.
 * GetQueryIgnores reads field names from the type's QueryIgnoresAttribute, GetAllFields collects
 * public and non-public instance properties, and both generic methods filter that list by name,
 * using the caller's ignore list or, when none is passed, the attribute's list.
 */
using Microsoft.AspNetCore.Mvc;
using BelraNo;
using SqlSugar;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Intrinsics.X86;
using Thread = System.Threading.Thread;

namespace BelraNo.Dataview
{
    /// <summary>
    /// 数据接口 解析辅助器
    /// </summary>
    public static class DataviewResolverHelper
    {
        /// <summary>
        /// 获取禁止查询的字段
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static string[] GetQueryIgnores(Type type)
        {
            var queryIgnoreAttribute = type.GetCustomAttribute<QueryIgnoresAttribute>();
            // With no attribute the result is an empty array, so no property is excluded by name.
            return queryIgnoreAttribute?.Fields ?? [];
        }

        /// <summary>
        /// 获取指定类型的所有字段
        /// T/Type都可以
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static List<PropertyInfo> GetAllFields(IReflect type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy).ToList();
        }


        /// <summary>
        /// 获取允许查询的所有字段
        /// </summary>
        /// <typeparam name="T"></typeparam>
        public static List<PropertyInfo> GetQueryFields<T>(params string[] queryIgnores) where T : BaseEntity, new()
        {
            var type = typeof(T);
            // A non-empty argument replaces the attribute's list rather than adding to it.
            if (!queryIgnores.Any())
                queryIgnores = GetQueryIgnores(type);

            // Kept: mapped SugarColumn properties without Navigate and not IsIgnore, or any
            // JoinColumnAttribute property, minus ignored names; plain properties with neither
            // attribute are dropped.
            return GetAllFields(type)
                .Where(fieldInfo => ((!fieldInfo.HasAttribute<Navigate>() && fieldInfo.HasAttribute<SugarColumn>() && fieldInfo.GetCustomAttribute<SugarColumn>()?.IsIgnore != true) || fieldInfo.HasAttribute<JoinColumnAttribute>())
                && !queryIgnores.Contains(fieldInfo.Name)).ToList();
        }


        /// <summary>
        /// 获取允许处理的数据库表的字段
        /// 
        /// 由于有特性需求, 此处不标记 <see cref="SugarColumn.IsIgnore"/>
        /// 需要再使用Where
        /// </summary>
        /// <typeparam name="T">数据库实体类型</typeparam>
        /// <param name="queryIgnores">忽略字段</param>
        /// <returns></returns>
        public static List<PropertyInfo> GetTableFields<T>(params string[] queryIgnores) where T : BaseEntity, new()
        {
            var type = typeof(T);
            if (!queryIgnores.Any())
                queryIgnores = GetQueryIgnores(type);

            // Only the name filter applies here, so navigation and IsIgnore properties remain.
            return GetAllFields(type)
                .Where(fieldInfo => !queryIgnores.Contains(fieldInfo.Name)).ToList();
        }
    }
}
