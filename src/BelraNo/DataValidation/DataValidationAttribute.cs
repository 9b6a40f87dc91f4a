/*
 * Validates a value against each listed validation type. Integer accepts boxed integral values, or
 * text that parses as a long.
 */
using System.ComponentModel.DataAnnotations;

namespace BelraNo.DataValidation;

/// <summary>
/// 验证类型
/// </summary>
public enum ValidationTypes
{
    /// <summary>
    /// 整数
    /// </summary>
    Integer
}

/// <summary>
/// 按验证类型校验属性值；空值视为有效
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = true)]
public class DataValidationAttribute : ValidationAttribute
{
    public DataValidationAttribute(params object[] validationTypes)
    {
        ValidationTypes = validationTypes.Cast<ValidationTypes>().ToArray();
    }

    /// <summary>
    /// 验证类型
    /// </summary>
    public ValidationTypes[] ValidationTypes { get; }

    public override bool IsValid(object value)
    {
        if (value == null) return true;
        // Every listed type must pass, so with no types listed every value is valid. Example: "42"
        // passes Integer, while "4.2" and "abc" fail; an unknown enum value also fails.
        return ValidationTypes.All(type => type switch
        {
            DataValidation.ValidationTypes.Integer => value is int or long or short or byte || long.TryParse(value.ToString(), out _),
            _ => false
        });
    }
}
