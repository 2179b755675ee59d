/*
 * Builds the ordered list of databases to upgrade and the script files each one runs. GetConfig
 * picks the config XML files for the question ID from the Admin\UFDBTMP folder under SetupPath and
 * reads every one into per-kind Database template objects. CreateDatabase then turns the ufdata
 * and ufmeta templates into one entry per account database named in UFDataList. SetupPath,
 * UFDataList and, unless a [pdm] entry is listed, SpusConfig must be set before GetConfig is
 * called; the results are read through DatabaseList and ConfigFiles.
 */
using System;
using System.IO;
using System.Collections;
using System.Xml;

namespace DBEnginSys
{
	public class DBConfig
	{
		/// <summary>
		/// Fixed names given to the single-instance databases in InitDatabase; ufdata and ufmeta
		/// get no name there because CreateDatabase names their per-account entries.
		/// </summary>
		private const string systemDBName = "UFSystem";
		private const string workflowDBName = "u8workflow";
		private const string momDBName = "UFMOM";
		private const string ufReportDBName = "UFReport";
		private const string ufPortalDBName = "UFPortal";
		private const string utuDBName = "UTU";
		//增加升级PDM数据库节点
		private const string pdmDBName = "";

		public string SetupPath
		{
			get{ return setupPath; }
			set{ setupPath = value; }
		}
		public ArrayList UFDataList
		{
			get{ return ufDataList; }
			set{ ufDataList = value; }
		}
		public ArrayList DatabaseList
		{
			get{ return databaseList; }
		}
		public ArrayList ConfigFiles
		{
			get{ return _configFiles; }
		}

		private ArrayList ufDataList=null;
		private string setupPath="";
		private string scriptPath="";
		private ArrayList databaseList=null;
		/// <summary>
		/// Template objects that collect script files per database kind while config files are
		/// read; several config files add to the same objects in file order.
		/// </summary>
		private Database ufsystem=new Database ();
		private Database ufdata=new Database();
		private Database ufmeta=new Database();
		private Database u8workflow=new Database();
		private Database ufmom=new Database();
		private Database ufreport=new Database();
		private Database ufportal=new Database();
		//增加utu数据库
		private Database utu=new Database();
		//增加PDM数据库对象
		private Database pdm = new Database();
		/// <summary>
		/// Trimmed and lowercased in the constructor; the value "all" selects every numbered config
		/// file plus config.xml, any other value selects one file.
		/// </summary>
		private string questionID="";
		private ArrayList _configFiles=null;			//升级需要的配置文件列表
		public SpusConfig SpusConfig=null;				//升级目标系统配置

		#region 构造函数
		public DBConfig(string questionid)
		{
			questionID=questionid.Trim().ToLower();
			InitDatabase();
		}
		#endregion
		private void InitDatabase()
		{
			ufsystem.DBName=systemDBName;
			u8workflow.DBName=workflowDBName;
			ufmom.DBName=momDBName;
			ufreport.DBName=ufReportDBName;
			ufportal.DBName=ufPortalDBName;
			utu.DBName=utuDBName;
			pdm.DBName = pdmDBName;
		}
		#region 公共方法
		/// <summary>
		/// 读配置文件获取要升级的数据库文件列表
		/// </summary>
		public void GetConfig()
		{
			string XmlTmp="";
			// scriptPath is set only here, so GetConfigFiles and FileISNeed see an empty folder
			// prefix if they are called before GetConfig.
			scriptPath=setupPath+"\\Admin\\UFDBTMP\\";
			try
			{
				_configFiles=GetConfigFiles();

				//将问题号对应的config.xml下的节点放入列表
				Common.WriteServieLog("当前问题号为:"+questionID+" 配置文件数量为:"+_configFiles.Count);

				// Files are read in list order, so when all are selected, scripts from config.xml
				// are added before those from the numbered files.
				for(int i=0;i<_configFiles.Count;i++)
				{
					XmlTmp=scriptPath+_configFiles[i].ToString();
					AddFileToArrayList(XmlTmp);
				}
				//创建要升级的数据库
				CreateDatabase();
			}
			catch(Exception ex)
			{
				throw ex;
			}

		}

