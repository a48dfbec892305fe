/*
 * Scanner for environments with no scanner hardware: starting a scan only writes a debug line and
 * never reports a code.
 */
using System.Diagnostics;

namespace Velvovio.Uni.Devices.Windows
{
    /// <summary>
    /// 虚拟扫描器，用于测试 无法获取硬件对象的环境
    /// </summary>
    public class VirtualScanner : SysScanner
	{
		protected override Task OnStartScan()
		{
            Debug.WriteLine("VirtualScanner: no actual scanner");
			return Task.CompletedTask;
		}
	}
}
