/*
 * Reads database connection settings, a version string and an install path from two XML files in
 * the common program files folder, and offers static helpers to check for those files and to
 * create them. The constructor reads SpusConfig.xml first to build one connection-string prefix,
 * shared by SqlClient and OLE DB, plus a de-duplicated upper-case database list. It then reads
 * SpusCscInfo.xml for the version and setup path, so a missing file makes construction throw. The
 * static helpers need no instance: they copy any missing file from the application base folder and
 * add permissions through SetFolderACL and SetFileACL, which only trace their own errors.
 */
using System;
using System.Xml;
using Microsoft.VisualBasic;
using System.Collections;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;




namespace DBEnginSys
{
	/// <summary>
	/// 读取补丁系统配置文件中的数据库连接参数.
	/// </summary>
	public class SpusConfig
	{
		#region 成员变量
		//ArrayList 的工作方式类似于 Array，但该列表中没有固定的大小。
		//可直接通过索引访问 ArrayList 的元素，也可使用枚举数。
		private System.Collections.ArrayList ufDataList=new ArrayList();

		//SqlClient数据库连接字符串
		private string sqlClientConnectStr="";

		//OleDb数据库连接字符串
		private string adoConnectionStr="";

		//安装演示模式数据库路径
		private string setupPath="";

		//配置文件路径
		private string configFilePath="";

		//是否采用Windows身份验证
		private bool bWindowsAuth=false;

		//是否自动升级数据库
		private bool bAutoUpgrade=false;

		//服务器名
		private string serverName="";

		//用户名
		private string userName="";

		//密码
		private string password="";

		//U8的版本
		private string u8Version="";

		#endregion
		#region 属性
		/// <summary>
		/// ArrayList 的工作方式类似于 Array，该列表中没有固定的大小。
		/// 可直接通过索引访问 ArrayList 的元素，也可使用枚举数
		/// </summary>
		public System.Collections.ArrayList UFDataList
		{
			// Returns the instance's own list, so a caller that adds or removes entries changes
			// what this object holds.
			get {return ufDataList;}
			set {ufDataList=value;}
		}

		/// <summary>
		/// SqlClient数据库连接
		/// </summary>
		public string SqlClientConnectionStr
		{
			get{return sqlClientConnectStr;}
		}

		/// <summary>
		/// ADO数据库连接
		/// </summary>
		public string AdoConnectionStr
		{
			get{return adoConnectionStr;}
		}

		/// <summary>
		/// 演示模式安装路径
		/// </summary>
		public string SetupPath
		{
			get{return setupPath;}
		}

		/// <summary>
		/// 版本
		/// </summary>
		public string U8Version
		{
			get{return u8Version;}
		}

		/// <summary>
		/// 是否自动升级
		/// </summary>
		public bool AutoUpgrade
		{
			get {return bAutoUpgrade;}
		}

		/// <summary>
		/// 是否采用Windows身份验证登录
		/// </summary>
		public bool WindowsAuth
		{
			get{return bWindowsAuth;}
		}

		/// <summary>
		/// 服务器名称
		/// </summary>
		public string ServerName
		{
			get{return serverName;}
		}

		/// <summary>
		/// 用户名
		/// </summary>
		public string UserName
		{
			get{return userName;}
		}

		/// <summary>
		/// 密码
		/// </summary>
		public string Password
		{
			get{return password;}
		}
		#endregion
		/// <summary>
		/// 构造函数
		/// </summary>
		public SpusConfig()
		{
			//获取CommonProgramFiles目录			
			this.configFilePath=System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles)
							+ @"\UFIDASPUS\csc\SpusConfig.xml";

			//从XML文件读取连接数据库参数
			GetDBConnStr();

			//从SpusCscInfo.xml文件中读取演示模式的安装路径
			GetSetupPath();
		}

