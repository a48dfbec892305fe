/*
 * Turns query results from the data-access base into dictionaries and arrays: each method runs
 * get_table, then copies the first row or every row, keyed by column name. Overloads that take a
 * dictionary or list fill the caller's object, and the others create one and delegate to them.
 */
using System.Collections.Generic;
using System.Data;
using DataAccess = g.xda;

namespace Data.Extensions
{
	public static class DataAdapterExtensions
	{
		public static ObjectDictionary? sql_to_ndic(this DataAccess data, string format, params object[] args)
		{
			var ret = sql_to_dic(data, true, format, args);
			// An empty result means no columns were copied, which is reported as null instead of
			// an empty dictionary.
			return ret.Count > 0 ? ret : null;
		}
		public static ObjectDictionary sql_to_dic(this DataAccess data, string format, params object[] args)
		{
			return sql_to_dic(data, false, format, args);
		}
		public static void sql_to_dic(this DataAccess data, ObjectDictionary dic, string format, params object[] args)
		{
			data.sql_to_dic(dic, false, format, args);
		}
		public static ObjectDictionary sql_to_dic(this DataAccess data, bool allownone, string format, params object[] args)
		{
			var dic = new ObjectDictionary();
			data.sql_to_dic(dic, allownone, format, args);
			return dic;
		}
		public static void sql_to_dic(this DataAccess data, ObjectDictionary dic, bool allownone, string format, params object[] args)
		{
			using (var dt = data.get_table(format, args))
			{
				var cols = dt.Columns;
				// Only the first row is copied and later rows are ignored; with no rows and
				// allownone false, Rows[0] throws instead of returning.
				if (dt.Rows.Count == 0 & allownone) return;
				DataRow row = dt.Rows[0];
				for (int i = 0; i < cols.Count; i++)
				{
					dic[cols[i].ColumnName] = row[i];
				}
			}
		}

		public static List<ObjectDictionary> sql_to_dic_list(this DataAccess data, string format, params object[] args)
		{
			var list = new List<ObjectDictionary>();
			data.sql_to_dic_list(list, format, args);
			return list;
		}
		public static void sql_to_dic_list(this DataAccess data, List<ObjectDictionary> list, string format, params object[] args)
		{
			using (var dt = data.get_table(format, args))
			{
				var cols = dt.Columns;
				foreach (DataRow row in dt.Rows)
				{
					// Each row becomes its own dictionary, so the list gets one entry per row, or
					// none for an empty result.
					list.Add((row).ToDictionary(cols));
				}
			}
		}
		public static List<object?[]> sql_to_array_list(this DataAccess data, string format, params object[] args)
		{
			var list = new List<object?[]>();
			data.sql_to_array_list(list, format, args);
			return list;
		}
		public static void sql_to_array_list(this DataAccess data, List<object?[]> list, string format, params object[] args)
		{
			using (var dt = data.get_table(format, args))
			{
				foreach (DataRow v in dt.Rows)
				{
					// ItemArray gives the row's values in column order.
					list.Add(v.ItemArray);
				}
			}
		}
		public static ObjectDictionary ToDictionary(this DataRow row, DataColumnCollection cols)
		{
			var dic = new ObjectDictionary();
			for (int i = 0; i < cols.Count; i++)
			{
				dic[cols[i].ColumnName] = row[i];
			}
			return dic;
		}
	}
}
