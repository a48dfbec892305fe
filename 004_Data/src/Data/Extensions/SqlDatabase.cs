using System;

namespace Data.Extensions
{
	public abstract class SqlDatabase : DataAccess, IDisposable
	{
		public void Dispose()
		{
			Close();
		}
	}
}
