namespace Tero;

/// <summary>
/// The values match HTTP status codes.
/// </summary>
public enum TeroStatusCode
{
    /// <summary>
    /// 尚未定義
    /// </summary>
    None = 0,
    /// <summary>
    /// 回應成功
    /// </summary>
    Success = 200,
    /// <summary>
    /// 請求的內容似乎有語法錯誤
    /// </summary>
    BadRequest = 400,
    /// <summary>
    /// 服務似乎不存在
    /// </summary>
    NotFound = 404,
    /// <summary>
    /// 服務功能失靈時回應
    /// </summary>
    ServerError = 500
}
