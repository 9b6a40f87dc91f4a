/*
 * Tests the string extension helpers: base64 round trips, conversion between underscore and camel
 * naming, and path normalization.
 */
namespace BelraNo.Tests;

public class StringExtensionsTests
{
    [Fact]
    public void Strings_convert_between_forms()
    {
        Assert.Equal("5L2g5aW9IGJlbHJh", "你好 belra".EncodeBase64());
        Assert.Equal("你好 belra", "5L2g5aW9IGJlbHJh".DecodeBase64());
        // Text outside the base64 alphabet must throw FormatException.
        Assert.Throws<FormatException>(() => "not base64!".DecodeBase64());

        Assert.Equal("user_name_id", "UserNameId".ToUnderline());
        Assert.Equal("userNameId", "user_name_id".ToCamel());
        Assert.Equal("UserNameId", "user_name_id".ToCamel(firstCharToUpper: true));

        var sep = Path.DirectorySeparatorChar;
        // Mixed and doubled slashes collapse to one platform separator each, and the trailing one
        // is kept.
        Assert.Equal($"{sep}data{sep}files{sep}", @"/data\\files//".ToLocalFileSystemPath());
        // The scheme's double slash survives, while later doubled slashes and backslashes become
        // single forward slashes.
        Assert.Equal("https://host/a/b/c", @"https://host//a\b//c".ToWebAccessPath());
    }
}
