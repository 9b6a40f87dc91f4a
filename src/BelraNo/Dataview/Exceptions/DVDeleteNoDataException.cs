/*
 * Delete error raised when no row matched the target; the message is fixed.
 */
namespace BelraNo.Dataview.Exceptions;
/// <summary>
/// 删除失败，未命中目标数据 !
/// </summary>
public class DVDeleteNoDataException : DVDeleteException
{
    private static string ErrorMessage => "删除失败！未找到删除的目标数据！";
    public DVDeleteNoDataException(Exception ex)
        : base(ErrorMessage, ex)
    {

    }
    /// <summary>
    /// No inner exception is attached here.
    /// </summary>
    public DVDeleteNoDataException()
        : base(ErrorMessage, null)
    {

    }
}
