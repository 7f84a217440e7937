// Stand-in for the Access database engine (the Jet/ACE OLE DB provider), which Mono does not have
// ("OleDb is not implemented"). It declares the System.Data.OleDb members the program calls, over
// System.Data.SQLite: a session database (.bws) is an SQLite file. "Provider=...;Data Source=PATH;..."
// is read for the path; parameters are positional "?" as in OLE DB. Compiled into the program, these
// types take precedence over Mono's (warning CS0436, silenced for this folder).
using System.Collections.Generic;
using System.Data.SQLite;

namespace System.Data.OleDb
{
	public static class OleDbSchemaGuid
	{
		public static readonly Guid Tables = new Guid("c8b52229-5cf3-11ce-ade5-00aa0044773d");
	}

	public sealed class OleDbConnection : IDisposable
	{
		internal SQLiteConnection Inner;

		public OleDbConnection(string connectionString)
		{
			ConnectionString = connectionString;
		}

		public string ConnectionString { get; set; }

		public ConnectionState State => Inner?.State ?? ConnectionState.Closed;

		/// <summary>The Data Source part of an OLE DB connection string.</summary>
		public static string DataSourceOf(string connectionString)
		{
			foreach (string part in (connectionString ?? "").Split(';'))
			{
				int eq = part.IndexOf('=');
				if (eq > 0 && part.Substring(0, eq).Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
					return part.Substring(eq + 1).Trim().Trim('"');
			}
			throw new ArgumentException("No Data Source in the connection string.");
		}

		public void Open()
		{
			// Like the Access engine, opening a file that is not there fails instead of creating it.
			var builder = new SQLiteConnectionStringBuilder { DataSource = DataSourceOf(ConnectionString), FailIfMissing = true };
			Inner = new SQLiteConnection(builder.ConnectionString);
			Inner.Open();
		}

		public void Close()
		{
			Inner?.Close();
		}

		public void Dispose()
		{
			Inner?.Dispose();
			Inner = null;
		}

		public OleDbTransaction BeginTransaction()
		{
			return new OleDbTransaction(Inner.BeginTransaction());
		}

		public OleDbCommand CreateCommand()
		{
			return new OleDbCommand(null, this);
		}

		/// <summary>Tables: the user tables (TABLE) or views (VIEW) under TABLE_NAME and TABLE_TYPE.</summary>
		public DataTable GetOleDbSchemaTable(Guid schema, object[] restrictions)
		{
			var table = new DataTable("Tables");
			table.Columns.Add("TABLE_NAME", typeof(string));
			table.Columns.Add("TABLE_TYPE", typeof(string));
			string type = restrictions != null && restrictions.Length > 3 ? restrictions[3] as string : null;
			using (var cmd = new SQLiteCommand("SELECT name, type FROM sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite_%' ORDER BY name", Inner))
			using (var reader = cmd.ExecuteReader())
			{
				while (reader.Read())
				{
					string kind = reader.GetString(1) == "view" ? "VIEW" : "TABLE";
					if (type == null || type.Equals(kind, StringComparison.OrdinalIgnoreCase))
						table.Rows.Add(reader.GetString(0), kind);
				}
			}
			return table;
		}
	}

	public sealed class OleDbTransaction : IDisposable
	{
		internal readonly SQLiteTransaction Inner;

		internal OleDbTransaction(SQLiteTransaction inner)
		{
			Inner = inner;
		}

		public void Commit() => Inner.Commit();

		public void Rollback() => Inner.Rollback();

		public void Dispose() => Inner.Dispose();
	}

	public sealed class OleDbParameter
	{
		public OleDbParameter(string name, object value)
		{
			ParameterName = name;
			Value = value;
		}

		public string ParameterName { get; set; }

		public object Value { get; set; }
	}

	public sealed class OleDbParameterCollection : List<OleDbParameter>
	{
		public OleDbParameter AddWithValue(string name, object value)
		{
			var parameter = new OleDbParameter(name, value);
			Add(parameter);
			return parameter;
		}
	}

	public sealed class OleDbCommand : IDisposable
	{
		public OleDbCommand(string commandText = null, OleDbConnection connection = null, OleDbTransaction transaction = null)
		{
			CommandText = commandText;
			Connection = connection;
			Transaction = transaction;
		}

		public string CommandText { get; set; }

		public OleDbConnection Connection { get; set; }

		public OleDbTransaction Transaction { get; set; }

		public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

		internal SQLiteCommand Build()
		{
			var cmd = new SQLiteCommand(CommandText, Connection.Inner, Transaction?.Inner);
			// OLE DB binds by position: the names are ignored and each value fills the next "?".
			foreach (OleDbParameter p in Parameters)
				cmd.Parameters.Add(new SQLiteParameter { Value = p.Value ?? DBNull.Value });
			return cmd;
		}

