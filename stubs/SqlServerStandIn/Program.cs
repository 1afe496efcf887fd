// Stand-in for SQL Server, used for local runs and tests. It loads the SQL Server schema into SQLite,
// listens on 127.0.0.1 and runs every statement it receives over TDS (Tds.cs) in SQLite, after
// translating the T-SQL that SqlServerDataProvider writes and SQLite lacks.
// Settings: --port N / STANDIN_PORT (14330), --db FILE / STANDIN_DB (in memory), --schema FILE / STANDIN_SCHEMA.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

class Result
{
	public string[] Names;
	public char[] Kinds;	// I int, L bigint, B bit, D datetime, F float, S nvarchar(max), X varbinary(max)
	public List<object[]> Rows = new List<object[]>();
	public long Count;
	public byte Cmd;
}

static class Program
{
	static SqliteConnection db;
	static readonly object gate = new object();
	const RegexOptions I = RegexOptions.IgnoreCase;

	static string Setting(string[] args, string arg, string env, string def)
	{
		int i = Array.IndexOf(args, arg);
		if (i >= 0 && i + 1 < args.Length) return args[i + 1];
		return Environment.GetEnvironmentVariable(env) ?? def;
	}

	static void Main(string[] args)
	{
		int port = int.Parse(Setting(args, "--port", "STANDIN_PORT", "14330"));
		string schema = Setting(args, "--schema", "STANDIN_SCHEMA", Path.Combine(AppContext.BaseDirectory, "SqlServer.sql"));
		db = new SqliteConnection("Data Source=" + Setting(args, "--db", "STANDIN_DB", ":memory:"));
		db.Open();
		string script = Regex.Replace(File.ReadAllText(schema), @"^\s*CREATE\s+TABLE\s+", "CREATE TABLE IF NOT EXISTS ", I | RegexOptions.Multiline);
		string err = Run(script, new Dictionary<string, object>(), new List<Result>());
		if (err != null) throw new Exception("schema " + schema + ": " + err);
		TcpListener listener = new TcpListener(IPAddress.Loopback, port);
		listener.Start();
		Console.WriteLine("SQL Server stand-in on 127.0.0.1," + port + " with " + schema);
		while (true)
		{
			TcpClient client = listener.AcceptTcpClient();
			new Thread(() => Tds.Serve(client)) { IsBackground = true }.Start();
		}
	}

