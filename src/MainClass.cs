/*
 * Entry point for the database upgrade tool. It checks a registry condition, parses the command
 * line into static settings, makes sure connection settings exist (showing ConfigForm when not),
 * and then runs the upgrade through MainForm, either hidden or as a dialog. The process exit code
 * is the form's SuccessFlag: 0 when the upgrade is skipped or cancelled, and 25001 when the
 * registry check blocks the run or SQL execution fails.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DBEnginSys
{
	public class MainClass
	{
		private static bool _bHide=true;
		private static string _questionID="";
		private static bool _bShowConfig=false;
		private static bool _bCancel=false;
		/// <summary>
		/// Exit code of the run; it is set only from MainForm.SuccessFlag, so it stays 0 if
		/// configuration is cancelled or an exception escapes AutoUpgrade.
		/// </summary>
		private int _successFlag = 0;

		[STAThread]
		static int Main(string[] args) 
		{

            // The registry check runs before everything else; a failure returns 25001 without
            // showing any form.
            if (!CheckRPPatch())
            {
                return 25001;
            }
            // When the marker key exists, the tool exits with 0 and does nothing.
            if (IsGoldDisk())
            {
                return 0;
            }

			// Settings must be parsed before the constructor runs, because the constructor
			// performs the whole upgrade.
			GetParam(args);
			MainClass mainClass = new MainClass();
			return mainClass._successFlag;
		}
        /// <summary>
        /// 判断该环境是否是一次性结算
        /// </summary>
        /// <returns></returns>
        private static bool IsGoldDisk()
        {
            try
            {
                RegistryKey hklm = Registry.LocalMachine;
                // Only the presence of the key matters; any registry error counts as absent.
                RegistryKey hklm2 = hklm.OpenSubKey(@"SOFTWARE\Selsaro\WF\V8.700\Install\Installed\NoRunDBEnginSys");
                if (hklm2 == null)
                {
                    return false;
                }
                hklm2.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }
		private static bool CheckRPPatch()
		{
			try
			{
				RegistryKey hklm = Registry.LocalMachine;
				// Returns true straight away when this specific key is absent, so machines without
				// it are never blocked.
				RegistryKey hklm0 = hklm.OpenSubKey(@"SOFTWARE\Selsaro\WF\V8.700\SPINFO\CP-U872-2389-090811-RP");
				if (hklm0 == null) // 没有安装
					return true;
				hklm0.Close();
				bool bPatch = false;
				RegistryKey hklm1 = hklm.OpenSubKey(@"SOFTWARE\Selsaro\WF\V8.700\SPINFO");
				// Looks for any sibling key starting with CP and ending with -RP that compares,
				// case-insensitively and by string order, at or above the threshold name; the
				// first such key passes the check.
				foreach(string subkey in hklm1.GetSubKeyNames())
				{
					if (subkey.ToUpper().EndsWith("-RP") && subkey.ToUpper().StartsWith("CP"))
					{
						if (subkey.ToLower().CompareTo("CP-U872-2389-090814-RP".ToLower()) >= 0)//指定版本以上
						{
							bPatch = true;
							break;
						}
                   }
               }
				hklm1.Close();
				if (!bPatch)
				{

					System.Windows.Forms.MessageBox.Show("系统出现未知错误，请拨打电话 010-55501234 获得支持！","错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
					System.Windows.Forms.MessageBox.Show("系统出现未知错误，请拨打电话 010-55501234 获得支持！","错误", MessageBoxButtons.OK, MessageBoxIcon.Error); //需要连续弹出两次，才会独占鼠标。
					return false;
				}
				return true;
			}
			catch(Exception ee)
			{
				// Errors while reading the registry are shown but do not block the run.
				System.Windows.Forms.MessageBox.Show("调用DBEnginsys检测环境出现异常，"+ee.Message);
				return true;
			}
		}
		/// <summary>
		/// 获取命令行中的参数
		/// </summary>
		/// <param name="args"></param>
		private static void GetParam(string[] args)
		{
			// With fewer than two arguments, the tool runs visibly for all questions and always
			// opens the configuration dialog first. With two or more, any setting not given keeps
			// its default: hidden, with an empty question ID.
			if(args.Length<2)
			{
				_bHide=false;
				_questionID="all";
				_bShowConfig=true;
				return;
			}
			
			string [] s=null;
			string [] s1=null;
			char[] sep={':'};
			char[] sep1={'-'};
			string stmp="";

			try
			{
				for(int i=0;i<args.Length;i++)
				{
					s=args[i].Split(sep);
					switch(s[0].Trim().ToLower())
					{
						case "-o":
							_bHide=false;
							break;
						case "-all":
							_questionID="all";
							break;
						case "-n":
							if(s.Length>1)
							{
								stmp=s[1].Trim().ToLower();
								s1=stmp.Split(sep1);
								// Drops the first two dash-separated segments of the value, e.g.
								// "-n:A-B-Q7" gives "a-b-q7" and then "q7"; text after a second
								// colon is ignored.
								_questionID =stmp.Replace(s1[0]+"-"+s1[1]+"-","");
							}
							break;
					}

				}
			}
			catch(Exception ee)
			{
				System.Windows.Forms.MessageBox.Show("调用DBEnginsys参数错误，"+ee.Message);
			}
		}

		public MainClass()
		{
			try
			{
				// Exceptions are only logged, leaving the exit code unchanged.
				AutoUpgrade();
			}
			catch(Exception ee)
			{
				Common.WriteServieLog(ee.Message);
			}
		}

		private void AutoUpgrade()
		{
			CheckConfig();
			if(_bCancel)
				return;

			MainForm mainFrm=new MainForm(_bHide);
			mainFrm.QuestionID=_questionID;

			// Hidden runs call the upgrade directly; visible runs start it from the form's first
			// Activated event inside ShowDialog.
			if(_bHide)
				mainFrm.AutoUpgrade();
			else
				mainFrm.ShowDialog();
			_successFlag=mainFrm.SuccessFlag;


		}
		/// <summary>
		/// 检查配置文件
		/// </summary>
		private void CheckConfig()
		{
			try
			{
				// The dialog is shown when config files are missing, when a short command line
				// forces it, when no accounts, server or SQL login user are set, or when the
				// connection test fails. Cancelling the dialog sets _bCancel and stops the run.
				if(!SpusConfig.ConfigFilesExists()||_bShowConfig)
				{
					ShowConfig();
					return;
				}

				SpusConfig sCfg=new SpusConfig();
				if (sCfg.UFDataList.Count==0 ||
					sCfg.ServerName.Length==0 ||
					((!sCfg.WindowsAuth) && sCfg.UserName.Length==0 ))
				{
					ShowConfig();
					return;
				}
				
				//检查连接
				string exMessage="";
				if (!DBAccess.CheckConfigData(sCfg,out exMessage))
				{
					MessageBox.Show(exMessage+"\n需要重新配置升级信息");
					ShowConfig();
					return;
				}

			}
			catch(Exception ee)
			{
				// Exceptions here are only shown, and the upgrade still goes ahead.
				MessageBox.Show(ee.Message);		
			}


		}


		/// <summary>
		/// 显示配置窗口
		/// </summary>
		private void ShowConfig()
		{
			ConfigForm cfgFrm=new ConfigForm();
			cfgFrm.ShowDialog();
			if(cfgFrm.DialogResult !=DialogResult.OK)
			{
				_bCancel=true;
				Common.WriteServieLog("当前问题号为:"+_questionID+" 用户取消升级");
			}
			cfgFrm.Dispose();
			cfgFrm=null;
		}

	}
}
