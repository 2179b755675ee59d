/*
 * Runs whole upgrades against an Erp and checks table effects, patch records, log text, message
 * boxes and return codes. It uses three entry points: Erp.Run calls MainForm.AutoUpgrade
 * in-process, Main invokes the private MainClass.Main by reflection after resetting its static
 * flags, and Program starts DBEnginSys.exe under mono to observe the real exit code. Each test
 * builds its own Erp, but the log, the config folder and registry keys are shared, so tests delete
 * or reset them where they assert on them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using DBEnginSys;
using Microsoft.Win32;
using Xunit;

namespace DBEnginSys.Tests
{
	/// <summary>
	/// 升级本身：隐藏运行、脚本失败、语言插件与版本规则、dll 组件、程序的退出码
	/// </summary>
	public class UpgradeTests
	{
		[Fact]
		public void HiddenRunUpgradesEveryDatabaseAndRecordsThePatches()
		{
			Erp erp = new Erp("UFDATA_001_2020");
			// config.xml lists scripts per target database. config-1-090101-q1.xml is a question
			// file, and it is also applied when the question is "all".
			erp.Patch("config.xml", "<config><ufsystem><f>sys1.sql</f><f>sys2.sql</f></ufsystem><ufdata><f>data_cn.sql</f></ufdata><ufmeta><f>meta_nl.sql</f></ufmeta></config>");
			erp.Patch("config-1-090101-q1.xml", "<config><ufdata><f>data2_nl.sql</f></ufdata></config>");
			erp.Patch("sys1.sql", "create table t_sys (a int)\n\tgo\ninsert into t_sys values (1)\nGO\nexec sp_calculatesupauth\n");
			erp.Patch("sys2.sql", "insert into t_sys values (2)\nexec sp_calculatesupauth\n");
			erp.Patch("data_cn.sql", "create table t_data (a int);\ninsert into t_data values (1)\n");
			erp.Patch("data2_nl.sql", "insert into t_data values (2)\n");
			erp.Patch("meta_nl.sql", "create table t_meta (a int)\n");
			File.Delete(Settings.AppBase + "DBLog.txt");

			Assert.Equal(0, erp.Run("all"));
			Assert.Equal(2, erp.Count("UFSystem", "select count(*) from t_sys"));
			Assert.Equal(1, erp.Count("UFSystem", "select count(*) from t_auth"));
			Assert.Equal(2, erp.Count("UFData_001_2020", "select count(*) from t_data"));
			Assert.True(erp.Exists("UFMeta_001", "t_meta"));
			foreach (string db in new string[] { "UFSystem", "UFData_001_2020", "UFMeta_001" })
				Assert.Equal("1-090101-q1,config", erp.Server.Sql(db, "select group_concat(patchNumber) from (select patchNumber from UA_PatchList order by patchNumber)"));
			Assert.Contains("sys1.sql执行成功", Erp.Log());
			Assert.Contains("--升级成功", Erp.Log());
		}

		[Fact]
		public void FailingScriptKeepsTheFilesBeforeIt()
		{
			Erp erp = new Erp("UFDATA_001_2020");
			erp.Patch("config.xml", "<config><ufsystem><f>ok.sql</f><f>bad.sql</f><f>after.sql</f></ufsystem></config>");
			erp.Patch("ok.sql", "create table t_ok (a int);\ninsert into t_ok values (1)\n");
			// The first batch creates t_bad and the second fails. t_bad must not survive, so a
			// failing file's batches are undone together, while ok.sql is kept and after.sql never
			// runs.
			erp.Patch("bad.sql", "create table t_bad (a int)\nGO\ninsert into nosuch values (1)\n");
			erp.Patch("after.sql", "create table t_after (a int)\n");

			Assert.Equal(25001, erp.Run("all"));
			Assert.Equal(1, erp.Count("UFSystem", "select count(*) from t_ok"));
			Assert.False(erp.Exists("UFSystem", "t_bad"));
			Assert.False(erp.Exists("UFSystem", "t_after"));
			Assert.Contains("bad.sql时出错", Erp.Log());
		}

		[Fact]
		public void LanguagePluginAndVersionRules()
		{
			// Account 002 is at 12.10 while 12.50 is registered: one message box, nothing runs on
			// 002, account 001 is still upgraded, and the result is 25001.
			Erp erp = new Erp("UFDATA_001_2020|UFDATA_002_2020");
			erp.Account("UFData_002_2020", "12.10");
			erp.Patch("config.xml", "<config><ufdata><f>a_cn.sql</f><f>a_en.sql</f><f>plugA\\p_nl.sql</f><f>plugB\\p_nl.sql</f></ufdata>"
				+ "<ufmeta><f>plugA\\m_nl.sql</f><f>plugB\\m_nl.sql</f></ufmeta></config>");
			erp.Patch("a_cn.sql", "create table t_cn (a int)");
			erp.Patch("a_en.sql", "create table t_en (a int)");
			erp.Patch("plugA\\p_nl.sql", "create table t_plugA (a int)");
			erp.Patch("plugB\\p_nl.sql", "create table t_plugB (a int)");
			erp.Patch("plugA\\m_nl.sql", "create table t_metaA (a int)");
			erp.Patch("plugB\\m_nl.sql", "create table t_metaB (a int)");

			using (Boxes boxes = new Boxes())
			{
				Assert.Equal(25001, erp.Run("all"));
				Assert.Single(boxes.Texts);
				Assert.Contains("UFDATA_002_2020库版本为12.10", (string)boxes.Texts[0]);
			}
			Assert.True(erp.Exists("UFData_001_2020", "t_cn"));
			Assert.False(erp.Exists("UFData_001_2020", "t_en"));
			Assert.True(erp.Exists("UFData_001_2020", "t_plugA"));
			Assert.False(erp.Exists("UFData_001_2020", "t_plugB"));
			Assert.True(erp.Exists("UFMeta_001", "t_metaA"));
			Assert.False(erp.Exists("UFMeta_001", "t_metaB"));
			Assert.False(erp.Exists("UFData_002_2020", "t_cn"));
		}

		[Fact]
		public void ComponentGetsAnOpenAdodbConnection()
		{
			Erp erp = new Erp("UFDATA_001_2020");
			// ufdatadll entries are ProgIds; this one names UpgradeComponent.
			erp.Patch("config.xml", "<config><ufdatadll><f>DBEnginSys.Tests.Upgrade</f></ufdatadll></config>");
			// Clearing the slot first keeps a value from an earlier run from passing the check.
			AppDomain.CurrentDomain.SetData("UpUfdate", null);
			Assert.Equal(0, erp.Run("all"));
			Assert.Equal("ADODB.Connection Open UFData_001_2020", AppDomain.CurrentDomain.GetData("UpUfdate"));

			erp.Patch("config.xml", "<config><ufdatadll><f>Nope.Upgrade</f></ufdatadll></config>");
			Assert.Equal(25001, erp.Run("all"));
			Assert.Contains("升级Nope.Upgrade错误", Erp.Log());
		}

		/// <summary>
		/// 程序的入口，像新进程一样从初始的静态状态开始
		/// </summary>
		private static object Main(params string[] args)
		{
			// Main runs many times in one process, so its static flags are reset first. Otherwise
			// a cancelled or hidden state left by an earlier call would carry into the next.
			Type t = typeof(MainClass);
			t.GetField("_bHide", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
			t.GetField("_questionID", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, "");
			t.GetField("_bShowConfig", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
			t.GetField("_bCancel", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
			return typeof(MainClass).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
		}

		[Fact]
		public void ArgumentsChooseTheQuestionAndTheWindow()
		{
			Erp erp = new Erp("UFDATA_001_2020");
			File.Delete(Settings.AppBase + "DBLog.txt");
			using (Boxes boxes = new Boxes())
			{
				boxes.CloseSettings = true;
				// The later argument wins: "-all" after "-n" gives question all.
				// "-n:AA-BB-2-090101-Q2" is logged as 2-090101-q2, dropping the first two parts
				// and lowering case. "-x:y" is ignored.
				Assert.Equal(0, Main("-n:AA-BB-1-090101-q1", "-all", "-x:y"));
				Assert.Equal(0, Main("-all", "-n:AA-BB-2-090101-Q2"));
				Assert.Empty(boxes.Texts);
				// "-o" opens the settings dialog. Boxes closes it, which is logged as a user
				// cancel, and the result is still 0.
				Assert.Equal(0, Main("-o"));
				Assert.Equal(new object[] { "ConfigForm" }, boxes.Texts.ToArray());
			}
			Assert.Contains("当前问题号为:all 配置文件数量为:0", Erp.Log());
			Assert.Contains("当前问题号为:2-090101-q2 配置文件数量为:0", Erp.Log());
			Assert.Contains("当前问题号为:all 用户取消升级", Erp.Log());
		}

		[Fact]
		public void IncompleteSettingsOrFailedConnectionBringUpTheDialog()
		{
			// An empty account list makes the settings incomplete, so Main opens the dialog before
			// any upgrade.
			Erp erp = new Erp("");
			using (Boxes boxes = new Boxes())
			{
				boxes.CloseSettings = true;
				Assert.Equal(0, Main("-n:AA-BB-1-090101-q1", "x"));
				Assert.Equal(new object[] { "ConfigForm" }, boxes.Texts.ToArray());

				Settings.Write(erp.Server.Address, "UFDATA_001_2020", erp.SetupPath, "12.50");
				// Spoils the saved password in its XML-escaped form, so the connection fails, a
				// reconfigure message appears, and then the dialog opens.
				File.WriteAllText(Settings.Folder + "SpusConfig.xml", File.ReadAllText(Settings.Folder + "SpusConfig.xml").Replace("p;&quot;w", "bad"));
				Assert.Equal(0, Main("-n:AA-BB-1-090101-q1", "x"));
				Assert.Contains("需要重新配置升级信息", (string)boxes.Texts[1]);
				Assert.Equal("ConfigForm", boxes.Texts[2]);
			}
			Assert.Contains("用户取消升级", Erp.Log());
		}

		private static int Program(params string[] args)
		{
			// Arguments are joined with spaces and not quoted, so each must contain no spaces.
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Settings.AppBase.TrimEnd('/') + "/DBEnginSys.exe\" " + string.Join(" ", args));
			psi.UseShellExecute = false;
			Process p = Process.Start(psi);
			p.WaitForExit();
			return p.ExitCode;
		}

		[Fact]
		public void GatesAndExitCodesOfTheProgram()
		{
			Erp erp = new Erp("UFDATA_001_2020");
			erp.Patch("config-1-090101-q1.xml", "<config><ufsystem><f>bad.sql</f></ufsystem></config>");
			erp.Patch("bad.sql", "create table t_bad (a int)\nGO\ninsert into nosuch values (1)\n");
			// Linux 的退出码只保留低 8 位：25001 成为 169
			Assert.Equal(25001 & 0xFF, Program("-n:AA-BB-1-090101-q1", "x"));

			// 跳过标记：什么也不做，退出码 0
			Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Selsaro\WF\V8.700\Install\Installed\NoRunDBEnginSys").Close();
			erp.Patch("bad.sql", "create table t_skip (a int)\n");
			Assert.Equal(0, Program("-n:AA-BB-1-090101-q1", "x"));
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Selsaro\WF\V8.700\Install\Installed\NoRunDBEnginSys");
			Assert.False(erp.Exists("UFSystem", "t_skip"));

			// 补丁级别：有标记而没有足够新的 CP…-RP 子键时，两个错误框，退出码 25001
			Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Selsaro\WF\V8.700\SPINFO\CP-U872-2389-090811-RP").Close();
			using (Boxes boxes = new Boxes())
			{
				Assert.Equal(25001, Main("-n:AA-BB-1-090101-q1", "x"));
				Assert.Equal(2, boxes.Texts.Count);
				Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Selsaro\WF\V8.700\SPINFO\CP-U872-2389-090814-RP").Close();
				Assert.Equal(0, Main("-n:AA-BB-1-090101-q1", "x"));
				Assert.Equal(2, boxes.Texts.Count);
			}
			Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Selsaro\WF\V8.700\SPINFO");
			// t_skip now exists, showing that the final successful Main really ran the patch.
			Assert.True(erp.Exists("UFSystem", "t_skip"));
		}
	}
}
