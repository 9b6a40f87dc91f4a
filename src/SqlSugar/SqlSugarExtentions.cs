using System.Reflection;
using System.Runtime.CompilerServices;

namespace SqlSugar
{
    /// <summary>
    /// sqlsugar拓展方法
    /// </summary>
    public static class SqlSugarExtentions
    {
        /// <summary>
        /// 递归获取属性路径
        /// </summary>
        internal static List<string> GetNavigationPropertyNames(Type type, string context)
        {
            // Paths are comma-separated property names. A path that reaches five segments is
            // returned as it is, which caps the depth and ends recursion on navigations that loop
            // back.
            var list = context.Split(",");
            if (list.Length >= 5)
            {
                return new List<string> { context };
            }
            // A List<> navigation is followed through its element type, so the element's
            // properties are searched rather than the list's.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                type = type.GetGenericArguments()[0];
            }

            var listProp = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy | BindingFlags.NonPublic).ToList();
            var navProps = listProp.Where(field => field.GetCustomAttribute<Navigate>() != null);
            // A type with no [Navigate] properties ends the path. For the root type this yields
            // one empty string. Each navigation of a nested type gives a path of its own.
            return navProps.Any()
                 ? navProps.SelectMany(field => GetNavigationPropertyNames(field.PropertyType, (string.IsNullOrEmpty(context) ? "" : context + ",") + field.Name)).ToList()
                 : new List<string> { context };
        }

        /// <summary>
        /// 增删改导航内部逻辑
        /// </summary>
        internal static object? AutoNavigationUpdateAndInsertAndDelete<T>(Type type, object updateAndInsertAndDeleteInfo, Type optType, Dictionary<string, object>? navigateionOptions = null)
        {
            object? result = null;

            GetNavigationPropertyNames(typeof(T), "").ForEach(names =>
            {
                var fieldNames = names.Split(",").ToList();
                var isFirst = true;
                var layerKey = "";
                fieldNames.ForEach(fieldName =>
                {
                    // Options are keyed by the dotted path so far, e.g. "Customer.Items" for the
                    // second step of "Customer,Items".
                    layerKey += (layerKey == "" ? fieldName : $".{fieldName}");
                    var navigateionOption = navigateionOptions != null && navigateionOptions.TryGetValue(layerKey, out var option) ? option : null;
                    var parms = navigateionOption == null ? new[] { typeof(string) } : new[] { typeof(string), optType };
                    var args = navigateionOption == null ? new object[] { fieldName } : new object[] { fieldName, navigateionOption };
                    // The first segment of each path starts an include and later segments extend
                    // it. The overload with an options argument is used only when the path has an
                    // entry. The first call is made on the task itself, each later one on the
                    // method info the call before returned.
                    var target = result ?? updateAndInsertAndDeleteInfo;
                    var methodInfo = (result == null ? target.GetType() : type).GetMethod(isFirst ? "IncludeByNameString" : "ThenIncludeByNameString", parms);
                    isFirst = false;
                    result = methodInfo?.Invoke(target, args);
                });

            });

            // Holds the return of the last call made, or null when no call was made.
            return result;
        }

        /// <summary>
        /// 自动导航删除
        /// </summary>
        public static DeleteNavMethodInfo? AutoNavigation<T>(this DeleteNavTaskInit<T, T> info, Dictionary<string, DeleteNavOptions>? navigateionOptions = null) where T : class, new()
        {
            // Options are widened to object so one helper serves delete, update and insert.
            var result = AutoNavigationUpdateAndInsertAndDelete<T>(typeof(DeleteNavMethodInfo), info, typeof(DeleteNavOptions), navigateionOptions?.ToDictionary(x => x.Key, x => (object)x.Value));
            return result as DeleteNavMethodInfo;
        }
        /// <summary>
        /// 自动导航更新
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="info"></param>
        /// <param name="navigateionOptions">"键"是属性路径:如Customer.Items；"值"是导航方法的options</param>
        /// <returns></returns>
        public static UpdateNavMethodInfo? AutoNavigation<T>(this UpdateNavTaskInit<T, T> info, Dictionary<string, UpdateNavOptions>? navigateionOptions = null) where T : class, new()
        {
            var result = AutoNavigationUpdateAndInsertAndDelete<T>(typeof(UpdateNavMethodInfo), info, typeof(UpdateNavOptions), navigateionOptions?.ToDictionary(x => x.Key, x => (object)x.Value));
            return result as UpdateNavMethodInfo;
        }
        /// <summary>
        /// 自动导航新增
        /// </summary>
        public static InsertNavMethodInfo? AutoNavigation<T>(this InsertNavTaskInit<T, T> info, Dictionary<string, InsertNavOptions>? navigateionOptions = null) where T : class, new()
        {
            var result = AutoNavigationUpdateAndInsertAndDelete<T>(typeof(InsertNavMethodInfo), info, typeof(InsertNavOptions), navigateionOptions?.ToDictionary(x => x.Key, x => (object)x.Value));
            return result as InsertNavMethodInfo;
        }


        public static ISugarQueryable<T> AutoNavigationQueryable<T>(this ISugarQueryable<T> queryable)
        {
            var names= GetNavigationPropertyNames(typeof(T), "");
            names.ForEach(names =>
            {
                var fieldNames = names.Split(",").ToList();
                var argsList = fieldNames.Select(_ => typeof(string)).ToArray();
                // The overload is chosen by segment count. A path with no overload taking that
                // many strings is skipped.
                var methodInfo = queryable.GetType().GetMethod("IncludesByNameString", argsList);
                if (methodInfo == null)
                {
                    return;
                }
                methodInfo.Invoke(queryable, fieldNames.ToArray());
            });
            return queryable;
        }
    }

}
