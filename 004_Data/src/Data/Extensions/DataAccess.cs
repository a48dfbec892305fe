/*
 * Abstract database access: a subclass supplies the provider connection and data adapter, and the
 * query helpers create a command on that shared connection, attach the current Transaction, bind
 * arguments through add_params and run it. Open must come before queries, because reading
 * BaseConnection only creates the connection and does not open it. Name pairs such as table and
 * get_table forward to the same CommandType overload. trans places a transaction in shared state,
 * so every helper called inside its delegate joins it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Data.Extensions;

namespace g
{
	public abstract class xda
	{
		/// <summary>
		/// Null until BaseConnection is first read, and null again after Close; Close tests this
		/// field so it never creates a connection only to dispose it.
		/// </summary>
		private DbConnection? __BaseConnection = null;

		public DbConnection BaseConnection
		{
			get
			{
				if (__BaseConnection == null)
				{
					__BaseConnection = GetConnection();
				}
				return __BaseConnection;
			}
			protected set
			{
				__BaseConnection = value;
			}
		}
		public virtual string? ConnectionString { get; set; }
		public virtual int CommandTimeout { get; set; }
		public DbTransaction? Transaction { get; protected set; }

		~xda()
		{
			Close();
		}
		/// <summary>
		/// Provider subclasses override this; the base version throws, so the first BaseConnection
		/// read fails on a subclass that does not.
		/// </summary>
		protected virtual DbConnection GetConnection()
		{
			throw new NotImplementedException();
		}
		protected abstract DbDataAdapter GetDataAdapter(DbCommand command);

		public virtual int LastInsertID
		{
			get => throw new NotImplementedException();
		}

		public virtual int FoundRowCount
		{
            get => throw new NotSupportedException();
		}

		public virtual void Open()
		{
			Open(ConnectionString!);
		}
		public void Open(string connstr)
		{
			// Reopening first closes and disposes any existing connection, which also resets
			// CommandTimeout to 0, before the new string is applied.
			Close();
			ConnectionString = connstr;
			BaseConnection.ConnectionString = ConnectionString;
			BaseConnection.Open();
		}
		public void Open(string format, params object[] args)
		{
			Open(string.Format(format, args));
		}
		public virtual void Close()
		{
			if (__BaseConnection == null) return;

			if (BaseConnection.State == ConnectionState.Open)
			{
				BaseConnection.Close();
			}

			__BaseConnection.Dispose();
			__BaseConnection = null;
			ConnectionString = null;
			CommandTimeout = 0;
		}
		public int ExecuteSql(string sql, params object[] args)
		{
			return ExecuteSql(CommandType.Text, sql, args);
		}
		public int ExecuteSql(CommandType type, string sql, params object[] args)
		{
			using (var cmd = BaseConnection.CreateCommand())
			{
				// Transaction is null outside trans, so the command then runs on its own.
				cmd.Transaction = Transaction;
				cmd.CommandType = type;
				cmd.CommandText = sql;
				add_params(cmd, args);
				return cmd.ExecuteNonQuery();
			}
		}

		public int execproc(string sql, params object[] args)
		{
			return ExecuteSql(CommandType.StoredProcedure, sql, args);
		}

		public DbDataReader readerx(string sql, params object[] args)
		{
			return get_reader(CommandType.Text, sql, args);
		}
		public DbDataReader get_reader(string sql, params object[] args)
		{
			return get_reader(CommandType.Text, sql, args);
		}
		public DbDataReader get_reader(CommandType type, string sql, params object[] args)
		{
			using (var cmd = BaseConnection.CreateCommand())
			{
				cmd.Transaction = Transaction;
				cmd.CommandType = type;
				cmd.CommandText = sql;
				add_params(cmd, args);
				return cmd.ExecuteReader();
			}
		}
		public DataTable table(string sql, params object[] args)
		{
			return get_table(CommandType.Text, sql, args);
		}
		public DataTable get_table(string sql, params object[] args)
		{
			return get_table(CommandType.Text, sql, args);
		}
		public DataTable get_table(CommandType type, string sql, params object[] args)
		{
			using (var cmd = BaseConnection.CreateCommand())
			{
				cmd.Transaction = Transaction;
				cmd.CommandType = type;
				cmd.CommandText = sql;
				add_params(cmd, args);
				var dt = new DataTable();
				// The provider adapter comes from the subclass; Fill loads every row before the
				// command is disposed, so the table outlives it.
				using (var da = GetDataAdapter(cmd))
				{
					da.Fill(dt);
				}
				return dt;
			}
		}
		public DbDataReader reader(string sql, params object[] args)
		{
			return get_table_reader(CommandType.Text, sql, args);
		}
		public DbDataReader get_table_reader(string sql, params object[] args)
		{
			return get_table_reader(CommandType.Text, sql, args);
		}
		public DbDataReader get_table_reader(CommandType type, string sql, params object[] args)
		{
			// The reader walks the in-memory DataTable, not the live result, so it needs no open
			// connection once it is returned.
			return get_table(type, sql, args).CreateDataReader();
		}
		public object? value(string sql, params object[] args)
		{
			return get_object(CommandType.Text, sql, args);
		}
		public object? get_object(string sql, params object[] args)
		{
			return get_object(CommandType.Text, sql, args);
		}
		public object? get_object(CommandType type, string sql, params object[] args)
		{
			using (var cmd = BaseConnection.CreateCommand())
			{
				cmd.Transaction = Transaction;
				cmd.CommandType = type;
				cmd.CommandText = sql;
				add_params(cmd, args);
				return cmd.ExecuteScalar();
			}
		}
		public bool exist(string sql, params object[] args)
		{
			return exists(CommandType.Text, sql, args);
		}
		public bool exists(string sql, params object[] args)
		{
			return exists(CommandType.Text, sql, args);
		}
		public bool exists(CommandType type, string sql, params object[] args)
		{
			// ExecuteScalar gives null when there are no rows, so this is false then; a row whose
			// first column is NULL returns DBNull and counts as existing.
			return get_object(type, sql, args) != null;
		}
		public string? GetStringValue(string sql, params object[] args)
		{
			return get_object(sql, args).as_string();
		}
		public string? get_string(string sql, params object[] args)
		{
			return get_object(sql, args).as_string();
		}
		public int GetInt32Value(string sql, params object[] args)
		{
			return get_object(sql, args).as_int32();
		}
		public int get_int32(string sql, params object[] args)
		{
			return get_object(sql, args).as_int32();
		}
		public decimal GetDecimalValue(string sql, params object[] args)
		{
			var o = get_object(sql, args);
			// No row (null) and a NULL column (DBNull) both give zero.
			if (o == null || o is DBNull) return decimal.Zero;
			else return Convert.ToDecimal(o);
		}
        public decimal get_decimal(string sql, params object[] args)
        {
            var o = get_object(sql, args);
            if (o == null || o is DBNull) return decimal.Zero;
            else return Convert.ToDecimal(o);
        }

        public DbCommand createCommand(string format, params object[] args)
		{
			return create_command(CommandType.Text, format, args);
		}
		public virtual DbCommand create_command(CommandType type, string format, params object[] args)
		{
			var cmd = BaseConnection.CreateCommand();
			cmd.Transaction = Transaction;
			cmd.CommandType = type;
			// The arguments are formatted into the SQL text, not bound as parameters; the caller
			// adds parameters with addParam and owns disposal of the returned command.
			cmd.CommandText = string.Format(format, args);
			return cmd;
		}
		public virtual DbCommand create_text(string format, params object[] args)
		{
			return create_command(CommandType.Text, format, args);
		}
		public virtual DbCommand create_proc(string name)
		{
			// string.Format still runs with no arguments, so braces in the name are interpreted:
			// "{{" becomes "{" and a lone "{" throws FormatException.
			return create_command(CommandType.StoredProcedure, name, Array.Empty<object>());
		}
		public delegate void transaction_router();
		public void trans(transaction_router router, bool enabled = true)
		{
			if (enabled)
			{
				using (var trans = BaseConnection.BeginTransaction())
				{
					try
					{
						ExecuteSql("SET autocommit=0");
						Transaction = trans;
						router();
						Transaction = null;
						trans.Commit();
					}
					catch
					{
						// Any exception from the delegate or from the commit rolls back and is
						// rethrown; the finally block still clears Transaction and restores
						// autocommit.
						trans.Rollback();
						throw;
					}
					finally
					{
						Transaction = null;
						ExecuteSql("SET autocommit=1");
					}
				}
			}
			else
			{
				// With enabled false the delegate runs directly with whatever Transaction is
				// already set, so a nested call joins an outer transaction.
				router();
			}
		}

		protected virtual void CreateProcedureParameters(DbCommand cmd, string procname, object[] args)
		{
			// Names come from GetProcedureParameterNames, which by default yields @param0, @param1
			// and so on by position; a subclass can override it to return real procedure parameter
			// names. The name array must have at least args.Length entries.
			string[] pnames = GetProcedureParameterNames(procname, args.Length);
			for (int i = 0; i < args.Length; i++)
			{
				DbParameter p = cmd.CreateParameter();
				p.ParameterName = pnames[i];
				p.Value = args[i];
				cmd.Parameters.Add(p);
			}
		}

		protected virtual string[] GetProcedureParameterNames(string procname, int length)
		{
			string[] pnames = new string[length];
			for (int i = 0; i < length; i++)
			{
				pnames[i] = string.Format("@param{0}", i);
			}
			return pnames;
		}

		internal static void add_params(DbCommand cmd, object[] args)
		{
			if (args.Length == 0) return;

			// A single dictionary argument becomes named parameters, one per entry and named by
			// its key; any other argument list becomes unnamed parameters in order, so the SQL
			// must use positional placeholders. For example, args (5, "a") add two unnamed
			// parameters valued 5 and "a".
			if (args.Length == 1 && args[0] is IDictionary)
			{
				var dic = args[0] as IDictionary;
				cmd.addParam(dic!);
			}
			else
			{
				foreach (object o in args)
				{
					cmd.addParam(null!, o, true);
				}
			}
		}

		protected xda() { }
	}
}
