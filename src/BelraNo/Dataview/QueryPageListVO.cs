/*
 * Extends the list query with a 1-based page number and a page size under the keys "pn" and "pc",
 * defaulting to page 1 with 10 records. Besides the attribute checks, Validate reports each value
 * that is zero or negative.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using BelraNo.DataValidation;
using Newtonsoft.Json;

namespace BelraNo.Dataview
{
    /// <summary>
    /// 查询分页列表
    /// </summary>
    public class QueryPageListVO : QueryListVO, IValidatableObject
    {
        /// <summary>
        /// 当前页码 1 开始
        /// </summary>
        [JsonPropertyName("pn")]
        [JsonProperty(PropertyName = "pn")]
        [DataValidation(ValidationTypes.Integer, ErrorMessage = "无效的页码")]
        public int PageNum { get; set; } = 1;

        /// <summary>
        /// 每页记录条数
        /// </summary>
        [JsonPropertyName("pc")]
        [JsonProperty(PropertyName = "pc")]
        [DataValidation(ValidationTypes.Integer, ErrorMessage = "无效的每页记录条数")]
        public int PageRecCount { get; set; } = 10;

        /// <summary>
        /// 数据验证
        /// </summary>
        /// <param name="validationContext"></param>
        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // Each check runs on its own and yields lazily, so PageNum 0 with PageRecCount 10
            // gives only the page-number result, while 0 and -5 give both results.
            if (PageNum <= 0)
            {
                yield return new ValidationResult("无效的页码");
            }

            if (PageRecCount <= 0)
            {
                yield return new ValidationResult("无效的每页记录条数");
            }
        }
    }
}
