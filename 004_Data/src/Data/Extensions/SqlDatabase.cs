/*
 * Gives the data-access base IDisposable, so a using block ends with Close.
 */
using System;
using DataAccess = g.xda;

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
