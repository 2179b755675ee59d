// 替身：SQL Server 的查询处理。把程序发出的 T-SQL 改写后交给 SQLite（Mono.Data.Sqlite）执行；
// 只有程序用到的写法：sysdatabases、sysobjects、[名称]、库..表、N'…'、TOP n、with (nolock)、identity(…)、
// getDate()、len()、字符串的 +、IF … ELSE、OBJECT_ID、use、create database、create procedure 与 exec。
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServer
{
	/// <summary>
	/// 一条语句的结果：Columns 为 null 时没有结果集
	/// </summary>
	public class SqlResult
	{
		public string[] Columns;
		public int[] IntSize;
		public ArrayList Rows = new ArrayList();
		public long Count = -1;
	}

	public delegate void ResultHandler(SqlResult r);

	/// <summary>
	/// 一个连接的会话：当前数据库的 SQLite 连接，语句中提到的其他数据库附加进来
	/// </summary>
	public class SqlSession
	{
		private const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
		private string dataDir;
		private string loginDatabase = "";
		private SqliteConnection conn = null;
		private ArrayList attached = new ArrayList();
		private bool inTran = false;

		public string Database = "";

		public SqlSession(string dataDir)
		{
			this.dataDir = dataDir;
		}

		/// <summary>
		/// 数据目录中的数据库名（不区分大小写），没有时返回 null
		/// </summary>
		public static string FindDatabase(string dataDir, string name)
		{
			foreach (string f in Directory.GetFiles(dataDir, "*.db"))
			{
				if (string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase))
					return Path.GetFileNameWithoutExtension(f);
			}
			return null;
		}

		#region 连接与事务
		public void Login(string database)
		{
			Open(database);
			loginDatabase = Database;
		}

		private void Open(string database)
		{
			string name = FindDatabase(dataDir, database);
			if (name == null) throw new Exception("数据库 '" + database + "' 不存在。");
			Close();
			conn = new SqliteConnection("Data Source=" + Path.Combine(dataDir, name + ".db"));
			conn.Open();
			attached.Clear();
			Database = name;
			Exec("PRAGMA busy_timeout=30000", null);
			// sysdatabases has only a name column here; SQL Server's also has dbid, crdate,
			// filename and other columns.
			Exec("CREATE TEMP TABLE sysdatabases (name TEXT COLLATE NOCASE)", null);
			// sysobjects holds only name and xtype of this database's tables and views; SQL
			// Server's also lists procedures and has id and more columns.
			Exec("CREATE TEMP VIEW sysobjects AS SELECT name COLLATE NOCASE AS name, "
				+ "(CASE type WHEN 'table' THEN 'U' ELSE 'V' END) COLLATE NOCASE AS xtype FROM main.sqlite_master "
				+ "WHERE type IN ('table','view') AND name NOT LIKE 'sqlite%' AND name <> '__procs'", null);
		}

		/// <summary>
		/// 连接池重置：回滚未完成的事务，回到登录时的数据库
		/// </summary>
		public void Reset()
		{
			Rollback();
			if (Database != loginDatabase) Open(loginDatabase);
		}

		public void Close()
		{
			if (conn != null) conn.Dispose();
			conn = null;
		}

		public void Begin()
		{
			Exec("BEGIN", null);
			inTran = true;
		}

		public void Commit()
		{
			inTran = false;
			Exec("COMMIT", null);
		}

		public void Rollback()
		{
			if (!inTran) return;
			inTran = false;
			try
			{
				Exec("ROLLBACK", null);
			}
			catch (SqliteException)
			{
				// SQLite 已自行回滚
			}
		}

		private object Exec(string sql, Hashtable parameters)
		{
			using (SqliteCommand cmd = Command(sql, parameters))
			{
				return cmd.ExecuteScalar();
			}
		}

		/// <summary>
		/// SQLite 命令，绑定语句中出现的参数
		/// </summary>
		private SqliteCommand Command(string sql, Hashtable parameters)
		{
			SqliteCommand cmd = new SqliteCommand(sql, conn);
			if (parameters != null)
				foreach (DictionaryEntry p in parameters)
					if (Regex.IsMatch(sql, Regex.Escape((string)p.Key) + @"\b", I))
						cmd.Parameters.Add(new SqliteParameter((string)p.Key, p.Value));
			return cmd;
		}
		#endregion

		#region 批与语句
		/// <summary>
		/// 执行一个批，每条语句的结果交给 handler
		/// </summary>
		public void Execute(string sql, Hashtable parameters, ResultHandler handler)
		{
			ArrayList lits = new ArrayList();
			string masked = Mask(sql, lits);
			// create procedure 占整个批，过程体存入本库的 __procs
			Match m = Regex.Match(masked, @"^\s*create\s+proc(edure)?\s+(\S+)\s+as\s", I);
			if (m.Success)
			{
				Exec("CREATE TABLE IF NOT EXISTS __procs (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT)", null);
				Hashtable p = new Hashtable();
				p["@name"] = ProcName(m.Groups[2].Value, lits);
				p["@body"] = Unmask(masked.Substring(m.Length), lits);
				Exec("INSERT INTO __procs (name, body) VALUES (@name, @body)", p);
				handler(new SqlResult());
				return;
			}
			// A batch is split only at semicolons outside quotes and comments; SQL Server also
			// ends a statement without one, and such statements stay joined here.
			foreach (string s in masked.Split(';'))
				Statement(s.Trim(), lits, parameters, handler);
		}

		private void Statement(string s, ArrayList lits, Hashtable parameters, ResultHandler handler)
		{
			if (s == "") return;
			Match m;
			if (Regex.IsMatch(s, @"^if\b", I))
			{
				If(s, lits, parameters, handler);
				return;
			}
			if ((m = Regex.Match(s, @"^use\s+(\S+)$", I)).Success)
			{
				if (inTran) throw new Exception("事务中不能切换数据库。");
				Open(Name(m.Groups[1].Value, lits));
				handler(new SqlResult());
				return;
			}
			if ((m = Regex.Match(s, @"^create\s+database\s+(\S+)$", I)).Success)
			{
				string name = Name(m.Groups[1].Value, lits);
				if (FindDatabase(dataDir, name) != null || Path.GetFileName(name) != name)
					throw new Exception("数据库 '" + name + "' 已存在或名称无效。");
				File.WriteAllBytes(Path.Combine(dataDir, name + ".db"), new byte[0]);
				handler(new SqlResult());
				return;
			}
			// Only EXEC with a bare procedure name matches; SQL Server also takes arguments after
			// the name, and with them the statement goes on to Translate and SQLite.
			if ((m = Regex.Match(s, @"^exec(ute)?\s+(\S+)$", I)).Success)
			{
				Hashtable p = new Hashtable();
				p["@name"] = ProcName(m.Groups[2].Value, lits);
				object body = null;
				if (Convert.ToInt64(Exec("SELECT count(*) FROM main.sqlite_master WHERE name = '__procs'", null)) > 0)
					body = Exec("SELECT body FROM main.__procs WHERE name = @name", p);
				if (body == null) throw new Exception("找不到存储过程 '" + p["@name"] + "'。");
				Execute((string)body, parameters, handler);
				return;
			}
			Run(Translate(s, lits), parameters, handler);
		}

		/// <summary>
		/// IF 条件 语句 [ELSE 语句]：条件止于第一个括号外的语句关键字
		/// </summary>
		private void If(string s, ArrayList lits, Hashtable parameters, ResultHandler handler)
		{
			int depth = 0, condEnd = -1, elseAt = -1;
			foreach (Match k in Regex.Matches(s.Substring(2), @"\(|\)|\b(select|insert|update|delete|create|drop|alter|exec|execute|use|begin|set|print|declare|if|else)\b", I))
			{
				if (k.Value == "(") depth++;
				else if (k.Value == ")") depth--;
				else if (depth == 0 && condEnd < 0) condEnd = k.Index + 2;
				else if (depth == 0 && k.Value.ToLower() == "else")
				{
					elseAt = k.Index + 2;
					break;
				}
			}
			if (condEnd < 0) throw new Exception("IF 语句缺少要执行的语句。");
			// Inside an IF condition, OBJECT_ID with a quoted name becomes 1 or NULL, not the
			// object's id number as in SQL Server; elsewhere it is left to SQLite.
			string cond = Regex.Replace(s.Substring(2, condEnd - 2), "\\bobject_id\\s*\\(\\s*\u0001(\\d+)\u0001\\s*\\)", delegate (Match o)
			{
				return ObjectExists(LitValue((string)lits[int.Parse(o.Groups[1].Value)])) ? "1" : "NULL";
			}, I);
			bool yes = Convert.ToInt64(Exec(Translate("SELECT CASE WHEN (" + cond + ") THEN 1 ELSE 0 END", lits), parameters)) == 1;
			if (yes) Statement(s.Substring(condEnd, (elseAt < 0 ? s.Length : elseAt) - condEnd).Trim(), lits, parameters, handler);
			else if (elseAt >= 0) Statement(s.Substring(elseAt + 4).Trim(), lits, parameters, handler);
		}

		/// <summary>
		/// 执行一条 SQLite 语句：有列时收集结果集，整数列为 int 或 bigint
		/// </summary>
		private void Run(string sql, Hashtable parameters, ResultHandler handler)
		{
			SqlResult res = new SqlResult();
			using (SqliteCommand cmd = Command(sql, parameters))
			{
				using (SqliteDataReader r = cmd.ExecuteReader())
				{
					int n = r.FieldCount;
					if (n == 0)
					{
						res.Count = r.RecordsAffected;
						handler(res);
						return;
					}
					res.Columns = new string[n];
					res.IntSize = new int[n];
					bool[] text = new bool[n];
					for (int i = 0; i < n; i++)
					{
						res.Columns[i] = r.GetName(i);
						res.IntSize[i] = r.GetDataTypeName(i).ToLower().Contains("int") ? 4 : 0;
					}
					while (r.Read())
					{
						object[] row = new object[n];
						for (int i = 0; i < n; i++)
						{
							object v = Value(r, i);
							if (v is long || v is int || v is short || v is byte || v is bool)
							{
								long x = Convert.ToInt64(v);
								row[i] = x;
								res.IntSize[i] = (x > int.MaxValue || x < int.MinValue || res.IntSize[i] == 8) ? 8 : 4;
							}
							else if (v != null)
							{
								// Dates, reals and decimals come back as text here, not in their
								// SQL Server types.
								row[i] = v is DateTime ? ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss.fff") : Convert.ToString(v, CultureInfo.InvariantCulture);
								text[i] = true;
							}
						}
						res.Rows.Add(row);
					}
					res.Count = res.Rows.Count;
					// 混有文本的列按 nvarchar 发送
					for (int i = 0; i < n; i++)
					{
						if (!text[i]) continue;
						res.IntSize[i] = 0;
						foreach (object[] row in res.Rows)
							if (row[i] != null) row[i] = Convert.ToString(row[i], CultureInfo.InvariantCulture);
					}
				}
			}
			handler(res);
		}
		/// <summary>
		/// 取值：按声明类型转换失败时取原始的整数或文本
		/// </summary>
		private static object Value(SqliteDataReader r, int i)
		{
			if (r.IsDBNull(i)) return null;
			try
			{
				return r.GetValue(i);
			}
			catch (OverflowException)
			{
				return r.GetInt64(i);
			}
			catch (FormatException)
			{
				return r.GetString(i);
			}
		}
		#endregion

		#region 改写
		/// <summary>
		/// 把字符串和带引号的名称换成占位符 \u0001序号\u0001，去掉注释，使改写不碰到引号里的内容
		/// </summary>
		private static string Mask(string sql, ArrayList lits)
		{
			StringBuilder sb = new StringBuilder();
			int i = 0;
			while (i < sql.Length)
			{
				char c = sql[i];
				if (c == '\'' || c == '"' || c == '[')
				{
					char end = c == '[' ? ']' : c;
					StringBuilder lit = new StringBuilder();
					int j = i + 1;
					for (; j < sql.Length; j++)
					{
						if (sql[j] == end)
						{
							if (j + 1 < sql.Length && sql[j + 1] == end) j++;
							else break;
						}
						lit.Append(sql[j]);
					}
					string v = lit.ToString();
					lits.Add(c == '\'' ? "'" + v.Replace("'", "''") + "'" : "\"" + v.Replace("\"", "\"\"") + "\"");
					sb.Append('\u0001').Append(lits.Count - 1).Append('\u0001');
					i = j + 1;
				}
				else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
				{
					while (i < sql.Length && sql[i] != '\n') i++;
					sb.Append(' ');
				}
				else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
				{
					int j = sql.IndexOf("*/", i + 2);
					i = j < 0 ? sql.Length : j + 2;
					sb.Append(' ');
				}
				else
				{
					sb.Append(c);
					i++;
				}
			}
			return sb.ToString();
		}

		private static string Unmask(string s, ArrayList lits)
		{
			return Regex.Replace(s, "\u0001(\\d+)\u0001", delegate (Match m) { return (string)lits[int.Parse(m.Groups[1].Value)]; });
		}

		private static string LitValue(string lit)
		{
			char q = lit[0];
			return lit.Substring(1, lit.Length - 2).Replace(new string(q, 2), q.ToString());
		}

		/// <summary>
		/// 名称：占位符取其内容，否则原样
		/// </summary>
		private static string Name(string token, ArrayList lits)
		{
			Match m = Regex.Match(token, "^\u0001(\\d+)\u0001$");
			return m.Success ? LitValue((string)lits[int.Parse(m.Groups[1].Value)]) : token;
		}

		/// <summary>
		/// 过程名去掉架构部分，如 dbo.sp_x
		/// </summary>
		private static string ProcName(string token, ArrayList lits)
		{
			string[] parts = token.Split('.');
			return Name(parts[parts.Length - 1], lits);
		}

		/// <summary>
		/// T-SQL 改写为 SQLite
		/// </summary>
		private string Translate(string s, ArrayList lits)
		{
			// 库..表：当前库为 main，其他库附加；master..sysdatabases 即临时表 sysdatabases
			s = Regex.Replace(s, "(\u0001\\d+\u0001|\\b\\w+)\\s*\\.\\.\\s*(\u0001\\d+\u0001|\\w+)", delegate (Match m)
			{
				string db = Name(m.Groups[1].Value, lits);
				if (db.ToLower() == "master" && Name(m.Groups[2].Value, lits).ToLower() == "sysdatabases") return m.Groups[2].Value;
				return Schema(db) + "." + m.Groups[2].Value;
			}, I);
			s = Regex.Replace(s, @"\bwith\s*\(\s*nolock\s*\)", "", I);
			// SQLite's datetime gives text to the second, while SQL Server's getdate returns a
			// datetime with fractions of a second.
			s = Regex.Replace(s, @"\bgetdate\s*\(\s*\)", "datetime('now','localtime')", I);
			// SQLite's length counts trailing spaces, which SQL Server's LEN leaves out.
			s = Regex.Replace(s, @"\blen\s*\(", "length(", I);
			// identity(seed, step) is dropped; SQLite generates values only for an INTEGER PRIMARY
			// KEY column, so seed and step are not kept.
			s = Regex.Replace(s, @"\bidentity\s*\(\s*\d+\s*,\s*\d+\s*\)", "", I);
			s = Regex.Replace(s, "\\bN(?=\u0001)", "");
			// 字符串的 + 为 SQLite 的 ||
			s = Regex.Replace(s, "(?<=\u0001(\\d+)\u0001\\s*)\\+|\\+(?=\\s*\u0001(\\d+)\u0001)", delegate (Match m)
			{
				string k = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
				return ((string)lits[int.Parse(k)]).StartsWith("'") ? "||" : m.Value;
			});
			Match t = Regex.Match(s, @"\btop\s*\(?\s*(\d+)\s*\)?\s", I);
			if (t.Success) s = s.Remove(t.Index, t.Length).Insert(t.Index, " ") + " LIMIT " + t.Groups[1].Value;
			if (Regex.IsMatch(s, @"\bsysdatabases\b", I)) RefreshDatabases();
			return Unmask(s, lits);
		}

		/// <summary>
		/// 数据库的架构名：当前库为 main，其他库附加在其名下
		/// </summary>
		private string Schema(string database)
		{
			string name = FindDatabase(dataDir, database);
			if (name == null) throw new Exception("数据库 '" + database + "' 不存在。");
			if (string.Equals(name, Database, StringComparison.OrdinalIgnoreCase)) return "main";
			string schema = "\"" + name.Replace("\"", "\"\"") + "\"";
			if (!attached.Contains(name))
			{
				Hashtable p = new Hashtable();
				p["@file"] = Path.Combine(dataDir, name + ".db");
				Exec("ATTACH DATABASE @file AS " + schema, p);
				attached.Add(name);
			}
			return schema;
		}

		/// <summary>
		/// OBJECT_ID：表或视图是否存在，名称可以是 [库]..表
		/// </summary>
		private bool ObjectExists(string name)
		{
			string[] parts = name.Split(new string[] { ".." }, StringSplitOptions.None);
			string table = parts[parts.Length - 1].Trim('[', ']');
			string schema = "main";
			if (parts.Length > 1)
			{
				if (FindDatabase(dataDir, parts[0].Trim('[', ']')) == null) return false;
				schema = Schema(parts[0].Trim('[', ']'));
			}
			Hashtable p = new Hashtable();
			p["@name"] = table;
			return Convert.ToInt64(Exec("SELECT count(*) FROM " + schema + ".sqlite_master WHERE type IN ('table','view') AND name = @name COLLATE NOCASE", p)) > 0;
		}

		private void RefreshDatabases()
		{
			Exec("DELETE FROM temp.sysdatabases", null);
			string[] files = Directory.GetFiles(dataDir, "*.db");
			Array.Sort(files, StringComparer.OrdinalIgnoreCase);
			foreach (string f in files)
			{
				Hashtable p = new Hashtable();
				p["@name"] = Path.GetFileNameWithoutExtension(f);
				Exec("INSERT INTO temp.sysdatabases (name) VALUES (@name)", p);
			}
		}
		#endregion
	}
}
