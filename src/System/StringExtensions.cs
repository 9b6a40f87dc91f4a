/*
 * String extension helpers for encoding text to bytes and Base64, regex replacement, changing the
 * first letter's case, converting between delimiter-separated and camel-case names, and
 * normalising path separators for local file system or web use. The methods keep no shared state.
 * The Base64, casing and underline helpers hand their work to an overload or a sibling method, and
 * the rest stand alone.
 */
using System.Text;
namespace System;
/// <summary>
/// String类型扩展
/// </summary>
public static class StringExtensions
{
    #region 基础

    /// <summary>
    /// 转换为字节数组
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public static byte[] GetBytes(this string data)
    {
        // Encoding.Default depends on the runtime, so these bytes may differ from the UTF-8 bytes
        // used by the Base64 helpers below.
        return Encoding.Default.GetBytes(data);
    }

    /// <summary>
    /// 用指定编码将字符串转换为字节数组
    /// </summary>
    /// <param name="data"></param>
    /// <param name="encoding">指定字符编码</param>
    /// <returns></returns>
    public static byte[] GetBytes(this string data, Encoding encoding)
    {
        return encoding.GetBytes(data);
    }

    /// <summary>
    /// base64编码方法（使用Utf-8编码）
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public static string? EncodeBase64(this string value)
    {
        return EncodeBase64(value, Encoding.UTF8);
    }

