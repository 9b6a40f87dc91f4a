/*
 * Delete error raised when other data still depends on the row, with a fixed message.
 */
namespace BelraNo.Dataview.Exceptions;
/// <summary>
/// 删除失败，存在外键依赖数据
/// </summary>
public class DvDeletePresenceDependentDataException : DVDeleteException
{
    private static string ErrorMessage => "删除失败！该数据被其他数据依赖，请先删除关联数据！";
    public DvDeletePresenceDependentDataException(Exception ex)
        : base(ErrorMessage, ex)
    {

    }
    /// <summary>
    /// Use this overload when no underlying exception caused the failure.
    /// </summary>
    public DvDeletePresenceDependentDataException()
        : base(ErrorMessage, null)
    {

    }
}