		/// <summary>
		/// 从配置文件读取连接数据库参数
		/// </summary>
		private void GetDBConnStr()
		{
			//判断配置文件是否存在
			if (!File.Exists(this.configFilePath))
				throw new Exception("未找到用友补丁系统配置文件"
										+ this.configFilePath);

			//创建数据文档对象
			XmlDocument xmlDoc = new XmlDocument();
			// With no resolver, Load does not fetch external DTDs or entities that the file refers
			// to.
			xmlDoc.XmlResolver = null;
			//打开配置文件
			xmlDoc.Load(this.configFilePath);

			//获取csc/updatesetting节点
			XmlNode xmlNode = xmlDoc.SelectSingleNode(@"/configuration/csc/updatesetting");
			// Only "n", in any case and with surrounding spaces ignored, turns auto-upgrade off;
			// any other value, including "no" or an empty string, turns it on. A missing node or
			// attribute makes this line throw rather than fall back to a default.
			if (xmlNode.Attributes["updatedatabase"].Value.Trim().ToLower()=="n")
				bAutoUpgrade = false;
			else
				bAutoUpgrade = true;

			//获取csc/updatesetting/dbauthinfo节点
			XmlNode authNode = xmlDoc.SelectSingleNode(@"/configuration/csc/updatesetting/dbauthinfo");
				
			//缺省数据库实例
			string databaseName = "";

			//服务器实例名
			serverName=authNode.Attributes["dbserver"].Value;
			//数据库名
			databaseName = authNode.Attributes["database"].Value;
			//连接验证方式
			bWindowsAuth=("1"==authNode.Attributes["authmethod"].Value ?true:false);
			//用户名
			userName = authNode.Attributes["username"].Value;
			//密码
			password=authNode.Attributes["userpwd"].Value;

			// Both branches end with "Initial Catalog=" and no value after it; the database names
			// are kept separately in ufDataList.
			string tmpConnectDef =string.Empty;
			//生成数据库字符串
			if (bWindowsAuth)
			{
				tmpConnectDef = @"Persist Security Info=False;"
								+ @"integrated security=SSPI;"
								+ @"Current Language=Simplified Chinese;"
								+ @"Data Source=" + serverName + ";"
								+ @"Initial Catalog=";
			}
			else
			{
				// The password is wrapped in double quotes and each embedded quote is doubled, so
				// ab"c becomes pwd="ab""c"; the user name and server name are inserted as they
				// are.
				tmpConnectDef = @"Persist Security Info=False;"
								+ @"Current Language=Simplified Chinese;"
								+@"User ID=" + userName + ";"
								+ "pwd=\"" + password.Replace("\"", "\"\"") + "\";"
								+ @"Data Source=" + serverName + ";"
								+ @"Initial Catalog=";
			}

			//getting database name list
			string[] tmpArray = databaseName.Split('|');
			// A fresh list is created on each call, so names read earlier are not carried over.
			ufDataList = new ArrayList();

			// For example, " ufdata_1 |UFDATA_1||ufdata_2" splits into four pieces and yields the
			// list UFDATA_1, UFDATA_2.
			foreach (string tmpDatabaseName in tmpArray)
			{
				// Blank pieces, such as those from "||" or a trailing "|", are skipped.
				if (tmpDatabaseName.Trim()=="") continue;
				// The duplicate check compares the trimmed upper-case form, so names that differ
				// only in case or spacing are added once.
				if (!ufDataList.Contains(tmpDatabaseName.Trim().ToUpper()))
					ufDataList.Add(tmpDatabaseName.Trim().ToUpper());
			}

			this.sqlClientConnectStr=tmpConnectDef;

			// The OLE DB string is the same text with the SQLOLEDB provider placed in front; the
			// SqlClient string carries no Provider key.
			this.adoConnectionStr="Provider=SQLOLEDB.1;" + tmpConnectDef; 

		}


		public void GetSpusConfigInfo()
		{
		}


