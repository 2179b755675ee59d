/*
 * Window and driver for one upgrade run. AutoUpgrade creates a DBConfig for the question ID, loads
 * system settings, reads the config files and then has DBAccess execute the scripts, stopping at
 * the first step that fails. Progress text from each step and from DBAccess's ProcessMsg event
 * goes into the text box only when the form is visible. When the form is shown, the upgrade starts
 * on its first activation; when hidden, the caller invokes AutoUpgrade itself and reads
 * SuccessFlag.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace DBEnginSys
{
	public class MainForm : System.Windows.Forms.Form
	{
		#region 窗体控件
        private System.Windows.Forms.TextBox txtLog;

		/// <summary>
		/// 必需的设计器变量。
		/// </summary>
		private System.ComponentModel.Container components = null;

		#endregion	

		#region 私有变量
		/// <summary>
		/// 0 on success or on configuration errors, 25001 when script execution fails.
		/// </summary>
		private int successFlag=0;
		private bool bHide=true;
		private string questionID="";
		private DBConfig dbConfig=null;
		private SpusConfig spusConfig=null;
		#endregion

		#region 公共属性
		public int SuccessFlag
		{
			get{ return successFlag; }
		}
		public bool BHide
		{
			set{bHide=value;}
		}
		public string QuestionID
		{
			set{questionID=value;}
		}
		public SpusConfig SpusConfigObj
		{
			set{spusConfig =value;}
		}

		#endregion


		public MainForm(bool hide)
		{
			//
			// Windows 窗体设计器支持所必需的
			//
			InitializeComponent();
			
			bHide=hide;
		}

		/// <summary>
		/// 清理所有正在使用的资源。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows 窗体设计器生成的代码
		/// <summary>
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(MainForm));
            this.txtLog = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // txtLog
            // 
            this.txtLog.Location = new System.Drawing.Point(8, 16);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtLog.Size = new System.Drawing.Size(392, 344);
            this.txtLog.TabIndex = 0;
            this.txtLog.Text = "";
            // 
            // MainForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
            this.ClientSize = new System.Drawing.Size(408, 381);
            this.Controls.Add(this.txtLog);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "数据库升级程序";
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Activated += new System.EventHandler(this.MainForm_Activated);
            this.ResumeLayout(false);

		}
		#endregion

		//自动升级
		public int AutoUpgrade()
		{
			// A new DBConfig is made on each run so its lists start empty; the three steps must
			// run in this order because each fills state the next one reads.
			dbConfig= new DBConfig(questionID);

			if(!GetSpusConfig())
				return successFlag;
			if(!GetDBConfig())
				return successFlag;
			if(!ExecuteSql())
				return successFlag;
			ShowMsg("升级成功\r\n",null,-1);	

			if(!bHide)
			{
				MessageBox.Show(Common.GetResource("UpgradeSuccess"),"DBEngin",MessageBoxButtons.OK,MessageBoxIcon.Information);
			}	
			// Called with null after a successful run.
			Common.WriteServieLog(null);
			successFlag=0;
			return successFlag;
		}
		//用户手动升级
		public void UserUpgrade()
		{


		}

		//读取系统配置文件
		private bool GetSpusConfig()
		{
			try
			{				
				ShowMsg("开始读取系统配置文件\r\n",null,-1);
				// A new SpusConfig is read here; if automatic upgrade is off, the exception below
				// reports it as a configuration error.
				spusConfig=new SpusConfig();
				//判断是否自动升级
				if(!spusConfig.AutoUpgrade)
					throw new Exception("未配置本机升级数据库服务器！");

				dbConfig.UFDataList=spusConfig.UFDataList;
				// An empty account list ends the run without the error dialog, leaving successFlag
				// as it was.
				if(dbConfig.UFDataList.Count==0)
				{
					ShowMsg("未设置任何账套升级！\r\n",null,-1);
					Common.WriteServieLog("未设置升级账套,升级取消！");
					return false;
				}
				dbConfig.SetupPath=spusConfig.SetupPath;
			
			}
			catch(Exception ee)
			{
				ShowMsg("读取系统配置文件出错！"+ee.Message +"\r\n",null,-1);	
				if(!bHide)
				{
					MessageBox.Show(Common.GetResource("ConfigError"),"DBEngin",MessageBoxButtons.OK,MessageBoxIcon.Stop);
				}	
				Common.WriteServieLog("读取系统配置文件出错！"+ee.Message);
				successFlag=0;
				return false;
			}
		
			return true;
		}
		//读取数据库升级配置文件
		private bool GetDBConfig()
		{
			try
			{				
				ShowMsg("开始读取数据库升级配置文件config*.xml\r\n",null,-1);	
				// SpusConfig is passed before GetConfig because CreateDatabase uses its connection
				// string to look for a PDM database.
				dbConfig.SpusConfig=spusConfig;
				dbConfig.GetConfig();
				
			}
			catch(Exception ee)
			{
				ShowMsg("读取数据库升级配置文件config.xml出错！"+ee.Message+"\r\n",null,-1);	
				if(!bHide)
				{
					MessageBox.Show(Common.GetResource("ConfigError"),"DBEngin",MessageBoxButtons.OK,MessageBoxIcon.Stop);
				}	
				Common.WriteServieLog("读取数据库升级配置文件config.xml出错！"+ee.Message);
				successFlag=0;
				return false;
			}
			return true;
		}
		//执行SQL脚本
		private bool ExecuteSql()
		{
			try
			{
				ShowMsg("开始执行SQL脚本\r\n",null,-1);	
				DBAccess dbAccess=new DBAccess();
				// ShowMsg matches the event's signature, so DBAccess messages are written into the
				// log box.
				dbAccess.ProcessMsg +=new DBAccess.ProcessEventHandler(ShowMsg);
				dbAccess.ExcuteSqlFile(dbConfig,spusConfig,bHide);
			}
			catch(Exception ee)
			{
				ShowMsg("执行SQL脚本出错！"+ee.Message+"\r\n",null,-1);	
				if(!bHide)
				{
					MessageBox.Show(Common.GetResource("ErrorInWindows"),"DBEngin",MessageBoxButtons.OK,MessageBoxIcon.Stop);
				}	
				Common.WriteServieLog("执行SQL脚本出错！"+ee.Message);
				successFlag=25001;
				return false;
			}
			return true;
		}


		#region 事件处理
		private void MainForm_Load(object sender, System.EventArgs e)
		{
		}

		//显示执行信息
		private void ShowMsg(string txt,string fileName,int icount)
		{
			if(!bHide)
			{
				// Appends the text, moves the caret to the end and pumps messages so the log stays
				// scrolled and repaints during long synchronous work; fileName and icount are
				// ignored.
				txtLog.Text +=txt;
				txtLog.SelectionStart=txtLog.Text.Length;
				txtLog.ScrollToCaret();
				txtLog.Focus();
				Application.DoEvents();	
			}
		}

		private void MainForm_Resize(object sender, System.EventArgs e)
		{
			try
			{
				txtLog.Left=20;
				txtLog.Top=20;
				// Keeps a 20-pixel margin; e.g. a 500x400 form gives a 460x320 box.
				txtLog.Width=this.Width-40;
				txtLog.Height=this.Height-80;
			}
			catch
			{
			}
		}
		#endregion

		private bool bFirstShow=true;
		private void MainForm_Activated(object sender, System.EventArgs e)
		{
		
			// Activated fires each time the form regains focus, so this flag makes the upgrade run
			// only once.
			if(bFirstShow)
			{
				bFirstShow=false;
				successFlag=AutoUpgrade();
				this.Activate();
			}
		}
	}
}
