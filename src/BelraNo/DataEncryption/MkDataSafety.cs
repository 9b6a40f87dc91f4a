using System.Security.Cryptography;
using System.Text;

namespace BelraNo.DataEncryption;

/// <summary>
/// 前端传输数据的解密：AES（CBC，PKCS7），密钥为 AppSettings:AppKey 的 SHA-256，
/// 密文为 Base64(16 字节 IV + 密文)
/// </summary>
public static class MkDataSafety
{
    /// <summary>
    /// 解密数据；不是有效密文时抛出异常
    /// </summary>
    public static string DecryptData(string data)
    {
        var bytes = Convert.FromBase64String(data);
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(SysaLio.Settings.AppKey));
        return Encoding.UTF8.GetString(aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16)));
    }
}