		public int ExecuteNonQuery()
		{
			using (var cmd = Build()) return cmd.ExecuteNonQuery();
		}

		public object ExecuteScalar()
		{
			using (var cmd = Build()) return cmd.ExecuteScalar();
		}

		public OleDbDataReader ExecuteReader(CommandBehavior behavior = CommandBehavior.Default)
		{
			// The command stays with its reader: SQLite reads rows through it until the reader ends.
			return new OleDbDataReader(Build().ExecuteReader(behavior));
		}

		public void Dispose()
		{
		}
	}

	public sealed class OleDbDataReader : IDataRecord, IDisposable
	{
		internal readonly SQLiteDataReader Inner;

		internal OleDbDataReader(SQLiteDataReader inner)
		{
			Inner = inner;
		}

		public bool Read() => Inner.Read();

		public bool HasRows => Inner.HasRows;

		public int FieldCount => Inner.FieldCount;

		public object this[int i] => Inner.GetValue(i);

		public object this[string name] => Inner.GetValue(Inner.GetOrdinal(name));

		public string GetName(int i) => Inner.GetName(i);

		public int GetOrdinal(string name) => Inner.GetOrdinal(name);

		public object GetValue(int i) => Inner.GetValue(i);

		public int GetValues(object[] values) => Inner.GetValues(values);

		public bool IsDBNull(int i) => Inner.IsDBNull(i);

		// SQLite keeps a value's own storage class; Access converts to the column's type, so do the same.
		public string GetString(int i) => Convert.ToString(Inner.GetValue(i));

		public int GetInt32(int i) => Convert.ToInt32(Inner.GetValue(i));

		public short GetInt16(int i) => Convert.ToInt16(Inner.GetValue(i));

		public double GetDouble(int i) => Convert.ToDouble(Inner.GetValue(i));

		public bool GetBoolean(int i) => Convert.ToBoolean(Inner.GetValue(i));

		public DateTime GetDateTime(int i) => Convert.ToDateTime(Inner.GetValue(i));

		public long GetInt64(int i) => Convert.ToInt64(Inner.GetValue(i));

		public decimal GetDecimal(int i) => Convert.ToDecimal(Inner.GetValue(i));

		public float GetFloat(int i) => Convert.ToSingle(Inner.GetValue(i));

		public byte GetByte(int i) => Convert.ToByte(Inner.GetValue(i));

		public char GetChar(int i) => Convert.ToChar(Inner.GetValue(i));

		public Guid GetGuid(int i) => Inner.GetGuid(i);

		public long GetBytes(int i, long offset, byte[] buffer, int bufferOffset, int length) => Inner.GetBytes(i, offset, buffer, bufferOffset, length);

		public long GetChars(int i, long offset, char[] buffer, int bufferOffset, int length) => Inner.GetChars(i, offset, buffer, bufferOffset, length);

		public IDataReader GetData(int i) => Inner.GetData(i);

		public string GetDataTypeName(int i) => Inner.GetDataTypeName(i);

		public Type GetFieldType(int i) => Inner.GetFieldType(i);

		public DataTable GetSchemaTable() => Inner.GetSchemaTable();

		public void Close() => Inner.Close();

		public void Dispose() => Inner.Dispose();
	}

	public sealed class OleDbDataAdapter
	{
		private readonly OleDbCommand select;

		public OleDbDataAdapter(string selectCommandText, string connectionString)
		{
			select = new OleDbCommand(selectCommandText, new OleDbConnection(connectionString));
		}

		public int Fill(DataTable table)
		{
			using (OleDbConnection connection = select.Connection)
			{
				connection.Open();
				// As OLE DB's Fill: the source's keys and constraints are not taken over.
				using (var adapter = new SQLiteDataAdapter(select.Build()))
					return adapter.Fill(table);
			}
		}
	}

	public sealed class OleDbCommandBuilder
	{
		public OleDbCommandBuilder(OleDbDataAdapter adapter)
		{
			DataAdapter = adapter;
		}

		public OleDbDataAdapter DataAdapter { get; }

		public ConflictOption ConflictOption { get; set; }
	}

	/// <summary>Lists the one provider this stand-in serves under SOURCES_NAME.</summary>
	public sealed class OleDbEnumerator
	{
		public DataTable GetElements()
		{
			var table = new DataTable();
			table.Columns.Add("SOURCES_NAME", typeof(string));
			table.Columns.Add("SOURCES_DESCRIPTION", typeof(string));
			table.Rows.Add("Microsoft.ACE.OLEDB.12.0", "Access database engine stand-in over SQLite");
			return table;
		}
	}
}
