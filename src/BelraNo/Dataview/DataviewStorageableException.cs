/*
 * Exception for a failed Dataview save, carrying the cause as its inner exception.
 */
namespace BelraNo.Dataview;

/// <summary>
/// Dataview 保存失败
/// </summary>
public class DataviewStorageableException : Exception
{
    public DataviewStorageableException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
