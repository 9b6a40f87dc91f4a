/*
 * Save error raised when there is nothing to save; the message is fixed.
 */
namespace BelraNo.Dataview.Exceptions;
/// <summary>
/// 保存失败，没有要保存的数据
/// </summary>
public class DvSaveNoDataException : DVSaveException
{
    private static string ErrorMessage => "保存失败！无法保存空数据！";
    /// <summary>
    /// Wraps the underlying exception as the inner exception.
    /// </summary>
    public DvSaveNoDataException(Exception ex)
        : base(ErrorMessage, ex)
    {

    }
    public DvSaveNoDataException()
        : base(ErrorMessage, null)
    {

    }

}
