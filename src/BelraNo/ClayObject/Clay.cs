/*
 * Wraps any object as a JSON object so that dynamic code can read its members by a string index.
 */
using System.Dynamic;
using Newtonsoft.Json.Linq;

namespace BelraNo.ClayObject;

/// <summary>
/// 动态对象：按名称索引读取任意对象或字典的值
/// </summary>
public class Clay : DynamicObject
{
    private readonly JObject data;

    private Clay(JObject data)
    {
        this.data = data;
    }

    /// <summary>
    /// 以对象创建动态对象；索引得到的值为 JToken，可 (string) 转换
    /// </summary>
    public static dynamic Object(object json)
    {
        return new Clay(JObject.FromObject(json));
    }

    public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
    {
        // Only the first index is used, as a string. A missing name gives null and the call still
        // reports success, so a read never raises a binder error.
        result = data[indexes[0].ToString()];
        return true;
    }
}
