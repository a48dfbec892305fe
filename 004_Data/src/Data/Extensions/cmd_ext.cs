/*
 * Command helpers for binding parameters and for turning a command whose text is a table name into
 * an INSERT or UPDATE. The parameters' names become the column list and their values are bound to
 * positional ? placeholders in the same order, so the provider must accept ? placeholders.
 */
using System.Collections;
using System.Data.Common;

namespace Data.Extensions
{
	public static class cmd_ext
	{
		public static DbCommand addParam(this DbCommand cmd, string name, object value, bool condition = true)
		{
			if (condition)
			{
				DbParameter p = cmd.CreateParameter();
				cmd.Parameters.Add(p);
				// A null name leaves the parameter unnamed, which is how add_params binds
				// positional arguments.
				if (name != null)
				{
					p.ParameterName = name;
				}
				p.Value = value;
			}
			return cmd;
		}
		public static DbCommand addParam(this DbCommand cmd, IDictionary dic)
		{
			foreach (DictionaryEntry de in dic)
			{
				addParam(cmd, de.Key.ToString(), de.Value, true);
			}
			return cmd;
		}

		public static DbDataReader get_reader(this DbCommand cmd)
		{
			return cmd.ExecuteReader();
		}

		public static int RunNonQuery(this DbCommand cmd)
		{
			return cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// An id of 0 means a new row and inserts; any other id updates the row whose id column
		/// equals it.
		/// </summary>
		public static int RunNonQuery(this DbCommand cmd, int id)
		{
			if (id == 0)
			{
				return insert(cmd);
			}
			else
			{
				return update(cmd, "id", id);
			}
		}

		public static int insert(this DbCommand cmd)
		{
			string tableName = cmd.CommandText;
			var sb = new System.Text.StringBuilder();
			sb.Append("INSERT INTO ").Append(tableName).Append('(');
			var sbval = new System.Text.StringBuilder();
			bool first = true;
			// For example, CommandText users with parameters name and age builds INSERT INTO
			// users(name,age) VALUES(?,?).
			foreach (DbParameter p in cmd.Parameters)
			{
				if (first)
				{
					first = false;
				}
				else
				{
					sb.Append(',');
					sbval.Append(',');
				}
				sb.Append(p.ParameterName);
				sbval.Append('?');
			}
			sb.Append(") VALUES(");
			sb.Append(sbval);
			sb.Append(")");

			cmd.CommandText = sb.ToString();
			cmd.CommandType = System.Data.CommandType.Text;
			return RunNonQuery(cmd);
		}

		public static int update(this DbCommand cmd, int id)
		{
			return update(cmd, "id", id);
		}

		public static int update(this DbCommand cmd, string key, object value)
		{
			string tableName = cmd.CommandText;
			var sb = new System.Text.StringBuilder();
			sb.Append("UPDATE " + tableName + " SET ");
			bool first = true;
			foreach (DbParameter p in cmd.Parameters)
			{
				if (first)
				{
					first = false;
				}
				else
				{
					sb.Append(',');
				}
				sb.Append(p.ParameterName).Append("=?");
			}

			sb.Append(" WHERE");
			sb.Append(' ').Append(key).Append("=?");
			// The key parameter is appended after the SET parameters so its value lines up with
			// the final ? in WHERE, as in UPDATE users SET name=?,age=? WHERE id=?.
			DbParameter pkey = cmd.CreateParameter();
			pkey.ParameterName = key;
			pkey.Value = value;
			cmd.Parameters.Add(pkey);

			cmd.CommandText = sb.ToString();
			cmd.CommandType = System.Data.CommandType.Text;
			return RunNonQuery(cmd);
		}
	}
}
