namespace BelraNo.FriendlyException;

/// <summary>
/// 友好异常
/// </summary>
public static class Oops
{
    /// <summary>
    /// 创建友好异常，消息中的 {0}… 由 args 填入
    /// </summary>
    /// <param name="errorMessage">异常消息</param>
    /// <param name="args">格式参数</param>
    /// <returns></returns>
    public static Exception Bah(string errorMessage, params object[] args)
    {
        // Without args the message is kept as is, so braces in a passed-on message do not break it.
        return new AppFriendlyException(args is { Length: > 0 } ? string.Format(errorMessage, args) : errorMessage);
    }
}

/// <summary>
/// 可直接展示给用户的异常
/// </summary>
public class AppFriendlyException : Exception
{
    /// <summary>
    /// 友好异常
    /// </summary>
    /// <param name="message">异常消息</param>
    public AppFriendlyException(string message) : base(message)
    {
    }
}
