/*
 * A settings dialog that collects a database server, an authentication mode and credentials, lists
 * the databases found on that server, and saves the chosen ones. Every path first validates the
 * inputs with CheckData and then opens a test connection against master. Fetching the list also
 * ticks the databases named in the saved settings and reports any that are gone. Saving writes the
 * choices into SpusConfig.xml, then records an install version and path found through the registry
 * into SpusCscInfo.xml. The dialog returns OK only when both writes succeed.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using System.Net;
using System.Diagnostics;
using System.IO;

namespace DBEnginSys
{
	public class ConfigForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Snapshot of the inputs taken when ShowDBList last filled the list; InfoChanged compares
		/// the current inputs against it.
		/// </summary>
		private bool bWindowsAuth = false;
		private string serverName = "";
		private string userName = "";
		private string password = "";
		/// <summary>
		/// Database names from the saved settings; ShowDBList ticks the fetched entries that match
		/// them.
		/// </summary>
		private ArrayList selectDB = new ArrayList();
		/// <summary>
		/// Filled by GetSetupInfo and written out by SaveSetupInfo.
		/// </summary>
		private string _u8Version = "";
		private string _u8Path = "";
		private CheckBox chkUpgradeLocal;
		private Button btnOK;
		private Button btnCancel;
		private TextBox txtServer;
		private Panel pnAuth;
		private TextBox txtUserPwd;
		private Label lblPassword;
		private TextBox txtUserName;
		private Label lblUserName;
		private Label lblAccount;
		private System.Windows.Forms.CheckBox chkWindows;
		private System.Windows.Forms.Label lblServer;
		private Button btnTest;
		private Button btnAll;
		private Button btnNone;
		private CheckedListBox lstDB;
		private Button btnGetDB;

		private Container components = null;

		public ConfigForm()
		{
			InitializeComponent();
		}

		
		private void btnOK_Click(object sender, System.EventArgs e) // 确定按钮被按下
		{
			if (!CheckForSave()) //如果没有通过检查，则直接重新配置窗体
				return;
			if (SaveData()) //没有问题后保存修改
			{
				DialogResult = DialogResult.OK; //此处为逻辑上退出的处理方式；只返回OK给前端调用，此时调用它的前端应该终止应用程序，或从其退出
				Close();
			}
		}

		/// <summary>
		/// Each failing step shows its own message box, so callers only need the returned bool.
		/// </summary>
		private bool CheckForSave()
		{
			if (!CheckData())
				return false;
			else if (!testConnectstring())
				return false;
			return true;
		}

		/// <summary>
		/// A cluster install counts as local straight away; otherwise the host part of the server's
		/// reported name, with any instance suffix after a backslash removed, is compared to this
		/// machine's name, ignoring case. For example, SRV01\INST against host srv01 gives true.
		/// </summary>
		private bool IsLocal()
		{
			try
			{
				if (IsCluster())
					return true;
				//解析服务名
				string hostname = DBAccess.GetServerHostName(GetConnectString()).Trim().ToLower();
				if (hostname.IndexOf("\\")>0)
					hostname = hostname.Substring(0,hostname.IndexOf("\\"));
				if (hostname != Dns.GetHostName().ToLower().Trim())
					return false;
				return true;
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message);
				return false;
			}

		}

		/// <summary>
		/// The mere presence of the registry key decides the result; any registry error counts as
		/// not clustered.
		/// </summary>
		private bool IsCluster()
		{
			try
			{
				Microsoft.Win32.RegistryKey regkey = Microsoft.Win32.Registry.LocalMachine;
				Microsoft.Win32.RegistryKey subKey = regkey.OpenSubKey(@"SOFTWARE\Selsaro\WF\V8.700\Install\Installed\Cluster");
				if (subKey != null)
					return true;
				else
					return false;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Does nothing while the list already has items, so btnGetDB_Click clears the list first
		/// to force a refetch.
		/// </summary>
		private void ShowDBList()
		{
			try
			{
				if (lstDB.Items.Count == 0)
				{
					if (!FillDBList())
						return;
					// A copy is used so matched names can be struck off without touching selectDB;
					// the names left over no longer exist on the server. For example, saved {A, B}
					// with only A fetched ticks A and reports B.
					ArrayList arr = (ArrayList)selectDB.Clone();
					for (int i=0; i<lstDB.Items.Count; i++)
					{
						if (arr.Contains(lstDB.Items[i].ToString().Trim()))
						{
							lstDB.SetItemChecked(i, true);
							arr.Remove(lstDB.Items[i].ToString().Trim());
						}
					}

					if (arr.Count != 0)
					{
						string lostInfo = "";
						foreach (string str in arr)
						{
							lostInfo = lostInfo + str + "  ";
						}
                        // When the leftover is one of these special names, the user is asked to
                        // pick databases instead of being told one vanished.
                        if (lostInfo.Trim().ToLower() == "ufsystem" || lostInfo.Trim().ToLower().StartsWith("[pdm]"))
							MessageBox.Show("请配置升级账套！","升级设置",MessageBoxButtons.OK,MessageBoxIcon.Exclamation );
						else
							MessageBox.Show("您最初配置的账套账套" + lostInfo + "已经不存在，请重新配置保存！","升级设置",MessageBoxButtons.OK,MessageBoxIcon.Exclamation );
					}
					// A lone entry with one of these special names is ticked automatically.
					if (lstDB.Items.Count == 1)
					{

                        if (lstDB.Items[0].ToString().Trim().ToLower() == "ufsystem" || lstDB.Items[0].ToString().Trim().ToLower().StartsWith("[pdm]"))
						{
							lstDB.SetItemChecked(0,true);
						}

					}
					// Records the inputs used for this fetch, for InfoChanged.
					serverName = txtServer.Text.Trim();
					userName = txtUserName.Text.Trim();
					password = txtUserPwd.Text;
					bWindowsAuth = chkWindows.Checked;

				}
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

		/// <summary>
		/// Names are stored trimmed and upper-cased, and ShowDBList compares them exactly, so a
		/// saved name is ticked only if it is stored in that same form.
		/// </summary>
		private bool FillDBList()
		{
			string connString = GetConnectString();
			DBAccess db = new DBAccess();
			try
			{
				foreach (String strDB in db.GetUFDataList(connString))
				{
					lstDB.Items.Add(strDB.Trim().ToUpper());
				}
				// An empty result is reported and returns false, so ShowDBList skips the matching
				// step.
				if (!(lstDB.Items.Count > 0))
				{
					MessageBox.Show(Common.GetResource("NoLedger"));
					return false;
				}
				return true;
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message);
				return false;
			}

		}

		/// <summary>
		/// Checked entries are joined with commas, and the trailing comma is then removed: ticking
		/// A and C gives "A,C", which is stored as "A|C".
		/// </summary>
		private bool SaveData()
		{
			string dbList = "";
			if (!CheckData())
			{
				lstDB.Items .Clear();//如果以前有账套数据的话清除
				return false;
			}
			for (int i=0; i<lstDB.Items .Count; i++)
			{
				if (lstDB.GetItemChecked(i))
				{
					dbList = dbList + lstDB.Items[i].ToString().Trim() + ",";
				}
			}
			if (dbList.Length >0)
			{
				dbList = dbList.Substring(0,dbList.Length-1);
			}
			// With nothing ticked, the connection is tested once more before saving.
			if (dbList.Length == 0)
			{
				if (!testConnectstring())
				{
					return false;
				}
			}
		

			try
			{
				SpusConfig.CreateConfigFiles();
				System.Xml.XmlDocument cscXml = new XmlDocument();
				//更新SpusConfig.xml文件
				try
				{
					cscXml.Load(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles) + "\\UFIDASPUS\\csc\\SpusConfig.xml");
					// Both nodes must already exist in the file; if either is missing,
					// SetAttribute fails on null, and that failure reaches the outer handler as a
					// save error.
					System.Xml.XmlElement csc =(System.Xml.XmlElement) cscXml.DocumentElement.SelectSingleNode("/configuration/csc/updatesetting"); //update
					System.Xml.XmlElement authNode  =(System.Xml.XmlElement) cscXml.DocumentElement.SelectSingleNode("/configuration/csc/updatesetting/dbauthinfo");//dbAuth
					csc.SetAttribute ("updatedatabase","y");
					authNode.SetAttribute ("dbserver",txtServer.Text.Trim() );
					authNode.SetAttribute ("database",dbList.Replace(",","|"));
					// "1" stands for Windows authentication and "0" for a SQL login.
					authNode.SetAttribute ("authmethod",chkWindows.Checked ? "1" : "0");
					authNode.SetAttribute ("username",txtUserName.Text.Trim() );
					authNode.SetAttribute ("userpwd",txtUserPwd.Text );
					cscXml.Save (Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles) + "\\UFIDASPUS\\csc\\SpusConfig.xml");
					//更新SpusCscInfo.xml文件中U8的安装目录和版本信息
					SaveSetupInfo();
				}
				catch(Exception ex)
				{
					Trace.WriteLine("读取SpusConfig.xml文件出现错误！异常信息：" + ex.Message);
					// Rethrown so that the outer handler shows the message and SaveData returns
					// false, even when SpusConfig.xml has already been saved.
					throw;
				}
				return true;
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message,"升级设置",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
				return false;
			}

		}

		
		/// <summary>
		/// Fills the inputs from the saved settings and, if databases were saved, fetches the list
		/// straight away so they appear ticked.
		/// </summary>
		private void LoadSpusConfig()
		{
			try
			{
				SpusConfig oConfig = new SpusConfig();
				selectDB = oConfig.UFDataList;
				chkUpgradeLocal.Checked = oConfig.AutoUpgrade ;
				txtServer.Text = oConfig.ServerName;
				chkWindows.Checked = oConfig.WindowsAuth;
				txtUserName.Text = oConfig .UserName;
				txtUserPwd.Text = oConfig.Password;

				// With no saved server, this machine's name is used.
				if (txtServer.Text.Trim() == "")
				{
					txtServer.Text = Dns.GetHostName();
				}
				if (selectDB.Count != 0 )
					ShowDBList();
			}
			catch(Exception ex)
			{
				//已有的升级设置读不出时提示，保存将覆盖它
				if (File.Exists(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles) + "\\UFIDASPUS\\csc\\SpusConfig.xml"))
					MessageBox.Show("读取原有的升级设置出错，保存将覆盖原有设置！" + ex.Message,"升级设置",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
			}
		}


		/// <summary>
		/// True when any connection input differs from the snapshot taken at the last list fetch.
		/// </summary>
		private bool InfoChanged()
		{
			if (txtServer.Text.Trim() != serverName || bWindowsAuth != chkWindows.Checked)
				return true;
			else if (txtUserName.Text.Trim() != userName || txtUserPwd.Text != password)
				return true;
			return false;
		}

		private void chkWindows_CheckedChanged(object sender, System.EventArgs e)
		{
			// The credentials panel is shown only for SQL logins.
			pnAuth.Visible = !chkWindows.Checked;
		}

		/// <summary>
		/// Only the server name, and the user name for SQL logins, are required; the password may
		/// be empty.
		/// </summary>
		private bool CheckData()
		{
			if (txtServer.Text.Trim().Length ==0)
			{
				MessageBox.Show(Common.GetResource("NeedChooseDBServer"),"升级设置",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
				return false;
			}

			// If authentication method is SQL, Username is required
			if (!chkWindows.Checked)
			{
				if (txtUserName.Text.Trim().Length == 0)
				{
					MessageBox.Show(Common.GetResource("NeedUserName"),"升级设置",MessageBoxButtons.OK,MessageBoxIcon.Exclamation);
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Always connects to master so the server's database list can be read. The password is
		/// wrapped in double quotes with inner quotes doubled, so a"b becomes "a""b".
		/// </summary>
		private string GetConnectString()
		{
			string strConn = string.Empty;

			if (chkWindows.Checked)
			{
				strConn = "data source=" + txtServer.Text.Trim() + ";Current Language=Simplified Chinese" + ";integrated security=SSPI" + ";initial catalog=master";
			}
			else
			{
				strConn = "data source=" + txtServer.Text.Trim() + ";Current Language=Simplified Chinese" + ";user id=" + txtUserName.Text.Trim() + ";password=\"" + txtUserPwd.Text.Replace("\"", "\"\"") + "\";" + "initial catalog=master";
			}
			
			return strConn;
			
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(ConfigForm));
			this.chkUpgradeLocal = new System.Windows.Forms.CheckBox();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.txtServer = new System.Windows.Forms.TextBox();
			this.pnAuth = new System.Windows.Forms.Panel();
			this.txtUserPwd = new System.Windows.Forms.TextBox();
			this.lblPassword = new System.Windows.Forms.Label();
			this.txtUserName = new System.Windows.Forms.TextBox();
			this.lblUserName = new System.Windows.Forms.Label();
			this.lblAccount = new System.Windows.Forms.Label();
			this.chkWindows = new System.Windows.Forms.CheckBox();
			this.lblServer = new System.Windows.Forms.Label();
			this.btnTest = new System.Windows.Forms.Button();
			this.btnAll = new System.Windows.Forms.Button();
			this.btnNone = new System.Windows.Forms.Button();
			this.lstDB = new System.Windows.Forms.CheckedListBox();
			this.btnGetDB = new System.Windows.Forms.Button();
			this.pnAuth.SuspendLayout();
			this.SuspendLayout();
			// 
			// chkUpgradeLocal
			// 
			this.chkUpgradeLocal.Checked = true;
			this.chkUpgradeLocal.CheckState = System.Windows.Forms.CheckState.Checked;
			this.chkUpgradeLocal.Enabled = false;
			this.chkUpgradeLocal.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.chkUpgradeLocal.Location = new System.Drawing.Point(19, 9);
			this.chkUpgradeLocal.Name = "chkUpgradeLocal";
			this.chkUpgradeLocal.Size = new System.Drawing.Size(293, 24);
			this.chkUpgradeLocal.TabIndex = 0;
			this.chkUpgradeLocal.Text = "我要从本机升级数据库服务器";
			// 
			// btnOK
			// 
			this.btnOK.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnOK.BackgroundImage")));
			this.btnOK.Font = new System.Drawing.Font("宋体", 9F);
			this.btnOK.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.btnOK.Location = new System.Drawing.Point(234, 332);
			this.btnOK.Name = "btnOK";
			this.btnOK.Size = new System.Drawing.Size(76, 22);
			this.btnOK.TabIndex = 6;
			this.btnOK.Text = "确定";
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.BackColor = System.Drawing.Color.White;
			this.btnCancel.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnCancel.BackgroundImage")));
			this.btnCancel.Font = new System.Drawing.Font("宋体", 9F);
			this.btnCancel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.btnCancel.Location = new System.Drawing.Point(314, 332);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(74, 22);
			this.btnCancel.TabIndex = 5;
			this.btnCancel.Text = "取消";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// txtServer
			// 
			this.txtServer.BackColor = System.Drawing.Color.White;
			this.txtServer.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.txtServer.Location = new System.Drawing.Point(97, 48);
			this.txtServer.Name = "txtServer";
			this.txtServer.Size = new System.Drawing.Size(88, 21);
			this.txtServer.TabIndex = 0;
			this.txtServer.Text = "";
			// 
			// pnAuth
			// 
			this.pnAuth.Controls.Add(this.txtUserPwd);
			this.pnAuth.Controls.Add(this.lblPassword);
			this.pnAuth.Controls.Add(this.txtUserName);
			this.pnAuth.Controls.Add(this.lblUserName);
			this.pnAuth.Location = new System.Drawing.Point(-5, 78);
			this.pnAuth.Name = "pnAuth";
			this.pnAuth.Size = new System.Drawing.Size(464, 32);
			this.pnAuth.TabIndex = 2;
			// 
			// txtUserPwd
			// 
			this.txtUserPwd.BackColor = System.Drawing.Color.White;
			this.txtUserPwd.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.txtUserPwd.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.txtUserPwd.Location = new System.Drawing.Point(272, 5);
			this.txtUserPwd.Name = "txtUserPwd";
			this.txtUserPwd.PasswordChar = '*';
			this.txtUserPwd.Size = new System.Drawing.Size(120, 21);
			this.txtUserPwd.TabIndex = 2;
			this.txtUserPwd.Text = "";
			// 
			// lblPassword
			// 
			this.lblPassword.AutoSize = true;
			this.lblPassword.ForeColor = System.Drawing.Color.Black;
			this.lblPassword.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.lblPassword.Location = new System.Drawing.Point(216, 12);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size(42, 17);
			this.lblPassword.TabIndex = 54;
			this.lblPassword.Text = "密码：";
			// 
			// txtUserName
			// 
			this.txtUserName.BackColor = System.Drawing.Color.White;
			this.txtUserName.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.txtUserName.Location = new System.Drawing.Point(102, 6);
			this.txtUserName.Name = "txtUserName";
			this.txtUserName.Size = new System.Drawing.Size(88, 21);
			this.txtUserName.TabIndex = 1;
			this.txtUserName.Text = "SA";
			// 
			// lblUserName
			// 
			this.lblUserName.AutoSize = true;
			this.lblUserName.ForeColor = System.Drawing.Color.Black;
			this.lblUserName.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.lblUserName.Location = new System.Drawing.Point(24, 11);
			this.lblUserName.Name = "lblUserName";
			this.lblUserName.Size = new System.Drawing.Size(54, 17);
			this.lblUserName.TabIndex = 52;
			this.lblUserName.Text = "用户名：";
			// 
			// lblAccount
			// 
			this.lblAccount.AutoSize = true;
			this.lblAccount.ForeColor = System.Drawing.Color.Black;
			this.lblAccount.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.lblAccount.Location = new System.Drawing.Point(19, 145);
			this.lblAccount.Name = "lblAccount";
			this.lblAccount.Size = new System.Drawing.Size(54, 17);
			this.lblAccount.TabIndex = 88;
			this.lblAccount.Text = "账  套：";
			// 
			// chkWindows
			// 
			this.chkWindows.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.chkWindows.Location = new System.Drawing.Point(216, 46);
			this.chkWindows.Name = "chkWindows";
			this.chkWindows.Size = new System.Drawing.Size(184, 24);
			this.chkWindows.TabIndex = 1;
			this.chkWindows.Text = "使用Windows验证";
			this.chkWindows.CheckedChanged += new System.EventHandler(this.chkWindows_CheckedChanged);
			// 
			// lblServer
			// 
			this.lblServer.AutoSize = true;
			this.lblServer.ForeColor = System.Drawing.Color.Black;
			this.lblServer.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.lblServer.Location = new System.Drawing.Point(19, 49);
			this.lblServer.Name = "lblServer";
			this.lblServer.Size = new System.Drawing.Size(54, 17);
			this.lblServer.TabIndex = 86;
			this.lblServer.Text = "服务器：";
			// 
			// btnTest
			// 
			this.btnTest.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnTest.BackgroundImage")));
			this.btnTest.Font = new System.Drawing.Font("宋体", 9F);
			this.btnTest.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.btnTest.Location = new System.Drawing.Point(306, 115);
			this.btnTest.Name = "btnTest";
			this.btnTest.Size = new System.Drawing.Size(80, 22);
			this.btnTest.TabIndex = 3;
			this.btnTest.Text = "测试连接";
			this.btnTest.Click += new System.EventHandler(this.btnTest_Click);
			// 
			// btnAll
			// 
			this.btnAll.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnAll.BackgroundImage")));
			this.btnAll.Font = new System.Drawing.Font("宋体", 9F);
			this.btnAll.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.btnAll.Location = new System.Drawing.Point(74, 332);
			this.btnAll.Name = "btnAll";
			this.btnAll.Size = new System.Drawing.Size(76, 22);
			this.btnAll.TabIndex = 90;
			this.btnAll.Text = "全选";
			this.btnAll.Click += new System.EventHandler(this.btnAll_Click);
			// 
			// btnNone
			// 
			this.btnNone.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnNone.BackgroundImage")));
			this.btnNone.Font = new System.Drawing.Font("宋体", 9F);
			this.btnNone.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.btnNone.Location = new System.Drawing.Point(154, 332);
			this.btnNone.Name = "btnNone";
			this.btnNone.Size = new System.Drawing.Size(76, 22);
			this.btnNone.TabIndex = 91;
			this.btnNone.Text = "全消";
			this.btnNone.Click += new System.EventHandler(this.btnNone_Click);
			// 
			// lstDB
			// 
			this.lstDB.BackColor = System.Drawing.Color.White;
			this.lstDB.Location = new System.Drawing.Point(97, 144);
			this.lstDB.Name = "lstDB";
			this.lstDB.Size = new System.Drawing.Size(290, 180);
			this.lstDB.TabIndex = 92;
			// 
			// btnGetDB
			// 
			this.btnGetDB.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("btnGetDB.BackgroundImage")));
			this.btnGetDB.Font = new System.Drawing.Font("宋体", 9F);
			this.btnGetDB.ImeMode = System.Windows.Forms.ImeMode.NoControl;
			this.btnGetDB.Location = new System.Drawing.Point(224, 115);
			this.btnGetDB.Name = "btnGetDB";
			this.btnGetDB.Size = new System.Drawing.Size(80, 22);
			this.btnGetDB.TabIndex = 93;
			this.btnGetDB.Text = "获取账套";
			this.btnGetDB.Click += new System.EventHandler(this.btnGetDB_Click);
			// 
			// ConfigForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 14);
			this.BackColor = System.Drawing.Color.White;
			this.ClientSize = new System.Drawing.Size(410, 359);
			this.Controls.Add(this.btnGetDB);
			this.Controls.Add(this.lstDB);
			this.Controls.Add(this.btnNone);
			this.Controls.Add(this.btnAll);
			this.Controls.Add(this.btnTest);
			this.Controls.Add(this.txtServer);
			this.Controls.Add(this.chkUpgradeLocal);
			this.Controls.Add(this.lblAccount);
			this.Controls.Add(this.lblServer);
			this.Controls.Add(this.pnAuth);
			this.Controls.Add(this.chkWindows);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ConfigForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "升级设置";
			this.Load += new System.EventHandler(this.ConfigForm_Load);
			this.pnAuth.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		

		private void btnCancel_Click(object sender, System.EventArgs e) //取消按钮被按下是，直接关闭它
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		private void btnTest_Click(object sender, System.EventArgs e) //按下测试连接按钮时要做的操作
		{
			if (!CheckData())
			{
				lstDB.Items .Clear();//如果以前有账套数据的话清除
				return ;
			}
			if (testConnectstring())
				MessageBox.Show(Common.GetResource("LinkTestSuccess"));
		}
		/// <summary>
		/// On failure it shows the exception text itself and returns false; callers may add their
		/// own follow-up message.
		/// </summary>
		private bool testConnectstring()
		{
			string connString = GetConnectString();
			try
			{
				DBAccess.testConnString (connString );
				return true;
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message);
				return false;
			}

		}
		/// <summary>
		/// Any failure, including a missing setupinfo node, is rethrown with a prefix, so SaveData
		/// reports it as a save error.
		/// </summary>
		private void SaveSetupInfo()
		{
			try
			{
				System.Xml.XmlDocument cscInfoXml = new XmlDocument();
				cscInfoXml.Load(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles) + "\\UFIDASPUS\\csc\\SpusCscInfo.xml");
				
				System.Xml.XmlElement cscInfo =(System.Xml.XmlElement) cscInfoXml.DocumentElement.SelectSingleNode("/userinfotoken/selsaro[@name='u8']/setupinfo");

				// Runs after the target file has loaded, so a missing file fails before the
				// registry is read.
				GetSetupInfo();
				cscInfo.SetAttribute ("minorversion",_u8Version);
				cscInfo.SetAttribute ("setuppath",_u8Path );

				cscInfoXml.Save (Environment.GetFolderPath(System.Environment.SpecialFolder.CommonProgramFiles) + "\\UFIDASPUS\\csc\\SpusCscInfo.xml");
			
			}
			catch (Exception ex)
			{
				throw new Exception("获取U8版本和路径时出现错误," + ex.Message);
			}
		}

		
		
		/// <summary>
		/// Clears both values, then walks the InstallInformation entries in order and takes the
		/// first whose uninstall GUID exists in the registry. It reads the install path from the
		/// registry key and value named by that entry. If nothing matches, it falls back to fixed
		/// registry keys, using the version "8.700" when the version key is absent.
		/// </summary>
		private void GetSetupInfo()
		{
			_u8Version = "";
			_u8Path = "";
			//打开MultiVerSetup.config.xml文件得到配置文件
			string xmlPath = Application.StartupPath + "\\MultiVerSetup.config.xml";
			if (!File.Exists(xmlPath)) 
				throw new Exception(xmlPath + "文件不存在!");
			XmlDocument xmlDOC = new XmlDocument();
			xmlDOC.Load(xmlPath);

			//得到配置文件中有多个<InstallInformation>节点
			System.Xml.XmlNodeList setupNodeList = xmlDOC.SelectSingleNode("configuration/configSections/InstallInformation").ChildNodes;
			foreach (System.Xml.XmlNode xn in setupNodeList)
			{
				// Each entry must carry all four attributes read here; a missing one throws.
				if (IsRegeditExit(xn.Attributes["UninstallGUID"].Value))
				{
					string pos = "";
					string key = "";
					_u8Version = xn.Attributes["DisplayVersion"].Value;
					pos = xn.Attributes["RegistrySetupPathKeyPos"].Value;
					key = xn.Attributes["RegistrySetupPathKey"].Value.Trim();
					
					Microsoft.Win32.RegistryKey regkey = Microsoft.Win32.Registry.LocalMachine;
					Microsoft.Win32.RegistryKey subKey = regkey.OpenSubKey(pos);
					if (subKey == null) 
						throw new Exception("注册表中找不到版本" + _u8Version + "安装路径");
					_u8Path = subKey.GetValue(key).ToString();
					subKey.Close();
					// An empty path throws here rather than falling through to the fallback keys.
					if (_u8Path.Trim() == "") throw new Exception("注册表中" + _u8Version + "安装路径为空");
					//找到对应的安装路径的，所以退出循环
					break;
				}
			}
			//当没有在注册表(卸载表)查到路径的时候，默认用8.7的路径
			if (_u8Path == "")
			{
				Microsoft.Win32.RegistryKey regkey = Microsoft.Win32.Registry.LocalMachine;
				Microsoft.Win32.RegistryKey subKey = regkey.OpenSubKey(@"SOFTWARE\Selsaro\WF\V8.700\Install\CurrentInstPath");
				if (subKey == null) 
					throw new Exception("注册表中找不到安装路径");
				// An empty name reads the key's default value.
				_u8Path = subKey.GetValue("").ToString();
				subKey.Close();
				if (_u8Path.Trim() == "") throw new Exception("注册表中安装路径为空");
				subKey = regkey.OpenSubKey(@"SOFTWARE\Selsaro\WF\V8.700\Version");
				if (subKey == null) _u8Version = "8.700";
				else
				{
					_u8Version = subKey.GetValue("").ToString();
					subKey.Close();
				}
			}

		}
		/// <summary>
		/// True when an uninstall entry named by the key exists under the local machine hive;
		/// registry errors are rethrown with a prefix.
		/// </summary>
		private bool IsRegeditExit(string key)
		{
			Microsoft.Win32.RegistryKey regkey = Microsoft.Win32.Registry.LocalMachine;
			try
			{
				Microsoft.Win32.RegistryKey uninstallKey = regkey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + key);
				if (uninstallKey == null) 
					return false;
				uninstallKey.Close();
				return true;
			}
			catch(Exception ex)
			{
				throw new Exception("读取注册表信息出错," + ex.Message);
			}
			finally
			{
				regkey.Close();
			}
		}

		/// <summary>
		/// Load errors are shown to the user rather than propagated, so the dialog still opens.
		/// </summary>
		private void ConfigForm_Load(object sender, System.EventArgs e)
		{
			try
			{
				LoadSpusConfig();
			}
			catch(Exception ex)
			{
				MessageBox.Show(ex.Message);
			}
		}

		private void btnGetDB_Click(object sender, System.EventArgs e)
		{
			if (!CheckData())
			{
				lstDB.Items.Clear();
				return ;
			}

			// A failed test shows a second, general failure message after the detailed one from
			// testConnectstring.
			if (!testConnectstring())
			{
				MessageBox.Show(Common.GetResource("LinkTestFailure"));
				return ;
			}
			else
			{
				// Clearing the list first is what makes ShowDBList fetch again.
				lstDB.Items.Clear();
				ShowDBList();
			}
		}

		private void btnAll_Click(object sender, System.EventArgs e)
		{
			for (int i=0; i<lstDB.Items .Count; i++)
			{
				lstDB.SetItemChecked(i, true);
			}
		}

		private void btnNone_Click(object sender, System.EventArgs e)
		{
			for (int i=0; i<lstDB.Items .Count; i++)
			{
				lstDB.SetItemChecked(i, false);
			}
		}

	}
}
