/*
 * Switches the connection to another database and returns the previous name, letting a caller
 * switch back later.
 */
using System.Data.Common;

namespace Data.Extensions
{
    public static class SqlExtensions
    {
        public static string? UseDatabase(this SqlDatabase data, string dbname)
		{
            DbConnection c = data.BaseConnection;
			string? v = c.Database;
            c.ChangeDatabase(dbname);
			return v;
        }
	}
}
