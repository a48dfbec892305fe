/*
 * Reads columns of the current IDataReader row by column name rather than by ordinal. The typed
 * getters look up the ordinal and call the reader's own typed method, the Null variants substitute
 * a default for database NULL, and ToDictionary copies the whole row keyed by column name.
 */
using System;
using System.Data;
using g;

namespace Data.Extensions
{
    public static class DataReaderExtensions
    {
        /// <summary>
        /// These three go through the cstr and convert helpers instead of a typed reader call.
        /// </summary>
        public static string ReadString(this IDataReader dr, string name) => dr[name].cstr();
        public static int ReadInt32(this IDataReader dr, string name) => dr[name].convert<int>();
        public static decimal ReadDecimal(this IDataReader dr, string name) => dr[name].convert<decimal>();

        public static int GetInt32(this IDataReader dr, string name)
		{
			return dr.GetInt32(dr.GetOrdinal(name));
		}
		/// <summary>
		/// A NULL column yields 0, so callers cannot tell it from a stored 0.
		/// </summary>
		public static int GetInt32Null(this IDataReader dr, string name)
		{
			int ordinal = dr.GetOrdinal(name);
			return dr.IsDBNull(ordinal) ? 0 : dr.GetInt32(ordinal);
		}
		public static long GetInt64(this IDataReader dr, string name)
		{
			return dr.GetInt64(dr.GetOrdinal(name));
		}
		public static float GetSingle(this IDataReader dr, string name)
		{
			return dr.GetFloat(dr.GetOrdinal(name));
		}
		public static double GetDouble(this IDataReader dr, string name)
		{
			return dr.GetDouble(dr.GetOrdinal(name));
		}
		public static decimal GetDecimal(this IDataReader dr, string name)
		{
			return dr.GetDecimal(dr.GetOrdinal(name));
		}
		public static string GetString(this IDataReader dr, string name)
		{
			return dr.GetString(dr.GetOrdinal(name));
		}
		public static string GetStringNull(this IDataReader dr, string name)
		{
			int ordinal = dr.GetOrdinal(name);
			// A NULL column yields an empty string.
			return dr.IsDBNull(ordinal) ? string.Empty : dr.GetString(ordinal);
		}
		public static DateTime GetDateTime(this IDataReader dr, string name)
		{
			return dr.GetDateTime(dr.GetOrdinal(name));
		}

		public static ObjectDictionary ToDictionary(this IDataReader dr)
		{
			var dic = new ObjectDictionary();
			ToDictionary(dr, dic);
			return dic;
		}

		public static void ToDictionary(this IDataReader dr, ObjectDictionary dic)
		{
			for (int i = 0; i < dr.FieldCount; i++)
			{
				// NULL columns are stored as null rather than DBNull, so callers can test the
				// dictionary value against null.
				if (dr.IsDBNull(i))
				{
					dic[dr.GetName(i)] = null;
				}
				else
				{
					dic[dr.GetName(i)] = dr[i];
				}
			}
		}
	}
}
