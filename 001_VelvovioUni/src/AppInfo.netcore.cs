/*
 * Supplies the IAppInfo implementation that AppInfo creates lazily, returning a fixed build
 * string.
 */
using System.Runtime.Versioning;


namespace Velvovio.Uni
{
	internal class AppInfoImpl : IAppInfo
	{   
        #region Constructors

        public AppInfoImpl()
        {
        }

		#endregion

		#region IAppInfo implementation

		public string BuildString => "123";
		
		#endregion
	}
}