		/// <summary>
		/// 加载配置文件的核心部分，另外通过该文件获得数据库列表
		/// </summary>
		/// <param name="file"></param>
		private void AddFileToArrayList(string file)
		{
			XmlDocument XmlDoc=new XmlDocument();
			// A null resolver stops the loader from fetching external DTDs or entities referenced
			// by the file.
			XmlDoc.XmlResolver=null;
			XmlDoc.Load(file);
			XmlNode XmlNode=XmlDoc.DocumentElement;

			foreach(XmlNode node in XmlNode.ChildNodes)
			{
				// Matching is case-insensitive. Names ending in dll add their entries unchanged
				// and unchecked, the others are treated as script names under scriptPath, and
				// unknown element names are ignored.
				switch(node.Name.ToLower())
				{
					case "ufsystem":
						AddFiles(node,ref ufsystem,false);
						break;
					case "ufdata":
						AddFiles(node,ref ufdata,false);
						break;
					case "ufmeta":
						AddFiles(node,ref ufmeta,false);
						break;
					case "u8workflow":
						AddFiles(node,ref u8workflow,false);
						break;
					case "ufmom":
						AddFiles(node,ref ufmom,false);
						break;
					case "ufreport":
						AddFiles(node,ref ufreport,false);
						break;
					case "ufportal":
						AddFiles(node,ref ufportal,false);
						break;
					case "utu":
						AddFiles(node,ref utu,false);
						break;
					case "pdm":
						AddFiles(node,ref pdm,false);
						break; 
					case "ufdatadll":
						AddFiles(node,ref ufdata,true);
						break;
					case "ufsystemdll":
						AddFiles(node,ref ufsystem,true);
						break;
					case "ufmetadll":
						AddFiles(node,ref ufmeta,true);
						break;
					case "u8workflowdll":
						AddFiles(node,ref u8workflow,true);
						break;
					case "ufmomdll":
						AddFiles(node,ref ufmom,true);
						break;
					case "ufreportdll":
						AddFiles(node,ref ufreport,true);
						break;
					case "ufportaldll":
						AddFiles(node,ref ufportal,true);
						break;
					case "utudll":
						AddFiles(node,ref utu,true);
						break;
					case "pdmdll":
						AddFiles(node,ref pdm,true);
						break;
				}
			}
		}

		/// <summary>
		/// 建立最终的升级数据库列表
		/// </summary>
		private void CreateDatabase()
		{
			bool bPDM = false;
			string pdmName = "";
			// Result order: ufsystem first, then each account database followed by its ufmeta
			// database, then the fixed databases, with pdm last when one is found.
			databaseList =new ArrayList();
			databaseList.Add(ufsystem);
			ArrayList metaList=new ArrayList();
			string strMeta="";
			string strAcc="";

			foreach (string s in ufDataList)
			{
				// An account entry named ufsystem, in any case, is skipped because ufsystem is
				// already first in the list.
				if(s.ToLower()=="ufsystem")
				{
                     continue;
				}
				//如果配置文件中有PDM数据库，就看作要升级PDM数据库
				if (s.ToLower().StartsWith("[pdm]") == true)
				{
					// Text after the prefix names the PDM database, e.g. "[pdm]X" gives "X"; if
					// several such entries exist, the last one wins.
					pdmName = s.Substring("[pdm]".Length);
					bPDM = true;
					continue;
				}
				Database tmpDataBase=new Database(ufdata);
				tmpDataBase.DBName=s;
				databaseList.Add(tmpDataBase);

				// The three characters starting at index 7 form the account code, e.g.
				// "UFDATA_001_X" gives "001" and so "ufmeta_001"; account databases sharing a code
				// get a single ufmeta entry, tracked in metaList.
				strAcc=s.Substring(7,3);
				strMeta="ufmeta_"+strAcc;

				if(!metaList.Contains(strMeta))
				{
					Database tmpmeta=new Database(ufmeta);
					tmpmeta.DBName=strMeta;
					databaseList.Add(tmpmeta);
					metaList.Add (strMeta);
				}
			}	

			databaseList.Add(u8workflow);
			databaseList.Add(ufmom);
			databaseList.Add(ufreport);
			databaseList.Add(ufportal);
			databaseList.Add(utu);

			//如果指定升级的数据库只有PDM一个数据库，就选择该库，并释放前面的对象
			if (bPDM)
			{
				// A [pdm] entry discards everything built above, so the run upgrades only that
				// database.
				databaseList =new ArrayList();
				pdm.DBName = pdmName;
				databaseList.Add(pdm);
			}
			else
			{
				//如果检测到pdm数据库，就升级
				pdmName = DBAccess.GetPDMDBName(SpusConfig.SqlClientConnectionStr);
				// Otherwise DBAccess is asked for a PDM database over SpusConfig's connection
				// string, which is why SpusConfig must be set by now; an empty name means no pdm
				// entry is added.
				if (pdmName != "")
				{
					pdm.DBName = pdmName;
					databaseList.Add(pdm);
				}
			}

		}

