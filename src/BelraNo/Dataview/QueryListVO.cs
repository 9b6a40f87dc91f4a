/*
 * Carries a list request's query and sort conditions as strings under the JSON keys "c" and "o",
 * and turns them into condition objects on demand. Each getter decrypts its string with
 * MkDataSafety and passes the plain text to the matching Parse method. An empty input or an empty
 * decrypted text yields null. Any failure in decrypting or parsing becomes a new Exception with a
 * fixed message, and the original exception is not kept as its inner exception.
 */
using System.Text.Json.Serialization;
using BelraNo.DataEncryption;
using Newtonsoft.Json;

namespace BelraNo.Dataview
{
    /// <summary>
    /// 查询列表
    /// </summary>
    public class QueryListVO
    {
        /// <summary>
        /// 查询条件
        /// </summary>
        [JsonPropertyName("c")]
        [JsonProperty(PropertyName = "c")]
        public string Conditions { get; set; } = "";

        /// <summary>
        /// 排序条件
        /// </summary>
        [JsonPropertyName("o")]
        [JsonProperty(PropertyName = "o")]
        public string OrderByConditions { get; set; } = "";

        /// <summary>
        /// 获取排序条件
        /// </summary>
        /// <exception cref="Exception"></exception>
        public OrderByCondition? GetOrderByCondition()
        {
            // Both properties default to "", so a request that omits "o" returns null here without
            // calling the decryptor.
            if (string.IsNullOrEmpty(OrderByConditions))
            {
                return null;
            }

            try
            {
                // The decryption sits inside the try block, so a decryption failure also surfaces
                // as the fixed-message exception.
                string tmpOrderByCondiitons = MkDataSafety.DecryptData(OrderByConditions);
                if (string.IsNullOrEmpty(tmpOrderByCondiitons))
                {
                    return null;
                }

                return OrderByCondition.Parse(tmpOrderByCondiitons);
            }
            catch (Exception)
            {
                throw new Exception("排序条件解析失败！");
            }
        }

        /// <summary>
        /// 获取查询条件
        /// </summary>
        /// <exception cref="Exception"></exception>
        public QueryConditionGroup? GetQueryCondition()
        {
            if (string.IsNullOrEmpty(Conditions))
            {
                return null;
            }

            try
            {
                string tmpQueryConditions = MkDataSafety.DecryptData(Conditions);
                if (string.IsNullOrEmpty(tmpQueryConditions))
                {
                    return null;
                }

                return QueryConditionGroup.Parse(tmpQueryConditions);
            }
            catch (Exception)
            {
                throw new Exception("查询条件解析失败！");
            }
        }
    }
}
