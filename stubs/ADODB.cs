// Stand-in for ADO (the COM class ADODB.Connection and its Recordset), which Mono cannot activate
// ("Unmanaged activation is not supported"). The program uses it late-bound; this class has the
// members it calls (Open, Execute returning a recordset with EOF, Fields[name].Value, MoveNext,
// Close) over the same SQLite access as the OleDb stand-in.
using System.Collections.Generic;
using System.Data.OleDb;

namespace ADODB
{
	public class Connection
	{
		private OleDbConnection connection;

		public void Open(string connectionString)
		{
			connection = new OleDbConnection(connectionString);
			connection.Open();
		}

		/// <summary>Runs one statement; a query's rows come back as a recordset read in full.</summary>
		public Recordset Execute(string commandText)
		{
			var recordset = new Recordset();
			using (var command = new OleDbCommand(commandText, connection))
			using (OleDbDataReader reader = command.ExecuteReader())
			{
				while (reader.Read())
				{
					var row = new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);
					for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.GetValue(i);
					recordset.Rows.Add(row);
				}
			}
			return recordset;
		}

		public void Close()
		{
			connection?.Dispose();
			connection = null;
		}
	}

	public class Recordset
	{
		internal readonly List<Dictionary<string, object>> Rows = new List<Dictionary<string, object>>();
		private int position;

		public bool EOF => position >= Rows.Count;

		public Fields Fields => new Fields(Rows[position]);

		public void MoveNext() => position++;

		public void Close() => position = Rows.Count;
	}

	public class Fields
	{
		private readonly Dictionary<string, object> row;

		internal Fields(Dictionary<string, object> row)
		{
			this.row = row;
		}

		public Field this[string name] => new Field(row[name]);
	}

	public class Field
	{
		internal Field(object value)
		{
			Value = value;
		}

		public object Value { get; }
	}
}
