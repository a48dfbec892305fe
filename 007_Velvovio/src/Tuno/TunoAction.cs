namespace Tuno;

/// <summary>
/// Verbs for the tuno channel.
/// </summary>
public enum TunoAction
{
    Unknown = 0,
    /// <summary>
    /// 未連線前動詞，用認證管道會用上
    /// </summary>
    Authen = 1,
    /// <summary>
    /// 建立管道
    /// </summary>
    Connect = 2,
    /// <summary>
    /// 送資料過去
    /// </summary>
    Call = 3,
    /// <summary>
    /// 主動匯報，存根無回應
    /// </summary>
    Report = 4
}
