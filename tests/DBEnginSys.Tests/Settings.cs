/*
 * Prepares the machine state the upgrade program reads: a temporary registry through
 * MONO_REGISTRY_PATH, template XML files copied to where the program looks for them, and config
 * files regenerated with server, accounts, login and setup path. The static constructor runs once
 * per test process before the first use of Settings. Write resets the shared config folder each
 * time, so a test never sees the settings of the one before. Folder, registry, log and
 * ApplicationBase files are shared process-wide, so the assembly attribute turns off parallel
 * tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using DBEnginSys;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DBEnginSys.Tests
{
	/// <summary>
	/// 测试用的升级设置：由 SpusConfig.CreateConfigFiles 放好配置文件，再填入服务器、账套和安装路径
	/// </summary>
	public static class Settings
	{
		/// <summary>
		/// A machine-wide folder, not one per test; Write and the dialog test delete it before use.
		/// </summary>
		public static string Folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles) + "/UFIDASPUS/csc/";

		/// <summary>
		/// 程序以 ApplicationBase + 文件名 取模板和日志；xunit 的 AppDomain 的 ApplicationBase 末尾没有分隔符，
		/// 所以把模板也放到程序在那里要找的位置
		/// </summary>
		public static string AppBase = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

		/// <summary>
		/// 注册表放在临时的 MONO_REGISTRY_PATH 中，由安装程序的替身 register.sh 写入（版本 12.50）
		/// </summary>
		static Settings()
		{
			// A fresh registry folder for each test process, so keys created by tests do not
			// persist.
			string reg = Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid().ToString("N"));
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", reg);
			// WaitForExit makes sure the version 12.50 keys exist before any test reads them.
			Process.Start(new ProcessStartInfo("bash", "\"" + AppBase.TrimEnd('/') + "/register.sh\" \"" + reg + "/u8\" 12.50") { UseShellExecute = false }).WaitForExit();
			// Without a trailing slash, ApplicationBase + file name points beside the folder, e.g.
			// ".../Debug" + "SpusConfig.xml" gives ".../DebugSpusConfig.xml". The templates are
			// copied there, overwriting older copies.
			if (!AppBase.EndsWith("/"))
				foreach (string f in new string[] { "SpusConfig.xml", "SpusCscInfo.xml" })
					File.Copy(AppBase + "/" + f, AppBase + f, true);
			// 安装版本的列表在 Application.StartupPath 中找，测试中那是 testhost 的目录
			File.Copy(AppBase + "/MultiVerSetup.config.xml", System.Windows.Forms.Application.StartupPath + "/MultiVerSetup.config.xml", true);
		}

		public static void Write(string server, string databases, string setupPath, string version)
		{
			// Deleting the whole folder makes CreateConfigFiles start from the templates, not from
			// an earlier test's settings.
			if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
			SpusConfig.CreateConfigFiles();
			XmlDocument doc = new XmlDocument();
			doc.Load(Folder + "SpusConfig.xml");
			// SelectSingleNode returns null when the path is missing, so a template without this
			// node makes the next line throw.
			XmlElement auth = (XmlElement)doc.SelectSingleNode("/configuration/csc/updatesetting/dbauthinfo");
			((XmlElement)auth.ParentNode).SetAttribute("updatedatabase", "y");
			auth.SetAttribute("dbserver", server);
			auth.SetAttribute("database", databases);
			// "0" is the value the settings dialog saves when Windows login is unchecked, as
			// SettingsDialogListsAccountsAndSaves asserts.
			auth.SetAttribute("authmethod", "0");
			auth.SetAttribute("username", "sa");
			// The quote is saved as &quot;, and
			// IncompleteSettingsOrFailedConnectionBringUpTheDialog replaces that escaped form to
			// spoil the password.
			auth.SetAttribute("userpwd", Server.Password);
			doc.Save(Folder + "SpusConfig.xml");
			doc.Load(Folder + "SpusCscInfo.xml");
			XmlElement setup = (XmlElement)doc.SelectSingleNode("/userinfotoken/selsaro[@name='u8']/setupinfo");
			setup.SetAttribute("minorversion", version);
			setup.SetAttribute("setuppath", setupPath);
			doc.Save(Folder + "SpusCscInfo.xml");
		}

		/// <summary>
		/// 新建安装目录，返回补丁目录 Admin/UFDBTMP
		/// </summary>
		public static string NewSetupPath(out string setupPath)
		{
			setupPath = Path.Combine(Path.GetTempPath(), "u8setup-" + Guid.NewGuid().ToString("N"));
			// The patch folder is created up front, so an upgrade finds it even when a test writes
			// no patch files.
			Directory.CreateDirectory(setupPath + "/Admin/UFDBTMP/");
			return setupPath + "\\Admin\\UFDBTMP\\";
		}
	}
}
