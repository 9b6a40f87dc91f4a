using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BelraNo.Dataview
{
    /// <summary>
    /// 批量保存记录
    /// </summary>
    public class BatchSaveVO<T> where T : class, new()
    {
        /// <summary>
        /// 数据
        /// </summary>
        [JsonPropertyName("data")]
        [JsonProperty(PropertyName = "data")]
        public List<T> Data { get; set; }
    }
}
