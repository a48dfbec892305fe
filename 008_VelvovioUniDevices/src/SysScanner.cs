/*
 * Abstract scanner service reached through a static Default instance. StartScan and Destroy
 * forward to it, and subclasses report scanned codes through OnCompleted, which raises Completed.
 */
namespace Velvovio.Uni.Devices
{
    /// <summary>
    /// 自动化 管理扫码枪接口
    /// </summary>
    public abstract class SysScanner
    {
        protected abstract Task OnStartScan();
        public static SysScanner Default { get; set; }
        /// <summary>
        /// Default must be assigned before this is called, or the call throws.
        /// </summary>
        public static Task StartScan()
        {
            return Default.OnStartScan();
        }
        public event Action<string> Completed;
        protected virtual void OnCompleted(string code)
        {
            this.Completed?.Invoke(code);
        }
        public static void Destroy()
        {
            Default.OnDestroy();
        }
        protected virtual void OnDestroy()
        {
        }
    }
}