		/// <summary>
		/// 新建要处理的file对象，放入文件列表
		/// </summary>
		/// <param name="node"></param>
		private void AddFiles(XmlNode node,ref Database database,bool bDll)
		{
			// Only element children count, so comments and text between entries are skipped.
			foreach (XmlNode Cnode in node.ChildNodes)
			{
				if(Cnode.NodeType==XmlNodeType.Element)
				{
					if (bDll)
					{
						database.SqlFiles.Add(Cnode.InnerText);
					}
					else
					{
						if(FileISNeed(scriptPath+Cnode.InnerText))
							database.SqlFiles.Add(scriptPath+Cnode.InnerText);
					}
				}
			}
		}
		/// <summary>
		/// 判断该文件是否需要升级
		/// </summary>
		/// <returns></returns>
		private bool FileISNeed(string fileName)
		{
			//如果文件不存在，就不需要升级
	        if(!File.Exists(fileName))
				return false;

			string newName="";
			// Example: "A__New.sql" becomes "a__new" and is rejected; every ".sql" in the path is
			// removed, not only the extension.
			newName=fileName.Trim().ToLower().Replace(".sql","");
			if(newName.EndsWith("__new"))
			{
				return false;
			}
			
			return true;
		}

		/// <summary>
		/// 获取配置单号对应的config文件
		/// </summary>
		/// <returns></returns>
		public ArrayList GetConfigFiles()
		{
			try
			{
				ArrayList FileList=new ArrayList();
				string fName="";
				// For a single question, only the file named config-<id>.xml is used, with no
				// number or date parts required and no sorting.
				if(questionID!="all")
				{		
					if(File.Exists(scriptPath+"config-"+questionID+".xml"))
						FileList.Add("config-"+questionID+".xml");
				}
				else
				{
					// The pattern also matches config.xml, but CheckConfigName rejects it for
					// having fewer than four dash-separated parts; it is put back at the front
					// after sorting.
					ArrayList fileTemp=new ArrayList (Directory.GetFiles(scriptPath,"config*.xml"));
					string fArray="";
					for(int i=0;i<fileTemp.Count;i++)
					{
						fArray=fileTemp[i].ToString();
						fName=Path.GetFileName(fArray);
						
						if(CheckConfigName(fName))
							FileList.Add(fName);

					}
					OrderConfig(ref FileList);

					if(File.Exists(scriptPath+"config.xml"))
						FileList.Insert(0,"config.xml");
					
					
				}
				return FileList;
			}
			catch(Exception ee)
			{
				throw new Exception("获取Config文件错误:"+ee.Message);
			}

		}

