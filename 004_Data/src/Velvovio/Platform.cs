/*
 * Exposes the external-storage root path as taken from Jalmevik.NoName.
 */
namespace Velvovio
{
	public static class Platform
	{
		/// <summary>
		/// 外部存储的根目录；桌面上就是程序所在的目录
		/// </summary>
		public static string ExDiskPath => Jalmevik.NoName.GetStorageCardPath();
	}
}
