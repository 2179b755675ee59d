/*
 * Applies upgrade scripts and components to a list of SQL Server databases and records the applied
 * patches in each one. The public ExcuteSqlFile first copies connection-string prefixes, version
 * and install path into fields that every private step reads. It then clears user tables in
 * tempdb. For each database it validates versions, runs each .sql file batch by batch in its own
 * transaction or invokes a COM component, and upserts UA_PatchList rows. Version-gated filters
 * choose scripts by language suffix and plugin folder. Static helpers build connection strings,
 * test connections and list candidate databases.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Diagnostics;
using UFSoft.U8.Framework;
using Microsoft.Win32;

namespace DBEnginSys
{
	/// <summary>
	/// 该类用于执行数据操作
	/// </summary>
	public class DBAccess
	{
		#region 自定义委托变量
		/// <summary>
		/// 委托,消息处理
		/// </summary>
		public event ProcessEventHandler ProcessMsg;
		/// <summary>
		/// 处理消息事件委托
		/// </summary>
		/// <param name="txt">消息</param>
		/// <param name="fileName">文件名</param>
		/// <param name="icount">脚本序号</param>
		public delegate void ProcessEventHandler(string txt, string fileName, int icount);
		#endregion

		#region 变量
		/// <summary>
		/// sql连接字符串
		/// </summary>
		private string sqlClientConnectionStr = "";
		/// <summary>
		/// ado连接字符串
		/// </summary>
		private string adoConnectionStr = "";
		/// <summary>
		/// U8版本
		/// </summary>
		private string u8Version = "";
		/// <summary>
		/// 判断 修改脚本第几次；
		/// </summary>
		private int _scriptIndex = 0;
		/// <summary>
		/// 脚本策略接口
		/// </summary>
		private ITransSqlScript u8trans = new TransSqlScript();
		/// <summary>
		/// u8安装路径
		/// </summary>
		private string u8Path = "";
		/// <summary>
		/// 配置信息
		/// </summary>
		private DBConfig _dbConfig = null;
		private SpusConfig _spusConfig = null;
		/// <summary>
		/// Created only when progress display is requested. It also serves as the owner window for
		/// the version-check message box, so that box appears above the progress form.
		/// </summary>
		private Progress progress = null;

		#endregion
		/// <summary>
		/// 初始化
		/// </summary>
		public DBAccess()
		{
		}
	
		/// <summary>
		/// u8 执行 SQL 脚本
		/// </summary>
		/// <param name="dbConfig">数据库配置信息</param>
		/// <param name="spusConfig">登录和其他配置信息</param>
		/// <param name="showProgress"> 是否显示进度条</param>
		public void ExcuteSqlFile(DBConfig dbConfig,SpusConfig spusConfig,bool showProgress)
		{
			// These fields must be set before the private overload runs, because ClearTempData,
			// BeforVersion, GetExecSql, ValidExpeVersion and SavePatchFlagToDB all read them
			// instead of taking parameters.
			_dbConfig = dbConfig;
			_spusConfig = spusConfig;
			u8Version = spusConfig.U8Version;
			sqlClientConnectionStr = spusConfig.SqlClientConnectionStr;
			adoConnectionStr = spusConfig.AdoConnectionStr;
			u8Path = spusConfig.SetupPath;
			try
			{
				ExcuteSqlFile(dbConfig.DatabaseList, showProgress);
			}
			catch (Exception ex)
			{
				// 抛出指定类型的异常
				throw ex;
			}
		}
		/// <summary>
		/// 执行脚本
		/// </summary>
		/// <param name="databaseList">数据库信息</param>
		/// <param name="showProgress">是否显示进度条</param>
		private void ExcuteSqlFile(System.Collections.ArrayList databaseList, bool showProgress)
		{
			try
			{
				//服务器连接字符串(用于实现过程执行)
				string conStr = "";
				//数据库连接串(用于实现语句执行)
				string adoConStr = "";
				// Runs against the bare server prefix with no database appended, before any
				// script. Its failures are swallowed, so the upgrade continues either way.
				ClearTempData();
				if (showProgress)
				{
					// The progress range is the sum of SqlFiles and ComList counts over all
					// databases, as computed by GetScriptCount.
					progress = new Progress(this, GetScriptCount(databaseList));
					progress.Show();
				}
				foreach (Database dataName in databaseList)
				{
					if (dataName.SqlFiles.Count > 0 || dataName.ComList.Count > 0)
						Common.WriteServieLog("开始升级数据库 " + dataName.DBName);
					// The database name is appended to each prefix, so the prefix must end where a
					// catalog value belongs. GetDBName later reads the name back from the Initial
					// Catalog entry.
					conStr = sqlClientConnectionStr + dataName.DBName;
					adoConStr = adoConnectionStr + dataName.DBName;
					ExecuteOneDBSql(dataName.SqlFiles, conStr, adoConStr);
					// Runs for every database even when it has no SQL files. Its own errors only
					// show a warning, while script errors from the previous call propagate and
					// skip it.
					SavePatchFlagToDB(dataName);
					if (dataName.SqlFiles.Count > 0) Common.WriteServieLog("结束升级数据库 " + dataName.DBName);
				}
				if (progress != null) progress.Dispose();
			}
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				if (progress != null) progress.Dispose();
			}
		}


		private void ExecuteOneDBSql(System.Collections.ArrayList sqlFiles, string conStr, string adoConStr)
		{
			// An empty list returns before any connection or version check. The caller still
			// records patch flags for this database.
			if (sqlFiles.Count == 0) return;
			//创建连接
			SqlConnection conn = new SqlConnection();
			//初始化连接，需要设定连接字符串
			conn.ConnectionString = conStr;
			//打开连接
			conn.Open();
			// Taken from the connection string rather than from the Database object, so every
			// later name test depends on the Initial Catalog parsing.
			string db_name = GetDBName(conStr);
			SqlTransaction trans = null;
			try
			{
				// Both lists come back empty for databases or versions the filters do not apply
				// to. LanguageMatch and PluginMatch then return true before consulting them.
				System.Collections.ArrayList dbLanguages = GetDBLanguages(conn, db_name);
				System.Collections.ArrayList dbPlugins = GetDBPlugins(conn, db_name);
				string err = "";
				if (!ValidVersion(db_name, conn, ref  err))
				{
                    //客户验证版
					if (progress != null)
					{
						MessageBox.Show(progress, err, "版本检查不通过", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					else
					{
						MessageBox.Show(err, "版本检查不通过", MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					// This exception is caught by the catch below and rewrapped, so the caller
					// sees the upgrade-failed message with this text inside it.
					throw new Exception("版本检查不通过," + err);
				}
                // Set by ExcuteSingleSql when a UFSystem script mentions sp_calculatesupauth. That
                // call is then held back and run once after all files.
                bool containsCalcAuth = false;

                for (int i = 0; i < sqlFiles.Count; i++)
                {
                    //修改大小写不影响 
                    if (!sqlFiles[i].ToString().ToLower().EndsWith(".sql"))
                    {
                        ExcuteCom(db_name, sqlFiles[i].ToString(), adoConStr);
                    }
                    else
                    {
                        //脚本匹配
                        if (LanguageMatch(db_name, sqlFiles[i].ToString(), dbLanguages) && PluginMatch(db_name, sqlFiles[i].ToString(), dbPlugins))
                        {
                            // trans is null here; ExcuteSingleSql begins its own transaction per
                            // file, so earlier files stay committed if a later one fails.
                            ExcuteSingleSql(sqlFiles[i].ToString(), conn, trans, ref containsCalcAuth);
                        }
                    }
                }
				if (containsCalcAuth && db_name.ToLower() == "ufsystem")
				{
					// Runs on a fresh connection after every file has committed, and only for the
					// ufsystem database, however many scripts contained the call.
					ExecuteSql(conStr, "exec sp_calculatesupauth");
				}
			}
			catch (Exception ex)
			{
				// Any failure, including version, language or plugin lookup errors, is rethrown
				// with a common prefix and suffix; the connection is closed in finally.
				string strErr = ex.Message;
				// 抛出指定类型的异常
				throw new Exception("数据库升级出现错误！" + strErr + "\n数据库升级失败。");
			}
			finally
			{
				//关闭连接
				conn.Close();
				conn.Dispose();
			}
		}
		/// <summary>
		/// Wraps a single ProgID in a one-element list so the list overload handles it.
		/// </summary>
		private void ExcuteCom(string dbName, string comName, string strAdoCnn)
		{
			System.Collections.ArrayList sqlList = new System.Collections.ArrayList();
			sqlList.Add(comName);
			try
			{
				ExcuteCom(dbName, sqlList, strAdoCnn);
			}
			catch (Exception e)
			{
				// 抛出指定类型的异常
				throw e;
			}
		}
		/// <summary>
		/// 执行dll脚本
		/// </summary>
		/// <param name="dbName">数据库名称</param>
		/// <param name="comList">脚本列表</param>
		/// <param name="strAdoCnn">连接字符串</param>
		private void ExcuteCom(string dbName, System.Collections.ArrayList comList, string strAdoCnn)
		{
			//用指定的连接字符串来创建链接对象以连接到数据源
			if (dbName == "" || comList.Count == 0) return;
			// Each component gets its own late-bound ADO connection. The first failure throws and
			// stops the remaining components and the rest of this database's files.
			for (int i = 0; i < comList.Count; i++)
			{
				string comName = comList[i].ToString();
				// Blank or whitespace entries are skipped silently.
				if (comName.Trim() == "")
				{
					continue;
				}
				try
				{
                    // ADODB.Connection is created by ProgID through the VisualBasic late-binding
                    // helpers, and both timeouts are set to 999 seconds before Open.
                    object adoConn = Microsoft.VisualBasic.Interaction.CreateObject("ADODB.Connection", "");
                    Microsoft.VisualBasic.Interaction.CallByName(adoConn, "ConnectionTimeout", Microsoft.VisualBasic.CallType.Let, new object[] { 999 });
                    Microsoft.VisualBasic.Interaction.CallByName(adoConn, "CommandTimeout", Microsoft.VisualBasic.CallType.Let, new object[] { 999 });
                    // The Open arguments are the connection string, no user id, no password, and
                    // option 0.
                    Microsoft.VisualBasic.Interaction.CallByName(adoConn, "Open", Microsoft.VisualBasic.CallType.Method, new object[] { strAdoCnn, null, null, 0 });
                    object u8Comp = Microsoft.VisualBasic.Interaction.CreateObject(comName, "");
                    // The component is created from its ProgID and its UpUfdate method is called
                    // with the open ADO connection. No transaction is started around it here.
                    Microsoft.VisualBasic.Interaction.CallByName(u8Comp, "UpUfdate", Microsoft.VisualBasic.CallType.Method, new object[] { adoConn });
                    Microsoft.VisualBasic.Interaction.CallByName(adoConn, "Close", Microsoft.VisualBasic.CallType.Method, new object[] { });
					//执行完成
					Common.WriteServieLog(comName + " 执行成功");
					//向界面输出执行了的脚本
					OnProcessEvent("  " + comName + "\r\n", comName, -1);
				}
				catch (Exception e)
				{
					// 抛出指定类型的异常
					throw new Exception("升级" + comName + "错误:" + e.Message + "\n数据库升级已取消。");
				}
			}
		}
		/// <summary>
		/// 执行单个脚本
		/// </summary>
		/// <param name="filename">脚本文件(全路径)</param>
		/// <param name="conn">链接</param>
		/// <param name="trans">连接事务</param>
        private void ExcuteSingleSql(string filename, SqlConnection conn, SqlTransaction trans, ref bool containsCalcAuth)
		{
			// The counter is shared across all databases in a run and is not reset between them,
			// so the numbers reported to ProcessMsg keep increasing.
			_scriptIndex++;
			string shortName = filename.Substring(filename.LastIndexOf("\\") + 1);
			OnProcessEvent("  " + shortName + "\r\n", shortName,_scriptIndex);
			//获取编译二进制sql语句
			StringBuilder builder = new StringBuilder();
			string script = "";
			string dbName = GetDBName(conn.ConnectionString); // 当前执行的账套库名称
			SqlCommand cmd = null;
			try
			{
				// 创建 streamreader 对象
				using (StreamReader sr = new StreamReader(filename, Encoding.Default))
				{
					// 建立事务连接
					trans = conn.BeginTransaction();
					cmd = conn.CreateCommand();
					// Each batch may run for up to 7200 seconds.
					cmd.CommandTimeout = 7200;
					cmd.Transaction = trans;
					string line = "";
					while ((line = sr.ReadLine()) != null)
					{
						// A GO line ends the current batch. The batch goes through GetExecSql,
						// runs if not blank, and then the builder starts over.
						if (IsGo(line))
						{
							script = GetExecSql(builder.ToString());
							if (script.Trim() != "")
							{
								cmd.CommandText = script;
								cmd.ExecuteNonQuery();
							}
							script = "";
							builder = new StringBuilder();
						}
						else
						{
                            // Only in ufsystem is a line containing sp_calculatesupauth (any case)
                            // dropped from the batch and the flag set. In other databases such a
                            // line is kept and executed normally.
                            if (line.ToLower().Contains("sp_calculatesupauth") && dbName.ToLower() == "ufsystem")
                            {
                                if (!containsCalcAuth)
                                {
                                    containsCalcAuth = true;
                                }
                            }
                            else
                            { 
                                // Lines are rejoined with "\n". GO lines themselves are never
                                // appended.
                                builder.Append(line + "\n");
                            }
						}
					}
					// Flushes the text after the last GO, or the whole file when it has no GO
					// lines.
					script = GetExecSql(builder.ToString());
					//执行sql
					if (script.Trim() != "")
					{
						cmd.CommandText = script;
						cmd.ExecuteNonQuery();
						script = "";
						builder = new StringBuilder();
					}
					cmd.Dispose();
					// 如果没有产生异常提交事务
					trans.Commit();
				}
				Common.WriteServieLog(filename + "执行成功");
			}
			catch (Exception ex)
			{
				//那么回滚事务
				try
				{
					// The nested try keeps a failed dispose or rollback, for example a null cmd
					// when BeginTransaction threw, from replacing the original error. builder
					// still holds the raw batch that failed, because it is reset only after a
					// successful execute.
					cmd.Dispose();
					trans.Rollback();
				}
				catch
				{
				}
				// 抛出指定类型的异常
				throw new Exception("运行脚本" + filename + "时出错，出错语句：" + builder.ToString() + "，错误信息：" + ex.Message);
			}
		}

		#region SavePatchFlagToDB
		/// <summary>
		/// 更新数据库中某一账套的补丁记录
		/// </summary>
		/// <param name="database">账套</param>
		/// <returns></returns>
		private void SavePatchFlagToDB(Database database)
		{
			// Opens its own connection to master, separate from the script connection. Every error
			// path shows a warning and returns instead of throwing, so a logging failure never
			// fails the upgrade.
			SqlConnection conn = new SqlConnection();
			SqlCommand cmd = null;
			//创建链接
			try
			{
				conn.ConnectionString = sqlClientConnectionStr + "master";
				conn.Open();
				cmd = conn.CreateCommand();
				cmd.CommandTimeout = 7200;
			}
			catch (Exception ex)
			{
				MessageBox.Show("记录升级日志时出现错误:\n" + ex.Message + "\n 数据库:" + database.DBName, "DBEnginSys",
					MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			try
			{
				//判断是否数据库存在
				if (!DBExists(conn, database.DBName)) return;
				//use账套库
				cmd.CommandText = " use [" + database.DBName.Replace("]", "]]") + "]";
				cmd.ExecuteNonQuery();
				//创建日志表
				cmd.CommandText = CreatePatchListTableSql();
				// The statement creates UA_PatchList only if the current database has no user
				// table of that name, so repeated runs are harmless.
				cmd.ExecuteNonQuery();
				// Every config file in the current DBConfig is recorded in every database
				// processed, whichever scripts actually ran there.
				for (int i = 0; i < _dbConfig.ConfigFiles.Count; i++)
				{
					//产生sql
					cmd.CommandText = UpdatePatchListSql(_dbConfig.ConfigFiles[i].ToString());
					cmd.ExecuteNonQuery();
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("记录升级日志时出现错误:\n" + ex.Message + "\n数据库:" + database.DBName, "DBEnginSys",
							MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
			finally
			{
				//关闭链接
				if (conn.State == ConnectionState.Open) conn.Close();
				conn.Dispose();
				cmd.Dispose();
			}
		}
		/// <summary>
		/// 更新账套记录sql
		/// </summary>
		/// <returns></returns>
		private string CreatePatchListTableSql()
		{
			StringBuilder strSql = new StringBuilder();
			// patchNumber is the primary key, so the table holds one row per patch, with first and
			// last execution times.
			strSql.Append(" if not exists (select 1 from sysobjects where name='UA_PatchList' and xtype='u') \n");
			strSql.Append(" create table UA_PatchList\t\t\t\t\t\t\t\t\t\t\t\t\t\t \n");
			strSql.Append(" (\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t \n");
			strSql.Append(" \tiIndex int identity(1,1),\t\t\t\t\t\t\t\t\t\t\t\t\t \n");
			strSql.Append(" \tpatchNumber nvarchar(200) primary key,\t\t\t\t\t\t\t\t\t\t \n");
			strSql.Append(" \tfirstExecutionDate datetime,\t\t\t\t\t\t\t\t\t\t\t\t \n");
			strSql.Append(" \tlastExecutionDate datetime\t\t\t\t\t\t\t\t\t\t\t\t\t \n");
			strSql.Append(" )\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t   ");
			return strSql.ToString();
		}
		/// <summary>
		/// 账套补丁记录表
		/// </summary>
		/// <param name="configFile"></param>
		/// <returns></returns>
		private string UpdatePatchListSql(string configFile)
		{
			// Single quotes are doubled and the value is sent as an N'' literal, so names with
			// quotes stay within the string.
			string patchNumber = GetPatchNumber(configFile).Replace("'", "''");
			StringBuilder strSql = new StringBuilder();
			// Upsert: an existing patch only has lastExecutionDate refreshed; a new one gets both
			// dates set to getDate().
			strSql.Append(" if exists(select 1 from UA_PatchList where patchNumber=N'" + patchNumber + "')\t\t\t\t\t     \n");
			strSql.Append(" \tupdate UA_PatchList set lastExecutionDate=getDate() where patchNumber=N'" + patchNumber + "'     \n");
			strSql.Append(" else\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t\t         \n");
			strSql.Append(" \tinsert into UA_PatchList (patchNumber,firstExecutionDate,lastExecutionDate) values(N'" + patchNumber + "',getDate(),getDate())  ");
			return strSql.ToString();
		}
		/// <summary>
		/// 判断数据中存在指定特定的数据库
		/// </summary>
		/// <param name="conn">链接字符串</param>
		/// <param name="dbName">数据库名称</param>
		/// <returns>true 存在 ,false 不存在</returns>
		private bool DBExists(SqlConnection conn, string dbName)
		{
			// The name is passed as a parameter, and NOLOCK avoids waiting on locks while reading
			// sysdatabases.
			string strsql = "select 1 from master..sysdatabases with (nolock) where name=@dbName";
			SqlCommand command = new SqlCommand(strsql, conn);
			command.CommandType = CommandType.Text;
			command.Parameters.AddWithValue("@dbName", (object)dbName ?? DBNull.Value);
			DataSet ds = new DataSet();
			try
			{
				SqlDataAdapter da = new SqlDataAdapter();
				da.SelectCommand = command;
				da.Fill(ds);
				// True when at least one row matched. Query errors are rethrown to
				// SavePatchFlagToDB, which shows them as a warning.
				return ds.Tables[0].Rows.Count > 0;
			}
			catch (Exception e)
			{
				// 抛出指定类型的异常
				throw e;
			}
			finally
			{
				ds.Dispose();
				command.Dispose();
			}
		}
		/// <summary>
		/// 获取补丁编号
		/// </summary>
		/// <param name="configFile">补丁config文件</param>
		/// <returns>补丁编号</returns>
		private string GetPatchNumber(string configFile)
		{
			// Worked example: "Config-0001-121220-HOTFIX.Xml" is lower-cased, loses the "config-"
			// prefix and then every ".xml", giving "0001-121220-hotfix".
			string patchNumber = configFile.ToLower();
			if (patchNumber.StartsWith("config-")) patchNumber = patchNumber.Remove(0, "config-".Length);
			patchNumber = patchNumber.Replace(".xml", "");
			return patchNumber;
		}
		#endregion

		#region GetExecSql
		/// <summary>
		/// 针对U8.8以上版本的sql进行专门解析成可执行的sql语句
		/// </summary>
		/// <param name="sql"></param>
		/// <returns></returns>
		private string GetExecSql(string sql)
		{
			// Before 8.7, or for a blank batch, the text is returned unchanged. Otherwise
			// RetrieveBCP receives the UFDBTMP folder under the install path, and on success the
			// method returns the value placed in fpType, not sql. A false result throws with
			// RetrieveBCP's message.
			if (BeforVersion(8.7f) || sql.Trim() == "") return sql;
			string fpType = "";
			string Errmsg = "";
			if (u8trans.RetrieveBCP(u8Path + "\\Admin\\UFDBTMP\\", ref sql, ref fpType, ref Errmsg))
				return fpType;
			else
				throw new Exception("解析脚本策略时错误，" + Errmsg);
		}
		#endregion

		#region LanguageMatch、PluginMatch
		/// <summary>
		/// 判断语言是否匹配
		/// </summary>
		/// <param name="dbName"></param>
		/// <param name="fileName"></param>
		/// <param name="dbLanguages"></param>
		/// <returns></returns>
		public bool LanguageMatch(string dbName, string fileName, System.Collections.ArrayList dbLanguages)
		{
			//非账套数据库不进行语言的检查
			if (!dbName.Trim().ToLower().StartsWith("ufdata_") || BeforVersion(8.7f)) return true;
			fileName = fileName.Trim().ToLower().Replace(".sql", "");
			fileName = fileName.Trim().ToLower().Replace("__up", "");
			string[] splitFiles = fileName.Split("_".ToCharArray());
			string suffix = splitFiles[splitFiles.Length - 1].Trim();
			//目前有些脚本定义的是nl
			if (dbLanguages.Contains(suffix) || suffix == "nl")
				return true;
			else
				return false;
		}
		/// <summary>
		/// 判断插件是否匹配
		/// 限制相应的版本
		/// </summary>
		/// <param name="dbName"></param>
		/// <param name="fileName"></param>
		/// <param name="dbPlugins"></param>
		public bool PluginMatch(string dbName, string fileName, System.Collections.ArrayList dbPlugins)
		{
			//非账套数据库不进行插件的检查
			fileName = fileName.ToLower();
			//如果没有包含ufdbtmp脚本直接返回
			if (fileName.LastIndexOf("\\ufdbtmp\\") <= 0) return true;
			//去掉ufdbtmp之前的部分 
			fileName = fileName.Substring(fileName.LastIndexOf("\\ufdbtmp\\") + "\\ufdbtmp\\".Length);
			if (fileName.Substring(0, 1) == "\\") fileName = fileName.Substring(1);
			if (fileName.Substring(0, 4) == "sql\\") fileName = fileName.Substring(4);
			//获取插件名称
			if (
					!(fileName.LastIndexOf("\\") > 0 && (dbName.Trim().ToLower().StartsWith("ufdata_") || dbName.Trim().ToLower().StartsWith("ufmeta_"))) 
					|| BeforVersion(8.9f)
				) return true;
			string plugin = fileName.Substring(0, fileName.IndexOf("\\"));
			return dbPlugins.Contains(plugin);
		}
		#endregion

		#region ValidVersion、ValidU8Version、ValidExpeVersion
		/// <summary>
		/// 检查版本信息是否正确;
		/// 客户验证版检查
		/// </summary>
		/// <param name="dbName">账套名称</param>
		/// <param name="conn">Connection</param>
		/// <param name="msg">错误信息</param>
		/// <returns></returns>
		private bool ValidVersion(string dbName, System.Data.SqlClient.SqlConnection conn, ref string msg)
		{
			//非账套数据库不校验版本
			if (!dbName.Trim().ToLower().StartsWith("ufdata_")) return true;
			// The checks run in order; msg is filled only by the one that fails, and the caller
			// shows it and aborts this database.
			if (!ValidU8Version(dbName, conn, ref msg)) return false;
			if (!ValidExpeVersion(dbName, conn, ref msg)) return false;
			return true;
		}
		/// <summary>
		/// 检查U8版本信息是否正确;
		/// </summary>
		/// <param name="dbName">账套名称</param>
		/// <param name="conn">Connection</param>
		/// <returns></returns>
		private bool ValidU8Version(string dbName, System.Data.SqlClient.SqlConnection conn, ref string msg)
		{
			string strU8Ver = "";
			string strDBVer = "";
			Microsoft.Win32.RegistryKey regkey = Microsoft.Win32.Registry.LocalMachine;
			// The default value of this HKLM key is the installed version. A missing key, an empty
			// value, or an empty database version all pass the check.
			Microsoft.Win32.RegistryKey subKey = regkey.OpenSubKey(@"SOFTWARE\Ufsoft\WF\V8.700\Version");
			if (subKey == null) return true;
			strU8Ver = Convert.ToString(subKey.GetValue(""));
			strDBVer = GetDBVersion(conn);
			if (strU8Ver == "" || strDBVer == "") return true;
			// Trimmed, case-insensitive string equality; "12.50" and "12.500" would not match
			// here.
			if (strU8Ver.Trim().ToLower() == strDBVer.Trim().ToLower())
				return true;
			else
			{
				Trace.WriteLine(strU8Ver.Trim().ToLower());
				//兼容年度账升级产生的问题
				if (strDBVer.Trim().ToLower() == "15.000")
					return true;
				else
				{
					msg = "安装盘版本为" + strU8Ver + "," + dbName + "库版本为" + strDBVer + ",版本不匹配,无法升级!";
					return false;
				}
			}
		}
		/// <summary>
		/// 客户项目验证(24.客户验证编码结构扩展（客户验证版）)
		/// </summary>
		/// <param name="dbName"></param>
		/// <param name="conn"></param>
		/// <param name="msg"></param>
		/// <returns></returns>
		private bool ValidExpeVersion(string dbName, System.Data.SqlClient.SqlConnection conn, ref string msg)
		{
			string strHotFixName = "";
			// Only the listed versions have a required hotfix config; any other version passes
			// immediately.
			switch (u8Version.Trim())
			{
				case "11.00":
					strHotFixName = "Config-0001-121220-HOTFIX.Xml";
					break;
				case "11.10":
					strHotFixName = "Config-0001-130831-HOTFIX.Xml";
					break;
				case "12.00": 
					strHotFixName = "Config-0001-140915-HOTFIX.Xml";
					break;
                case "12.10":
                    strHotFixName = "Config-0001-150715-HOTFIX.Xml";
                    break;
				case "12.50":
					strHotFixName = "Config-0001-160730-HOTFIX.Xml";
					break;
				default:
					return true;
			}
			DataSet ds = new DataSet();
			SqlDataAdapter da = new SqlDataAdapter();
			try
			{
				// The database counts as the customer-verification kind only if AccInformation has
				// a cName starting with "CustomizePortalCaption_". No rows or any query error
				// passes the check.
				SqlCommand cmd = new SqlCommand("SELECT 1 FROM AccInformation WHERE cName LIKE 'CustomizePortalCaption_%'", conn);

				cmd.CommandType = CommandType.Text;
				da.SelectCommand = cmd;
				da.Fill(ds);
				if (ds.Tables[0].Rows.Count == 0)
				{
					//不是客户验证版账套
					return true;
				}
			}
			catch
			{
				return true;
			}
			finally
			{
				ds.Dispose();
				da.Dispose();
			}
			// Passes only when the required hotfix config file name appears, case-insensitively,
			// in this run's ConfigFiles, so that patch must be part of the same run.
			foreach (object config in _dbConfig.ConfigFiles)
			{
				if (config.ToString().ToLower() == strHotFixName.ToLower())
					return true;
			}
			msg = dbName + "库为客户验证版账套,必须先升级客户验证大包,否则无法升级其他补丁!";
			return false;
		}
		/// <summary>
		/// 获取账套版本信息
		/// </summary>
		/// <param name="conn">Connection</param>
		/// <returns></returns>
		private string GetDBVersion(System.Data.SqlClient.SqlConnection conn)
		{
			DataSet ds = new DataSet();
			SqlDataAdapter da = new SqlDataAdapter();
			try
			{
				// Reads cValue of the first AA/99 row in AccInformation. No row or any error
				// yields "", which ValidU8Version treats as a pass.
				SqlCommand cmd = new SqlCommand("SELECT cValue FROM AccInformation WHERE cSysID='AA' AND cID='99'", conn);

				cmd.CommandType = CommandType.Text;
				da.SelectCommand = cmd;
				da.Fill(ds);
				//如果没有版本信息记录
				if (ds.Tables[0].Rows.Count == 0)
				{
					return "";
				}
				return ds.Tables[0].Rows[0][0].ToString();
			}
			catch { return ""; }
			finally { ds.Dispose(); da.Dispose(); }
		}
		#endregion

		#region GetDBLanguages、GetDBPlugins、MatchVersion
		/// <summary>
		///  得到账套使用语言信息
		/// </summary>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public System.Collections.ArrayList GetDBLanguages(System.Data.SqlClient.SqlConnection cn, string dbName)
		{
			// Only ufdata_ databases from 8.7 on are queried; others get an empty list, matching
			// LanguageMatch's own early return.
			if (!(dbName.Trim().ToLower().StartsWith("ufdata_") && !BeforVersion(8.7f))) return new System.Collections.ArrayList();
			System.Collections.ArrayList al = new System.Collections.ArrayList();
			DataSet ds = new DataSet();
			SqlDataAdapter da = new SqlDataAdapter();
			string localeID = "";
			try
			{
				SqlCommand cmd = new SqlCommand("select localeID from U8LangDefine", cn);

				cmd.CommandType = CommandType.Text;
				da.SelectCommand = cmd;
				da.Fill(ds);
				if (ds.Tables[0].Rows.Count == 0)
				{
					throw new Exception("语言信息为空");
				}
				foreach (DataRow dr in ds.Tables[0].Rows)
				{
					localeID = dr[0].ToString().Trim().ToLower();
					// Keeps the last two characters, lower-cased: "zh-CN" becomes "cn", and
					// "en-US" becomes "us", which is mapped to "en". Duplicates are dropped.
					localeID = localeID.Substring(localeID.Length - 2, 2);
					//U8和用户均用en，数据库是zh-en
					if (localeID == "us") localeID = "en";
					if (!al.Contains(localeID)) al.Add(localeID);
				}
				return al;

			}
			catch (Exception ex)
			{
				throw new Exception("获取年度账" + dbName + "语言信息出错，" + ex.Message);
			}
			finally
			{
				ds.Dispose();
				da.Dispose();
			}
		}
		/// <summary>
		/// 得到账套使用插件信息 -UA_Plugin/AA_Plugins
		/// 适用范围:
		/// UFDAta_999_2004  插件信息直接读取其中的AA_Plugins
		/// UFMeta_999       管理类账套元数据库账套匹配所有存在的UFData_999_*AA_Plugins
		/// </summary>
		/// <param name="dbName"></param>
		/// <returns></returns>
		public System.Collections.ArrayList GetDBPlugins(System.Data.SqlClient.SqlConnection cn, string dbName)
		{
			if (!((
					dbName.Trim().ToLower().StartsWith("ufdata_") 
					|| dbName.Trim().ToLower().StartsWith("ufmeta_")
				) && !BeforVersion(8.9f))) return new System.Collections.ArrayList();
			System.Collections.ArrayList al = new System.Collections.ArrayList();
			System.Collections.ArrayList alDB = new System.Collections.ArrayList();
			DataSet ds = new DataSet();
			SqlDataAdapter da = new SqlDataAdapter();
			// Characters 7 to 9 after the seven-character prefix: "UFMeta_999" gives "999". This
			// relies on the ufdata_/ufmeta_ prefix checked above.
			string accId = dbName.Substring(7, 3);
			string sql = "";
			try
			{
				SqlCommand cmd = new SqlCommand();
				//UFDAta_999_2004  插件信息直接读取其中的AA_Plugins
				if (dbName.Trim().ToLower().StartsWith("ufdata_"))
				{
					alDB.Add(dbName);
				}
				else //UFMeta_999       管理类账套元数据库账套匹配所有存在的UFData_999_*AA_Plugins
				{
					ds = new DataSet();
					da = new SqlDataAdapter();
					//此处按照当前存在的UA_Period设置进行匹配；
					sql = "SELECT name FROM master..sysdatabases WHERE name IN ";
					// For a metadata database, the candidate databases are the UFData_<acc>_<year>
					// names built from UA_Period that exist on the server, stored lower-cased.
					sql += "(SELECT DISTINCT 'UFData_'+cAcc_Id+'_'+CAST(iYear AS nvarchar(10)) FROM UFSystem..UA_Period WHERE cAcc_Id='" + accId.Replace("'", "''") + "')";
					cmd = new SqlCommand(sql, cn);
					cmd.CommandType = CommandType.Text;
					da.SelectCommand = cmd;
					da.Fill(ds);
					foreach (DataRow dr in ds.Tables[0].Rows)
					{
						if (!alDB.Contains(dr[0].ToString().ToLower())) alDB.Add(dr[0].ToString().ToLower());
					}
				}
				//alDB中的各个年度账存储插件信息
				foreach (string db in alDB)
				{
					ds = new DataSet();
					da = new SqlDataAdapter();
					string quotedDb = "[" + db.Replace("]", "]]") + "]";
					// Each database name is bracket-quoted. OBJECT_ID guards against databases
					// without AA_Plugins, and the else branch returns an empty result with the
					// same column name. Plugin ids are lower-cased and deduplicated.
					cmd = new SqlCommand("IF OBJECT_ID('" + quotedDb.Replace("'", "''") + "..AA_Plugins') IS NOT NULL SELECT cPluginID FROM " + quotedDb + "..AA_Plugins ELSE SELECT 1 AS cPluginID WHERE 1=2 ", cn);
					cmd.CommandType = CommandType.Text;
					da.SelectCommand = cmd;
					da.Fill(ds);
					foreach (DataRow dr in ds.Tables[0].Rows)
					{
						if (!al.Contains(dr[0].ToString().ToLower())) al.Add(dr[0].ToString().ToLower());
					}
				}
				return al;
			}
			catch (Exception ex)
			{
				throw new Exception("获取年度账" + dbName + "插件信息出错，" + ex.Message);
			}
			finally
			{
				ds.Dispose();
				da.Dispose();
			}
		}
		/// <summary>
		/// 检查版本信息是否正确
		/// </summary>
		/// <param name="dbName"></param>
		/// <returns></returns>
        public bool MatchVersion(System.Data.SqlClient.SqlConnection cn, string dbName, ref string strErr)
		{
			// Non-ufdata_ databases and versions before 8.7 always match.
			if (!dbName.Trim().ToLower().StartsWith("ufdata_") || BeforVersion(8.7f)) return true;
			DataSet ds = new DataSet();
			SqlDataAdapter da = new SqlDataAdapter();
			string version = "";
			try
			{
				SqlCommand cmd = new SqlCommand("select cValue from accinformation where cID = '99' and cSysID = 'AA'", cn);
				cmd.CommandType = CommandType.Text;
				da.SelectCommand = cmd;
				da.Fill(ds);
				//如果没有版本信息记录
				if (ds.Tables[0].Rows.Count == 0)
				{
					throw new Exception(dbName + "版本信息为空");
				}
				//比如15.000a
                version = ds.Tables[0].Rows[0][0].ToString().Trim();
                // Only the first four characters are compared, case-insensitively: program "12.50"
                // and stored "12.50000" both give "12.5" and match. A missing version row throws
                // instead of returning false.
                if (u8Version.Substring(0, 4).ToLower() == version.Substring(0, 4).ToLower())//12.50000
                {
                    return true;
                }
                else
                {
                    strErr = "账套版本为：" + version.Substring(0, 4).ToLower() + "，程序版本为：" + u8Version.Substring(0, 4).ToLower() + "";
                    return false;
                }
			}
			catch (Exception ex)
			{
				throw new Exception("获取年度账" + dbName + "版本信息出错，" + ex.Message);
			}
			finally
			{
				ds.Dispose();
				da.Dispose();
			}
		}
		/// <summary>
		/// 是否为指定版本之前的软件
		/// </summary>
		/// <param name="bVer">比较的版本号(e.g;8.72,8.80,8.90等)</param>
		/// <returns></returns>
		private bool BeforVersion(float bVer)
		{
			// Versions not starting with "8." or "1" count as older than any threshold.
			if (!u8Version.Trim().StartsWith("8.") && !u8Version.Trim().StartsWith("1")) return true;
			// The first four characters are parsed as a float: "12.50" gives 12.5, which is not
			// below 8.7; "8.61" gives 8.61, which is below 8.7, so version-gated logic is skipped.
			if (float.Parse(u8Version.Substring(0, 4)) < bVer) return true;
			return false;
		}
		#endregion

		#region GetScriptCount、OnProcessEvent
		/// <summary>
		/// 获得脚本数量
		/// </summary>
		/// <param name="databaseList"></param>
		/// <returns></returns>
		private int GetScriptCount(System.Collections.ArrayList databaseList)
		{
			int i = 0;
			foreach (Database dataName in databaseList)
			{
				i += dataName.SqlFiles.Count;
				i += dataName.ComList.Count;
			}
			return i;
		}
		#endregion

		protected virtual void OnProcessEvent(string txt, string fileName, int icount)
		{
			// With no subscriber the notification is simply dropped.
			if (ProcessMsg != null)
			{
				ProcessMsg(txt, fileName, icount);
			}
		}
		/// <summary>
		/// 清除临时表
		/// </summary>
		private void ClearTempData()
		{
			SqlConnection conn = new SqlConnection();
			SqlCommand cmd = new SqlCommand();
			try
			{
                // A cursor walks every user table in tempdb whose name is under 100 characters and
                // drops it with dynamic SQL, bracketing the name.
                StringBuilder strsql = new StringBuilder(" declare @chrsql  as varchar(200) \n ");
                strsql.Append("  declare @chrName  as varchar(100) \n ");
                strsql.Append(" Declare rec  Cursor \n ");
                strsql.Append("  for  select  name from  tempdb..sysobjects  where xtype ='u' and len(name)<100 \n ");
                strsql.Append("  open  rec \n ");
                strsql.Append("  fetch next  from rec  into @chrname \n ");
                strsql.Append("  while @@fetch_status = 0 \n ");
                strsql.Append("  begin \n ");
                strsql.Append("       set @chrsql = 'drop table tempdb..['+ ltrim(rtrim(@chrname))+']' \n ");
                strsql.Append("       exec ( @chrsql   ) \n ");
                strsql.Append("       fetch next  from rec  into @chrname \n ");
                strsql.Append("  End \n ");
                strsql.Append("  deallocate rec ");

				// The bare prefix is used, so the connection goes to whatever catalog the prefix
				// names, or the login's default.
				conn.ConnectionString = sqlClientConnectionStr;
				conn.Open();
				cmd.Connection = conn;
				cmd.CommandText = strsql.ToString();
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
			}
			catch (Exception)
			{ }
			finally
			{
				cmd.Dispose();
				if (conn.State == ConnectionState.Open) conn.Close();
				conn.Dispose();
			}
		}	
		/// <summary>
		/// 判断是否go语句
		/// </summary>
		/// <param name="line"></param>
		/// <returns>true/false</returns>
		private bool IsGo(string line)
		{
			// Only a line that is exactly GO after trimming, removing tabs and upper-casing
			// counts: "  go\t" is a separator, but "GO 2" or "go -- end" stays in the batch text.
			string lines = line;
			lines = lines.Trim();
			lines = lines.Replace("\t", "");
			lines = lines.ToUpper();
			if (lines.Equals("GO")) return true;
			return false;
		}
		/// <summary>
		/// 获取数据库名称
		/// </summary>
		/// <param name="cnnStr">连接字符串</param>
		/// <returns></returns>
		private string GetDBName(string cnnStr)
		{
			// Splits on ";", finds the entry whose lower-cased, space-free form starts with
			// "initialcatalog", and returns the text after its first "=". "data source=s;initial
			// catalog=UFData_001_2020" gives "UFData_001_2020"; a string with no such entry gives
			// "".
			string[] str = cnnStr.Split(";".ToCharArray());
			for (int i = 0; i < str.Length; i++)
				if (str[i].ToLower().Trim().Replace(" ", "").StartsWith("initialcatalog"))
				{
					string[] str1 = str[i].Split("=".ToCharArray());
					return str1[1].Trim();
				}
			return "";
		}
		/// <summary>
		/// 获取hotfix获取账套队列
		/// </summary>
		/// <param name="cnStr"></param>
		/// <returns></returns>
		public System.Collections.ArrayList GetUFDataList(string cnStr)
		{
			DataSet ds = new DataSet();
			// In LIKE, "_" matches any single character, so the length of 15 (as in
			// "UFData_001_2020") does most of the narrowing. The unqualified sysdatabases resolves
			// in the catalog of cnStr.
			string strSql = "select name from sysdatabases where name like 'ufdata_%' and len(name)=15";
            System.Collections.ArrayList bllist = new System.Collections.ArrayList();
			try
			{
				ds = ExecuteDataSet(cnStr, strSql);
				foreach (DataRow dr in ds.Tables[0].Rows)
				{
					bllist.Add(dr[0].ToString());
				}
                //增加对U8老版本的数据库升级
                if (bllist.Count == 0)
                {
                    strSql = "select name from sysdatabases where name ='ufsystem'";
                    ds = ExecuteDataSet(cnStr, strSql);
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        bllist.Add(dr[0].ToString());
                    }
                }
                if (bllist.Count == 0)
                {
                    string strPDMDBName = GetPDMDBName(cnStr);
                    if (strPDMDBName != "")
                    {
                        bllist.Add("[PDM]" + strPDMDBName);
                    }
                }
				return bllist;
			}
			catch (Exception ex)
			{
				throw ex;
			}
			finally { ds.Dispose(); }
		}
		/// <summary>
        /// 执行查询过程,返回数据集
		/// </summary>
		/// <param name="cnStr"></param>
		/// <returns></returns>
		public static DataSet ExecuteDataSet(string cnStr, string strSql)
		{
			// Opens a new connection per call and closes it in finally. The returned DataSet stays
			// usable offline, and disposing it is the caller's job.
			System.Data.SqlClient.SqlConnection conn = new SqlConnection();
			System.Data.SqlClient.SqlCommand cmd = new SqlCommand();
			System.Data.SqlClient.SqlDataAdapter da = new SqlDataAdapter();
			System.Data.DataSet ds = new DataSet();
			try
			{
				conn.ConnectionString = cnStr;
				conn.Open();
				cmd = new SqlCommand(strSql, conn);
				cmd.CommandType = CommandType.Text;
				da.SelectCommand = cmd;
				da.Fill(ds);
				return ds;
			}
			catch (Exception ex)
			{
				throw ex;
			}
			finally
			{
				cmd.Dispose();
				if (conn.State == ConnectionState.Open) conn.Close();
				conn.Dispose();
				da.Dispose();
			}
		}
		/// <summary>
		/// Runs one non-query statement on a new connection with the default command timeout,
		/// closing it in finally.
		/// </summary>
		public static void ExecuteSql(string cnStr, string strSql)
		{
			System.Data.SqlClient.SqlConnection conn = new SqlConnection();
			System.Data.SqlClient.SqlCommand cmd = new SqlCommand();
			try
			{
				conn.ConnectionString = cnStr;
				conn.Open();
				cmd = new SqlCommand(strSql, conn);
				cmd.CommandType = CommandType.Text;
				cmd.ExecuteNonQuery();
			}
			catch (Exception ex)
			{
				throw ex;
			}
			finally
			{
				cmd.Dispose();
				if (conn.State == ConnectionState.Open) conn.Close();
				conn.Dispose();
			}
		}
		/// <summary>
		/// Callers get true or an exception: a SqlException from Open is rethrown as an
		/// ApplicationException carrying its message, and other exceptions propagate unchanged.
		/// </summary>
		public static bool testConnString(string connstring)
		{
			System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(connstring);
			bool result;
			//如果在此时提交读取操作失败，就可以得知用户的连接字符串无效，则返回假
			try
			{
				conn.Open();
				result = true;
			}
			catch (System.Data.SqlClient.SqlException se)
			{
				result = false;
				throw new ApplicationException("连接不成功\n" + se.Message);
			}
			finally
			{
				//显示的指定数据库连接已关闭
				if (conn.State == System.Data.ConnectionState.Open)
				{
					conn.Close();
				}
			}
			return result;
		}
		/// <summary>
		/// 返回账套是否包含
		/// </summary>
		/// <param name="config"></param>
		/// <param name="msg"></param>
		/// <returns></returns>
		public static bool CheckConfigData(SpusConfig config, out string msg)
		{
			string dataName = "";
			msg = "";
			// An empty database list passes without any connection test. Otherwise ufsystem is
			// tested first, then each database, stopping at the first failure.
			if (config.UFDataList.Count == 0) return true;
			try
			{
				testConnString(GetConnectString(config, "ufsystem"));
				foreach (string data in config.UFDataList)
				{
					dataName = data;
					testConnString(GetConnectString(config, data));
				}
				return true;
			}
			catch (Exception e)
			{
				// dataName is still "" when the ufsystem test fails, so the message then names no
				// database.
				msg = "数据库 " + dataName + " " + e.Message;
				return false;
			}
		}
		private static string GetConnectString(SpusConfig config, string dbName)
		{
			string connStr = string.Empty;

			// Windows authentication uses SSPI. Otherwise the password is wrapped in double quotes
			// with inner quotes doubled, so a"b becomes "a""b" and semicolons inside it stay part
			// of the value.
			if (config.WindowsAuth)
			{
				connStr = "data source=" + config.ServerName + ";Current Language=Simplified Chinese;integrated security=SSPI;initial catalog=" + dbName;
			}
			else
			{
				connStr = "data source=" + config.ServerName + ";Current Language=Simplified Chinese;user id=" + config.UserName + ";password=\"" + config.Password.Replace("\"", "\"\"") + "\";initial catalog=" + dbName;
			}
			return connStr;
		}

        /// <summary>
        /// 获取PDM数据库名称
        /// </summary>
        /// <param name="cnStr"></param>
        /// <returns></returns>
        public static string GetPDMDBName(string cnStr)
        {
            string strsql = "";
            string strPDMDBName="";
            DataSet ds = new DataSet();
            try
            {
                // The query runs in the catalog of cnStr. A missing AA_PDMDatabase table yields an
                // empty result, so the method returns "", as it does on any error.
                strsql = "IF EXISTS(SELECT 1 FROM SYSOBJECTS WHERE NAME ='AA_PDMDatabase' AND XTYPE='U') SELECT TOP 1 cDatabase FROM AA_PDMDatabase ELSE SELECT 1 WHERE 1=2";
                ds = ExecuteDataSet(cnStr, strsql);
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    strPDMDBName = dr[0].ToString();
                }
                return strPDMDBName;
            }
            catch
            {
                //忽略错误
                return "";
            }
            finally { ds.Dispose(); }
        }

		/// <summary>
		/// 获取服务器SERVERPROPERTY ('ServerName')
		/// </summary>
		/// <param name="cnStr"></param>
		/// <returns></returns>
		public static string GetServerHostName(string cnStr)
		{
			DataSet ds = new DataSet();
			string ServerName = "";
			try
			{
				// SERVERPROPERTY returns a single row; an empty result or any failure is rethrown
				// with a prefix naming the host-name lookup.
				string strsql = " select SERVERPROPERTY ('ServerName') ";
				ds = ExecuteDataSet(cnStr, strsql);
				if (ds.Tables[0].Rows.Count > 0)
				{
					ServerName = ds.Tables[0].Rows[0][0].ToString();
					return ServerName;
				}
				else
				{
					throw new Exception("SERVERPROPERTY ('ServerName')没有返回值");
				}
			}
			catch (Exception e)
			{
				throw new Exception("获取数据库服务器主机名称失败" + e.Message);
			}
			finally { ds.Dispose(); }
		}
	}
}
