using System.Dynamic;
using Newtonsoft.Json.Linq;

namespace BelraNo.ClayObject;

/// <summary>
/// 动态对象：按名称（索引或成员）读取任意对象、字典或 JSON 的值
/// </summary>
public class Clay : DynamicObject
{
    private readonly JObject data;

    private Clay(JObject data)
    {
        this.data = data;
    }

    /// <summary>
    /// 以对象创建动态对象；值以 JToken 返回，可 (string) 转换
    /// </summary>
    public static dynamic Object(object json)
    {
        return new Clay(json is string text ? JObject.Parse(text) : JObject.FromObject(json));
    }

    public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
    {
        result = data[indexes[0].ToString()];
        return true;
    }

    public override bool TryGetMember(GetMemberBinder binder, out object result)
    {
        result = data[binder.Name];
        return true;
    }

    public override string ToString() => data.ToString();
}
