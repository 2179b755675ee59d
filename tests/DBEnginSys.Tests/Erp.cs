/*
 * Builds a throwaway ERP environment for upgrade tests: a private Server holding UFSystem,
 * UFMeta_001 and account UFData_001_2020, a new setup folder, and saved upgrade settings that
 * point at both. Tests then drop files into the setup folder's Admin/UFDBTMP with Patch, run
 * MainForm.AutoUpgrade through Run, and read the outcome with Count, Exists and Log. The
 * constructor writes the settings file, so it must finish before any Run. UpgradeComponent is
 * loaded by its ProgId during an upgrade and leaves a note in AppDomain data saying which database
 * its connection reached.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using DBEnginSys;

namespace DBEnginSys.Tests
{
	/// <summary>
	/// 一套 ERP：替身服务器上的 UFSystem（含 sp_calculatesupauth）、账套库 UFData_001_2020 与 UFMeta_001，
	/// 保存好的升级设置和补丁目录
	/// </summary>
	public class Erp
	{
		/// <summary>
		/// Each Erp starts its own Server, so no two tests share databases.
		/// </summary>
		public Server Server = new Server();
		public string SetupPath;

		public Erp(string databases)
		{
			Settings.NewSetupPath(out SetupPath);
			Server.Sql("master", "create database UFSystem; create database UFMeta_001");
			// UA_Period names account 001 in year 2020, matching the account database created
			// below. t_auth gets one row per call of sp_calculatesupauth; the first upgrade test
			// expects exactly one row even though two scripts exec it.
			Server.Sql("UFSystem", "create table UA_Period (cAcc_Id nvarchar(3), iYear int); insert into UA_Period values ('001', 2020); create table t_auth (a int)");
			Server.Sql("UFSystem", "create procedure sp_calculatesupauth as insert into t_auth values (1)");
			// 12.50 matches the version given to Settings.Write and registered by register.sh. An
			// account added later at another version, such as 12.10, triggers the version-mismatch
			// rule.
			Account("UFData_001_2020", "12.50");
			// databases is a pipe-separated account list such as
			// "UFDATA_001_2020|UFDATA_002_2020". An empty string leaves the settings incomplete,
			// which the dialog tests rely on.
			Settings.Write(Server.Address, databases, SetupPath, "12.50");
		}

		/// <summary>
		/// 账套库：版本、语言 zh-cn、插件 plugA
		/// </summary>
		public void Account(string db, string version)
		{
			Server.Sql("master", "create database " + db);
			// The AccInformation row ('AA', '99', 'version') carries the account's version. The
			// language table holds zh-cn, so _cn scripts apply and _en scripts do not. plugA is
			// the only plugin, so only plugA subfolder scripts run.
			Server.Sql(db, "create table AccInformation (cSysID nvarchar(10), cID nvarchar(10), cName nvarchar(50), cValue nvarchar(50));"
				+ "insert into AccInformation values ('AA', '99', 'version', '" + version + "');"
				+ "create table U8LangDefine (localeID nvarchar(10)); insert into U8LangDefine values ('zh-cn');"
				+ "create table AA_Plugins (cPluginID nvarchar(20)); insert into AA_Plugins values ('plugA')");
		}

		/// <summary>
		/// 补丁目录中的文件，名称可含子目录（反斜杠）
		/// </summary>
		public void Patch(string name, string text)
		{
			// Backslashes become slashes, so "plugA\\p_nl.sql" lands in a real plugA subfolder,
			// while config.xml entries keep their backslashes.
			string path = SetupPath + "/Admin/UFDBTMP/" + name.Replace('\\', '/');
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
		}

		public int Run(string question)
		{
			// A new form for each call; QuestionID must be set before AutoUpgrade. The result is
			// what the tests assert as the exit code: 0 on success, 25001 on failure.
			MainForm form = new MainForm(true);
			form.QuestionID = question;
			return form.AutoUpgrade();
		}

		public long Count(string db, string sql)
		{
			// ExecuteScalar gives the first column of the first row, so the query must put its
			// count there.
			return Convert.ToInt64(Server.Sql(db, sql));
		}

		public bool Exists(string db, string table)
		{
			// Looks the name up in sysobjects, so tables, procedures and other objects all count.
			return Count(db, "select count(*) from sysobjects where name = '" + table + "'") > 0;
		}

		public static string Log()
		{
			// Uses the same ApplicationBase + file name that the program uses, with no separator
			// added. A missing log returns "", so Assert.Contains fails cleanly instead of
			// throwing.
			string file = Settings.AppBase + "DBLog.txt";
			return File.Exists(file) ? File.ReadAllText(file) : "";
		}
	}

	/// <summary>
	/// 测试自己的升级组件：记下收到的 ADODB 连接所连的数据库
	/// </summary>
	[ProgId("DBEnginSys.Tests.Upgrade")]
	public class UpgradeComponent
	{
		/// <summary>
		/// Reads the private "connection" field of the object it receives and casts it to
		/// SqlConnection. It stores "type state database", e.g. "ADODB.Connection Open
		/// UFData_001_2020", which ComponentGetsAnOpenAdodbConnection compares exactly.
		/// </summary>
		public void UpUfdate(object conn)
		{
			object sql = conn.GetType().GetField("connection", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(conn);
			System.Data.SqlClient.SqlConnection c = (System.Data.SqlClient.SqlConnection)sql;
			AppDomain.CurrentDomain.SetData("UpUfdate", conn.GetType().FullName + " " + c.State + " " + c.Database);
		}
	}
}
