namespace Tero;

/// <summary>
/// Records the channel a request came in on.
/// </summary>
public enum RequestFrom
{
    /// <summary>
    /// http://
    /// </summary>
    HTTP,
    /// <summary>
    /// tero://
    /// </summary>
    TERO,
    /// <summary>
    /// 由 tuno 傳來的請求
    /// </summary>
    TUNO
}