		/// <summary>
		/// Reads the minorversion and setuppath attributes of the setupinfo element. The version is
		/// cut to its first five characters, so "8.700.1" becomes "8.700", while shorter values are
		/// kept whole.
		/// </summary>
		private void GetSetupPath()
		{
			//创建数据文档对象
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			// Every failure in this block, from a missing file to a missing element or attribute,
			// is rethrown as a new Exception whose message joins the fixed text with the original
			// message; the original exception is not attached as an inner exception.
			try
			{
				//打开配置文件
				xmlDoc.Load(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles)
								+ @"\UFIDASPUS\csc\SpusCscInfo.xml");
				//获取XML节点
				XmlElement xmlEle =(XmlElement)xmlDoc.DocumentElement.SelectSingleNode(@"/userinfotoken/selsaro[@name='u8']/setupinfo");
				
				//获取版本号属性
				this.u8Version = xmlEle.Attributes.GetNamedItem("minorversion").Value.Trim();

				//判断版本号长度是否大于5
				if (this.u8Version.Length>5)
					this.u8Version = u8Version.Substring(0,5);

				//演示模式安装路径
				this.setupPath = xmlEle.Attributes.GetNamedItem("setuppath").Value.Trim();
			}
			catch (System.Exception exp)
			{
				throw new Exception("未找到数据库升级所需配置文件SpusCscInfo.xml"+exp.Message);
			}			
		}


		/// <summary>
		/// Returns true only when at least one install key exists in the registry and both
		/// configuration files exist on disk.
		/// </summary>
		public static bool ConfigFilesExists()
		{

			// 判断注册表中是否存在安装标志
			RegistryKey theMachine = Registry.LocalMachine;
			RegistryKey theKey = theMachine.OpenSubKey(@"SOFTWARE\UFIDA\Spus\install");

			RegistryKey theKeyISD = theMachine.OpenSubKey(@"SOFTWARE\iSD");            //适用windows 2003 server和windows xp操作系统
			RegistryKey theKeyISD6432 = theMachine.OpenSubKey(@"SOFTWARE\Selsaro\WF\V8.700\Install\Installed\ISD");            //适用windows 2003 server和windows xp(x64)操作系统

			// Any one of the three keys is enough to go on; only when all three are absent does
			// the method return false, without looking at the files.
			if (theKey == null && theKeyISD == null && theKeyISD6432 == null)
				return false;
			// Each key that was opened is closed here, because the keys are used only as presence
			// flags.
			if (theKey != null) theKey.Close();
			if (theKeyISD != null) theKeyISD.Close();
			if (theKeyISD6432 != null) theKeyISD6432.Close();


			string commFilesPath=System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles);

			// 判断总控配置文件是否存在
			string configFile=commFilesPath + @"\UFIDASPUS\csc\SpusConfig.xml";
			string cscFile=commFilesPath + @"\UFIDASPUS\csc\SpusCscInfo.xml";

			// Both files must be present; either one missing gives false.
			if (!File.Exists(configFile) || !File.Exists(cscFile))
			{
				return false;
			}

			return true;
		}




		/// <summary>
		/// The first SetFolderACL call can run before the directory exists, in which case its error
		/// is only traced. The method returns early when both files are already in place, and
		/// otherwise copies only the missing ones.
		/// </summary>
		public static void CreateConfigFiles()
		{
			// 修改补丁系统配置目录的安全权限
			SetFolderACL(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles) + @"\UFIDASPUS\csc\");


			string commFilesPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles);
			string configFile=commFilesPath + @"\UFIDASPUS\csc\SpusConfig.xml";
			string cscFile=commFilesPath + @"\UFIDASPUS\csc\SpusCscInfo.xml";

			try
			{
				// Existing files are never overwritten; this early return leaves them untouched.
				if (File.Exists(configFile) && File.Exists(cscFile))
					return;

				if (!Directory.Exists(commFilesPath + @"\UFIDASPUS\csc\"))
				{
					// Errors while creating the directory are traced and then ignored, so a
					// directory that could not be created shows up later as a failing File.Copy.
					try
					{
						Directory.CreateDirectory(commFilesPath + @"\UFIDASPUS\csc\");
						SetFolderACL(commFilesPath + @"\UFIDASPUS\csc\");
						Directory.CreateDirectory(commFilesPath + @"\UFIDASPUS\csc\SpusLog\");
						SetFolderACL(commFilesPath + @"\UFIDASPUS\csc\SpusLog\");
					}
					catch(Exception exp)
					{
						Trace.WriteLine(exp.Message);
					}
				}

				// Both source files are checked before any copy, so a missing source stops the
				// method before either target is written.
				if (!File.Exists(System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase+ "SpusCscInfo.xml"))
					throw new Exception("目录"+ System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase
											+ "缺少文件SpusCscInfo.xml");

				if (!File.Exists(System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase
								+ "SpusConfig.xml"))
					throw new Exception("目录"+ System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase
											+ "缺少文件SpusConfig.xml");

				// Because File.Copy is called without overwrite, this existence check is what
				// keeps it from throwing on an existing target.
				if (!File.Exists(configFile))
				{
					File.Copy(System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase 
								+ "SpusConfig.xml", configFile);
					SetFileACL(configFile);
				}

				if (!File.Exists(cscFile))
				{
					File.Copy(System.AppDomain.CurrentDomain.SetupInformation.ApplicationBase 
								+ "SpusCscInfo.xml", cscFile);
					SetFileACL(cscFile);
				}
			}
			catch(Exception exp)
			{
				// The exception is traced and then rethrown with its original stack.
				Trace.WriteLine(exp.Message);
				throw;
			}
		}

		/// <summary>
		/// 修改文件目录的安全权限
		/// </summary>
		/// <param name="sPath">文件目录</param>
		public static void SetFolderACL(string sPath)
		{
			try
			{
				System.IO.DirectoryInfo directory = new DirectoryInfo(sPath);
				//判断目录是否是只读属性
				if ((directory.Attributes & FileAttributes.ReadOnly) != 0)
				{
					// Setting Normal replaces every attribute, not just ReadOnly.
					directory.Attributes = FileAttributes.Normal;
				}
				//为所有用户设置修改权限
				System.Security.AccessControl.DirectorySecurity ds = directory.GetAccessControl();
				// Adds an Allow rule granting Modify to Everyone. With no inheritance flags given,
				// the rule covers the directory itself, and copied files get their own rule
				// through SetFileACL.
				ds.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule("Everyone",
					System.Security.AccessControl.FileSystemRights.Modify,
					System.Security.AccessControl.AccessControlType.Allow));
				directory.SetAccessControl(ds);
			}
			catch(Exception exp)
			{
				// Failures are written to the trace only, so the caller carries on without knowing
				// whether the rule was applied.
				Trace.WriteLine(string.Format("SetFolderACL error:[{0}]",exp.Message));
			}
		}

		/// <summary>
		/// 修改文件的安全权限
		/// </summary>
		/// <param name="sFile">文件路径</param>
		public static void SetFileACL(string sFile)
		{
			try
			{
				System.IO.FileInfo file = new FileInfo(sFile);
				//为所有用户设置修改权限
				System.Security.AccessControl.FileSecurity fs = file.GetAccessControl();
				// This is the same Everyone Modify rule as in SetFolderACL, applied to a single
				// file.
				fs.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule("Everyone",
					System.Security.AccessControl.FileSystemRights.Modify,
					System.Security.AccessControl.AccessControlType.Allow));
				file.SetAccessControl(fs);
			}
			catch(Exception exp)
			{
				Trace.WriteLine(string.Format("SetFileACL error:[{0}]",exp.Message));
			}
		}
	}
}
