/*
 * Delete error raised when the condition cannot single out the target rows; it carries a fixed
 * message.
 */
namespace BelraNo.Dataview.Exceptions;
/// <summary>
/// 删除失败，请检查删除条件！
/// </summary>
public class DVDeleteAmbiguousDataException : DVDeleteException
{
    private static string ErrorMessage => "删除失败！无法删除不明确的数据，可能是删除条件不完整导致！";
    public DVDeleteAmbiguousDataException(Exception ex)
        : base(ErrorMessage, ex)
    {

    }
    /// <summary>
    /// Passes null as the inner exception.
    /// </summary>
    public DVDeleteAmbiguousDataException()
        : base(ErrorMessage, null)
    {

    }

}