	// Splits a batch into statements: at ';' and where a new statement keyword starts at top level.
	static List<string> Split(string sql)
	{
		List<string> list = new List<string>();
		int start = 0, depth = 0, i = 0;
		string first = null, prev = null;
		bool values = false;
		while (i < sql.Length)
		{
			char c = sql[i];
			if (c == '\'' || c == '"' || c == '[')
			{
				char end = c == '[' ? ']' : c;
				for (i++; i < sql.Length; i++)
					if (sql[i] == end) { if (i + 1 < sql.Length && sql[i + 1] == end) i++; else break; }
				i++;
			}
			else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-') { while (i < sql.Length && sql[i] != '\n') i++; }
			else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*') { int e = sql.IndexOf("*/", i + 2); i = e < 0 ? sql.Length : e + 2; }
			else if (char.IsLetter(c) || c == '_' || c == '@')
			{
				int s = i;
				while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '$')) i++;
				string w = sql.Substring(s, i - s).ToUpperInvariant();
				if (depth == 0 && first != null && Regex.IsMatch(w, "^(SELECT|INSERT|UPDATE|DELETE|CREATE|DROP)$")
					&& !(first == "INSERT" && !values) && !Regex.IsMatch(prev, "^(UNION|ALL|EXCEPT|INTERSECT|AS)$"))
				{
					list.Add(sql.Substring(start, s - start));
					start = s;
					first = null;
					values = false;
				}
				if (first == null) first = w;
				if (w == "VALUES") values = true;
				prev = w;
			}
			else
			{
				if (c == '(') depth++;
				else if (c == ')') depth--;
				else if (c == ';' && depth == 0)
				{
					list.Add(sql.Substring(start, i - start));
					start = i + 1;
					first = null;
					values = false;
				}
				i++;
			}
		}
		list.Add(sql.Substring(start));
		return list.FindAll(s => s.Trim().Length != 0);
	}

	static string Translate(string s, long rowcount)
	{
		s = Regex.Replace(s, @"^(\s*--[^\n]*)+", "");
		s = Regex.Replace(s, @"@@ROWCOUNT\b", rowcount.ToString(), I);
		s = Regex.Replace(s, @"\bSCOPE_IDENTITY\s*\(\s*\)|@@IDENTITY\b", "last_insert_rowid()", I);
		s = Regex.Replace(s, @"\bISNULL\s*\(", "IFNULL(", I);
		s = Regex.Replace(s, @"\bGETDATE\s*\(\s*\)", "strftime('%Y-%m-%d %H:%M:%f','now','localtime')", I);
		s = Regex.Replace(s, @"^(\s*)DELETE\s+(?!FROM\b)", "$1DELETE FROM ", I);
		Match top = Regex.Match(s, @"^\s*SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s", I);
		if (top.Success) s = "SELECT " + s.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
		// The COLLATE NOCASE added below folds only ASCII letters in SQLite, so 'É' and 'é'
		// compare as different here, unlike in SQL Server's default case-insensitive collation.
		if (Regex.IsMatch(s, @"^\s*CREATE\s+TABLE\b", I))
		{
			// The seed and step in IDENTITY(seed, step) are dropped, so SQLite numbers the rows
			// its own way instead.
			s = Regex.Replace(s, @"\bINT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+NOT\s+NULL)?(\s+PRIMARY\s+KEY)?", "INTEGER PRIMARY KEY AUTOINCREMENT", I);
			// SQL Server compares text without regard to case by default.
			s = Regex.Replace(s, @"\b(N?VARCHAR|N?CHAR)\s*\(\s*MAX\s*\)|\b(N?VARCHAR|N?CHAR)\s*\(\s*\d+\s*\)|\bNTEXT\b", m => (m.Groups[1].Success ? m.Groups[1].Value : m.Value) + " COLLATE NOCASE", I);
		}
		return s;
	}

	// Runs a batch; fills results, one per statement, and returns the error message of the failing statement, if any.
	public static string Run(string sql, Dictionary<string, object> prms, List<Result> results)
	{
		// One lock runs the statements of all connections one at a time, where SQL Server runs
		// sessions concurrently.
		lock (gate)
		{
			long rowcount = 0;
			foreach (string stmt in Split(sql))
			{
				try
				{
					SqliteCommand cmd = db.CreateCommand();
					cmd.CommandText = Translate(stmt, rowcount);
					foreach (KeyValuePair<string, object> p in prms)
						cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
					Result r = new Result();
					string verb = Regex.Match(stmt, @"^\s*(\w+)").Groups[1].Value.ToUpperInvariant();
					r.Cmd = verb == "SELECT" ? (byte)0xC1 : verb == "INSERT" ? (byte)0xC3 : verb == "DELETE" ? (byte)0xC4 : verb == "UPDATE" ? (byte)0xC5 : (byte)0;
					using (SqliteDataReader rdr = cmd.ExecuteReader())
					{
						if (rdr.FieldCount == 0) r.Count = rdr.RecordsAffected;
						else Read(rdr, r);
					}
					rowcount = r.Count;
					results.Add(r);
				}
				catch (Exception e)
				{
					// The first failing statement ends the whole batch and later statements never
					// run, whereas SQL Server goes on after many statement-level errors.
					return e.Message;
				}
			}
			return null;
		}
	}

	static void Read(SqliteDataReader rdr, Result r)
	{
		int n = rdr.FieldCount;
		r.Names = new string[n];
		string[] decl = new string[n];
		List<object[]> raw = new List<object[]>();
		while (rdr.Read())
		{
			object[] row = new object[n];
			rdr.GetValues(row);
			if (raw.Count == 0) for (int i = 0; i < n; i++) decl[i] = rdr.GetDataTypeName(i).ToUpperInvariant();
			raw.Add(row);
		}
		r.Kinds = new char[n];
		for (int i = 0; i < n; i++)
		{
			r.Names[i] = rdr.GetName(i);
			r.Kinds[i] = Kind(decl[i], raw, i);
		}
		foreach (object[] row in raw)
		{
			for (int i = 0; i < n; i++)
				if (row[i] is DBNull) row[i] = null;
				else switch (r.Kinds[i])
				{
					case 'I': row[i] = Convert.ToInt32(row[i], CultureInfo.InvariantCulture); break;
					case 'L': row[i] = Convert.ToInt64(row[i], CultureInfo.InvariantCulture); break;
					case 'B': row[i] = Convert.ToInt64(row[i], CultureInfo.InvariantCulture) != 0; break;
					case 'D': row[i] = DateTime.Parse(Convert.ToString(row[i], CultureInfo.InvariantCulture), CultureInfo.InvariantCulture); break;
					case 'F': row[i] = Convert.ToDouble(row[i], CultureInfo.InvariantCulture); break;
					case 'S': row[i] = Convert.ToString(row[i], CultureInfo.InvariantCulture); break;
				}
			r.Rows.Add(row);
		}
		r.Count = r.Rows.Count;
	}

	// The declared type of a table column decides; an expression (no declared type) goes by its values.
	static char Kind(string decl, List<object[]> rows, int col)
	{
		// A computed column of an empty result comes out as nvarchar whatever type SQL Server
		// would report, because there are no values to judge by.
		string d = decl ?? "";
		if (d == "" || d == "INTEGER" || d == "REAL" || d == "TEXT" || d == "BLOB")
		{
			char k = 'S';
			foreach (object[] row in rows)
			{
				object v = row[col];
				if (v is long) k = k == 'S' || k == 'I' ? ((long)v >= int.MinValue && (long)v <= int.MaxValue ? 'I' : 'L') : k;
				else if (v is double) return 'F';
				else if (v is byte[]) return 'X';
				else if (v is string) return 'S';
			}
			return k;
		}
		if (d.Contains("BIGINT")) return 'L';
		if (d.Contains("INT")) return 'I';
		if (d.Contains("BIT")) return 'B';
		if (d.Contains("DATE") || d.Contains("TIME")) return 'D';
		if (Regex.IsMatch(d, "REAL|FLOA|DOUB|NUM|DEC|MONEY")) return 'F';
		if (Regex.IsMatch(d, "BIN|IMAGE|BLOB")) return 'X';
		return 'S';
	}
}