    /// <summary>
    /// base64编码方法
    /// </summary>
    /// <param name="value"></param>
    /// <param name="encoding">指定编码</param>
    /// <returns></returns>
    public static string? EncodeBase64(this string value, Encoding encoding)
    {
        // A null encoding falls back to UTF-8, so callers may pass null instead of choosing one.
        encoding = encoding ?? Encoding.UTF8;
        var bytes = encoding.GetBytes(value);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// base64解码方法（使用Utf-8编码）
    /// </summary>
    /// <param name="encodedValue"></param>
    /// <returns></returns>
    public static string? DecodeBase64(this string encodedValue)
    {
        return DecodeBase64(encodedValue, Encoding.UTF8);
    }

    /// <summary>
    /// base64解码方法
    /// </summary>
    /// <param name="encodedValue"></param>
    /// <param name="encoding">指定编码</param>
    /// <returns></returns>
    public static string? DecodeBase64(this string encodedValue, Encoding encoding)
    {
        encoding = encoding ?? Encoding.UTF8;
        // Convert.FromBase64String throws FormatException when the input is not valid Base64.
        var bytes = Convert.FromBase64String(encodedValue);
        return encoding.GetString(bytes);
    }
    #endregion

    #region 转换

    /// <summary>
    /// 正则替换
    /// </summary>
    /// <param name="str"></param>
    /// <returns></returns>
    public static string ReplaceAll(this string str, string oldstr, string newstr)
    {
        // oldstr is a regular expression pattern, so characters such as '.' or '(' are read as
        // regex syntax, and newstr may use substitutions such as $1.
        return System.Text.RegularExpressions.Regex.Replace(str, oldstr, newstr);
    }

    /// <summary>
    /// 首字母转小写
    /// </summary>
    /// <param name="str"></param>
    /// <returns></returns>
    public static string ToLowerCamelCase(this string str)
    {
        // Null, empty or whitespace-only input is returned unchanged, which also keeps str[1..]
        // from running on an empty string.
        if (string.IsNullOrWhiteSpace(str)) return str;
        return str.First().ToString().ToLower() + str[1..];
    }

    /// <summary>
    /// 首字母转大写
    /// </summary>
    /// <param name="str"></param>
    /// <returns></returns>
    public static string ToUpperCamelCase(this string str)
    {
        if (string.IsNullOrWhiteSpace(str)) return str;
        return str.First().ToString().ToUpper() + str[1..];
    }

    [Obsolete("该方法已弃用，请使用 ToUpperCamelCase ")]
    public static string ToUpperFirst(this string str) => ToUpperCamelCase(str);

    [Obsolete("该方法已弃用，请使用 ToLowerCamelCase ")]
    public static string ToLowerFirst(this string str) => ToLowerCamelCase(str);

    /// <summary>
    /// 字符串转驼峰
    /// </summary>
    /// <param name="str"></param>
    /// <param name="delimiter">分隔符</param>
    /// <param name="firstCharToUpper">首字母是否大写（默认小写）</param>
    /// <returns></returns>
    public static string ToCamel(this string str, char delimiter = '_', bool firstCharToUpper = false)
    {
        // The delimiter is put into the pattern as it is, so it is read as regex syntax. Each
        // match starts at a delimiter and runs over the word characters after it, and those
        // include '_'.
        var regex = System.Text.RegularExpressions.Regex.Match(str, $"{delimiter}(\\w*)*");
        while (regex.Success)
        {
            var value = regex.Value;
            while (value.IndexOf(delimiter) >= 0)
            {
                // Takes the delimiter plus the next character. For example, "user_name" matches
                // "_name", so letter is "_n", which becomes "N" and gives "userName".
                var letter = value.Substring(value.IndexOf(delimiter), 2);
                value = value.Replace(letter, letter.Trim(delimiter).ToUpper());
                // string.Replace changes every occurrence in str, not just the matched one.
                str = str.Replace(letter, letter.Trim(delimiter).ToUpper());
            }
            regex = regex.NextMatch();
        }

        // With firstCharToUpper set, "userName" becomes "UserName".
        return firstCharToUpper ? str[0].ToString().ToUpper() + str[1..] : str;
    }

    /// <summary>
    /// 驼峰转下划线
    /// </summary>
    /// <param name="str"></param>
    /// <returns></returns>
    public static string ToUnderline(this string str)
    {
        return str.ToDivisionline('_');
    }

    /// <summary>
    /// 转分割线形式
    /// </summary>
    /// <param name="str"></param>
    /// <param name="delimiter"></param>
    /// <returns></returns>
    public static string ToDivisionline(this string str, char delimiter = '_')
    {
        string result = "";
        for (int i = 0; i < str.Length; i++)
        {
            string upperCurrent = str[i].ToString();
            // Only ASCII A-Z counts as upper case. Each such letter is lowered and gets a
            // delimiter in front of it, except at index 0, so "UserName" gives "user_name" and
            // "ID" gives "i_d".
            if (System.Text.RegularExpressions.Regex.IsMatch(upperCurrent, "[A-Z]"))
            {
                upperCurrent = (i == 0 ? "" : delimiter.ToString()) + upperCurrent.ToLower();
            }
            result += upperCurrent;
        }
        return result;
    }

    /// <summary>
    /// 转为本地路径
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public static string ToLocalFileSystemPath(this string path)
    {
        List<string> pathParts = [];
        // The character class splits on runs of '/', '\\' and also '|'. A leading separator leaves
        // an empty first part, and a trailing one leaves an empty last part.
        pathParts.AddRange(System.Text.RegularExpressions.Regex.Split(path, @"[/|\\]+"));

        string result = System.IO.Path.Combine([.. pathParts]);
        // An empty first part means the path began with a separator, so it is rooted at "/".
        if (pathParts.First() == "")
        {
            // eg:  Linux路径
            result = System.IO.Path.Combine(["/", result]);
        }
        if (pathParts.Last() == "")
        {
            // 文件夹：  
            // 根目录（盘符）：eg: D:/ OR / (Linux)
            //  需要去除;@配置文件中的结尾的/\符
            result = System.IO.Path.Combine(result, " ").TrimEnd();
        }
        return result;
    }

    /// <summary>
    /// 转为web访问路径
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public static string ToWebAccessPath(this string path)
    {
        string scheme = "";
        // The scheme is split off first so that its "://" is not collapsed to a single slash
        // below.
        if (path.StartsWith("http://") || path.StartsWith("https://"))
        {
            var urls = path.Split("://", StringSplitOptions.None);
            if (urls.Length == 2)
            {
                scheme = urls[0] + "://";
                path = urls[1];
            }
        }
        // Every run of '/', '\\' or '|' becomes one '/', so "a\\b//c" gives "a/b/c".
        return scheme + System.Text.RegularExpressions.Regex.Replace(path, "[/|\\\\]+", "/");
    }

    /// <summary>
    /// 获取最多6个字符
    /// </summary>
    /// <param name="str"></param>
    /// <param name="maxLength"></param>
    /// <returns></returns>
    internal static string GetMaxLengthString(this string str, int maxLength = 6)
    {
        // "abcdefgh" gives "abcdef...", so the result can be three characters longer than
        // maxLength.
        return str.Length > maxLength ? str[..maxLength] + "..." : str;
    }

    #endregion
}
