/*
 * Starts a private SQL Server-compatible TDS server on a fresh temporary data folder and gives
 * tests connection strings and one-shot scalar queries. Boxes lets tests drive code that shows
 * modal dialogs: a UI timer closes each message box it finds and records its text in order. With
 * CloseSettings set, it also closes the settings dialog and records "ConfigForm".
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DBEnginSys;
using SqlServer;

namespace DBEnginSys.Tests
{
	/// <summary>
	/// 测试自己启动的 SQL Server 替身，数据目录是新的临时目录，登录 sa 和含分号、引号的口令
	/// </summary>
	public class Server
	{
		/// <summary>
		/// Contains a semicolon and a double quote to exercise connection-string quoting; ConnStr
		/// writes it as "p;""w".
		/// </summary>
		public const string Password = "p;\"w";
		/// <summary>
		/// A new GUID folder per Server. SettingsDialogListsAccountsAndSaves deletes a .db file
		/// from here to make a database disappear.
		/// </summary>
		public string DataDir = Path.Combine(Path.GetTempPath(), "sqldata-" + Guid.NewGuid().ToString("N"));
		public string Address;

		public Server()
		{
			TdsServer tds = new TdsServer(0, DataDir, "sa", Password);
			tds.Start();
			// The port is read back after Start, and the address uses the "host,port" form.
			Address = "127.0.0.1," + tds.Port;
		}

		public string ConnStr(string db)
		{
			// The password is wrapped in double quotes with its inner quote doubled, so its
			// semicolon is not read as a separator.
			return "Data Source=" + Address + ";User ID=sa;Password=\"p;\"\"w\";Initial Catalog=" + db;
		}

		/// <summary>
		/// Opens and closes a connection per call. Several statements joined by ';' run as one
		/// batch, and the first value of the first result set is returned.
		/// </summary>
		public object Sql(string db, string sql)
		{
			using (SqlConnection c = new SqlConnection(ConnStr(db)))
			{
				c.Open();
				return new SqlCommand(sql, c).ExecuteScalar();
			}
		}
	}

	/// <summary>
	/// 消息框是模态的：计时器关闭打开的消息框并记下其文字；CloseSettings 时也取消升级设置对话框
	/// </summary>
	public class Boxes : IDisposable
	{
		/// <summary>
		/// Holds recorded texts in the order the boxes were closed; tests index into it by that
		/// order.
		/// </summary>
		public ArrayList Texts = new ArrayList();
		public bool CloseSettings = false;
		/// <summary>
		/// A Windows Forms timer ticks on the UI thread while messages are pumped, including while
		/// a modal box blocks the test's call.
		/// </summary>
		private Timer timer = new Timer();

		public Boxes()
		{
			timer.Interval = 100;
			timer.Tick += delegate
			{
				// OpenForms is copied first because closing a form during the loop would change
				// the collection.
				foreach (Form f in new ArrayList(Application.OpenForms))
					if (CloseSettings && f is ConfigForm)
					{
						Texts.Add("ConfigForm");
						f.Close();
					}
					else if (f.GetType().Name == "MessageBoxForm")
					{
						// Message box text sits in a private field of the runtime's message box
						// form and is read by reflection.
						Texts.Add(f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
						f.Close();
					}
			};
			timer.Start();
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}
}