		/// <summary>
		/// 按执行顺序排序config文件
		/// </summary>
		/// <param name="arr"></param>
		private void OrderConfig(ref ArrayList arr)
		{
			// Exchange sort in place: ascending by the integer second part, with ties broken by
			// string comparison of the third part. For example, config-10-... sorts after
			// config-2-... because the numbers are parsed rather than compared as text; a
			// non-numeric part raises an exception that is rewrapped below.
			string exm="";
			try
			{
				for(int i=0;i<=arr.Count-1;i++)
				{
					for(int y=i+1;y<=arr.Count-1;y++)
					{
						if(int.Parse(GetNamePart(arr[y].ToString(),(int)FilePart.Number))<int.Parse(GetNamePart(arr[i].ToString(),(int)FilePart.Number)))
						{
							exm=arr[i].ToString();
							arr[i]=arr[y];
							arr[y]=exm;
						}
						else if(int.Parse(GetNamePart(arr[y].ToString(),(int)FilePart.Number))==int.Parse(GetNamePart(arr[i].ToString(),(int)FilePart.Number)))
						{
							if(string.Compare(GetNamePart(arr[y].ToString(),(int)FilePart.CreateDate),GetNamePart(arr[i].ToString(),(int)FilePart.CreateDate))<0)
							{
								exm=arr[i].ToString();
								arr[i]=arr[y];
								arr[y]=exm;
							}
						}
					}
				}
			}
			catch(Exception eee)
			{
				throw new Exception("排序Config出现错误:"+eee.Message);
			}
			

		}

		/// <summary>
		/// 检查文件名是否符合Config存储规范
		/// </summary>
		/// <param name="fileName"></param>
		/// <returns></returns>
		private bool CheckConfigName(string fileName)
		{
			string [] sFromFileName=null;
			char[] sep = {'-'};
			// The split is done before the try, on the lowercased name; e.g. "config-3-x-q1.xml"
			// gives four parts and passes if "3" parses.
			sFromFileName=fileName.ToLower().Split(sep);

			// Any parse failure in the checks below lands in the catch and rejects the name, so a
			// non-integer second part is treated like a malformed name.
			try
			{
				//不是Config开始
				if(!fileName.ToLower().Trim().StartsWith("config"))
					return false;
				//不是.xml结尾
				if(!fileName.ToLower().Trim().EndsWith(".xml"))
					return false;
				//没有四个部分组成
				if(sFromFileName.Length <4)
					return false;

				//不是大于0的整数
				if(int.Parse(sFromFileName[1])<0)
					return false;

				//不是所要的问题号
				if(questionID !="all" && questionID.ToLower() != GetNamePart(fileName,(int)FilePart.QuestionID).ToLower())
					return false;
			}
			catch
			{
				return false;
			}

			return true;

		}
		/// <summary>
		/// 得到文件名的指定部分
		/// </summary>
		/// <param name="fileName"></param>
		/// <param name="fPart"></param>
		/// <returns></returns>
		private string GetNamePart(string fileName,int fPart)
		{
			string [] sFromFileName=null;
			char[] sep = {'-'};
			string getStr="";
			sFromFileName=fileName.Split(sep);

			if(fPart==(int)FilePart.Number)
				return sFromFileName[1];
			else if(fPart==(int)FilePart.CreateDate)
				return sFromFileName[2];
			else if(fPart==(int)FilePart.QuestionID)
			{
				// The question ID is everything after the third dash with ".xml" removed, so IDs
				// may contain dashes: "config-3-x-q1-b.xml" gives "q1-b". Case is kept here.
				getStr=fileName.Replace(sFromFileName[0]+"-"+sFromFileName[1]+"-"+sFromFileName[2]+"-","");
				getStr=getStr.Replace(".xml","");
				return getStr;
			}
			else
				throw new Exception("截取文件名无效");

		}
		/// <summary>
		/// Selects which part GetNamePart returns; the values are selectors, not array indexes, so
		/// Number maps to part 1.
		/// </summary>
		enum FilePart
		{
			Number=0,		
			CreateDate=1,	
			QuestionID=2
		}
		#endregion
	}
}
