/*
 * Carries a database name with two lists, one of script files and one of commands.
 */
using System.Collections;

namespace DBEnginSys
{
	/// <summary>
	/// 数据库结构体，包含了数据库名称，数据库脚本链表，执行命令链表
	/// </summary>
	public class Database
	{
		public ArrayList SqlFiles
		{
			get
			{
				return sqlFiles;
			}
			set
			{
				sqlFiles = value;
			}
		}
		public ArrayList ComList
		{
			get
			{
				return comList;
			}
			set
			{
				comList = value;
			}
		}
		public string DBName
		{
			get
			{
				return dbName;
			}
			set
			{
				dbName = value;
			}
		}

		private ArrayList sqlFiles = new ArrayList();
		private ArrayList comList = new ArrayList();
		private string dbName = "";

		public Database() //构造函数
		{
		}

		//复制构造函数
		public Database(Database db)
		{
			sqlFiles = db.SqlFiles;
			comList = db.ComList;
			dbName = db.DBName;
		}
	}
}
