/*
 * Tests DBAccess and ConfigForm directly against a fresh Server in each test: connection testing,
 * the check of configured accounts, building the account list, and the settings dialog's save and
 * reload. Field reaches the dialog's private controls by reflection. Boxes closes the message
 * boxes the dialog raises, so clicks that would block return, and their texts can be checked in
 * order.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using DBEnginSys;
using Xunit;

namespace DBEnginSys.Tests
{
	/// <summary>
	/// 连接测试、设置检查、账套列表和升级设置对话框，经由 SQL Server 替身
	/// </summary>
	public class SettingsTests
	{
		[Fact]
		public void TestConnectionAcceptsGoodLoginOnly()
		{
			Server s = new Server();
			Assert.True(DBAccess.testConnString(s.ConnStr("master")));
			// The Replace targets the escaped password inside ConnStr, so only the password
			// changes.
			ApplicationException e = Assert.Throws<ApplicationException>(delegate { DBAccess.testConnString(s.ConnStr("master").Replace("p;\"\"w", "bad")); });
			Assert.StartsWith("连接不成功", e.Message);
		}

		[Fact]
		public void CheckConfigDataNamesTheMissingAccount()
		{
			Server s = new Server();
			s.Sql("master", "create database UFSystem; create database UFData_001_2020");
			// UFDATA_001_2020 matches the database created as UFData_001_2020, so names are
			// compared without case. UFDATA_009_2020 does not exist and must be named in the
			// message.
			Settings.Write(s.Address, "UFDATA_001_2020|UFDATA_009_2020", "/tmp", "12.50");
			string msg;
			Assert.False(DBAccess.CheckConfigData(new SpusConfig(), out msg));
			Assert.Contains("UFDATA_009_2020", msg);
			Settings.Write(s.Address, "UFDATA_001_2020", "/tmp", "12.50");
			Assert.True(DBAccess.CheckConfigData(new SpusConfig(), out msg));
		}

		[Fact]
		public void AccountListFallsBackToUFSystemThenPdm()
		{
			Server s = new Server();
			DBAccess db = new DBAccess();
			// With no UFSystem, the list comes from master's AA_PDMDatabase, and each entry gets a
			// "[PDM]" prefix.
			s.Sql("master", "create table AA_PDMDatabase (cDatabase nvarchar(50)); insert into AA_PDMDatabase values (N'PdmDB')");
			Assert.Equal(new string[] { "[PDM]PdmDB" }, db.GetUFDataList(s.ConnStr("master")).ToArray());
			s.Sql("master", "create database UFSystem");
			Assert.Equal(new string[] { "UFSystem" }, db.GetUFDataList(s.ConnStr("master")).ToArray());
			// UFData_01_2020 has only two digits in the account part and is left out. The list is
			// sorted because the order it comes back in is not asserted.
			s.Sql("master", "create database UFData_001_2020; create database UFData_002_2021; create database UFData_01_2020");
			ArrayList list = db.GetUFDataList(s.ConnStr("master"));
			list.Sort();
			Assert.Equal(new string[] { "UFData_001_2020", "UFData_002_2021" }, list.ToArray());
		}

		private static T Field<T>(Form form, string name)
		{
			// GetField returns null for a missing name, and the cast throws on a different control
			// type, so renamed controls fail loudly.
			return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		[Fact]
		public void SettingsDialogListsAccountsAndSaves()
		{
			Server s = new Server();
			s.Sql("master", "create database UFSystem; create database UFData_001_2020; create database UFData_002_2020");
			if (Directory.Exists(Settings.Folder)) Directory.Delete(Settings.Folder, true);
			// Texts[0], [1] and [2] below are the three boxes raised in the order of the clicks.
			using (Boxes boxes = new Boxes())
			{
				ConfigForm form = new ConfigForm();
				form.Show();
				// An empty server must block OK with a prompt, leaving DialogResult unset.
				Field<TextBox>(form, "txtServer").Text = "";
				Field<Button>(form, "btnOK").PerformClick();
				Assert.Equal(new object[] { "请输入数据库服务器！" }, boxes.Texts.ToArray());
				Assert.NotEqual(DialogResult.OK, form.DialogResult);

				Field<CheckBox>(form, "chkWindows").Checked = true;
				Assert.False(Field<Panel>(form, "pnAuth").Visible);
				Field<CheckBox>(form, "chkWindows").Checked = false;
				Field<TextBox>(form, "txtServer").Text = s.Address;
				Field<TextBox>(form, "txtUserPwd").Text = "bad";
				Field<Button>(form, "btnTest").PerformClick();
				Assert.StartsWith("连接不成功", (string)boxes.Texts[1]);
				Field<TextBox>(form, "txtUserPwd").Text = Server.Password;
				Field<Button>(form, "btnTest").PerformClick();
				Assert.Equal("测试连接成功！", boxes.Texts[2]);

				Field<Button>(form, "btnGetDB").PerformClick();
				CheckedListBox lst = Field<CheckedListBox>(form, "lstDB");
				// The list shows account names in upper case, though they were created in mixed
				// case.
				Assert.Equal(new object[] { "UFDATA_001_2020", "UFDATA_002_2020" }, new ArrayList(lst.Items).ToArray());
				Field<Button>(form, "btnAll").PerformClick();
				Field<Button>(form, "btnOK").PerformClick();
				Assert.Equal(DialogResult.OK, form.DialogResult);
				form.Dispose();

				XmlDocument doc = new XmlDocument();
				doc.Load(Settings.Folder + "SpusConfig.xml");
				XmlElement auth = (XmlElement)doc.SelectSingleNode("/configuration/csc/updatesetting/dbauthinfo");
				Assert.Equal("y", ((XmlElement)auth.ParentNode).GetAttribute("updatedatabase"));
				// The user name is saved as "SA", upper case, and the password is saved unchanged.
				Assert.Equal(s.Address + "|UFDATA_001_2020|UFDATA_002_2020|0|SA|" + Server.Password, auth.GetAttribute("dbserver") + "|" + auth.GetAttribute("database")
					+ "|" + auth.GetAttribute("authmethod") + "|" + auth.GetAttribute("username") + "|" + auth.GetAttribute("userpwd"));
				doc.Load(Settings.Folder + "SpusCscInfo.xml");
				Assert.Equal("12.50", ((XmlElement)doc.SelectSingleNode("//setupinfo")).GetAttribute("minorversion"));

				// 再次打开：已保存的账套预先勾选，已不存在的账套给出提示
				File.Delete(Path.Combine(s.DataDir, "UFData_002_2020.db"));
				boxes.Texts.Clear();
				form = new ConfigForm();
				form.Show();
				lst = Field<CheckedListBox>(form, "lstDB");
				Assert.Equal(new object[] { "UFDATA_001_2020" }, new ArrayList(lst.CheckedItems).ToArray());
				Assert.Contains("UFDATA_002_2020", (string)boxes.Texts[0]);
				form.Dispose();

				// 设置文件缺了节点：“确定”报错，对话框不以 OK 关闭
				File.WriteAllText(Settings.Folder + "SpusConfig.xml", "<configuration><csc><updatesetting updatedatabase=\"y\" /></csc></configuration>");
				form = new ConfigForm();
				form.Show();
				Field<TextBox>(form, "txtServer").Text = s.Address;
				Field<TextBox>(form, "txtUserPwd").Text = Server.Password;
				boxes.Texts.Clear();
				Field<Button>(form, "btnOK").PerformClick();
				Assert.Single(boxes.Texts);
				Assert.NotEqual(DialogResult.OK, form.DialogResult);
				form.Dispose();
			}
		}
	}
}
