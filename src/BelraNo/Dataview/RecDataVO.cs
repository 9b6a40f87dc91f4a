using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace BelraNo.Dataview
{
    /// <summary>
    /// 记录数据
    /// </summary>
    public class RecDataVO
    {
        /// <summary>
        /// 唯一ID
        /// </summary>
        [JsonPropertyName("recId")]
        [JsonProperty(PropertyName = "recId")]
        public string RecId { get; set; } = "";
    }
}
