/*
 * Tests how DBConfig picks config files and builds its database list. Each test has Load write a
 * setup through Settings for a question id and a database list such as A|B, puts config and script
 * files into the returned directory, and only then calls Run. Run sets SpusConfig, UFDataList and
 * SetupPath from one new SpusConfig and calls GetConfig, and the assertions read ConfigFiles or
 * DatabaseList.
 */
using System.Collections;
using System.IO;
using DBEnginSys;
using Xunit;

namespace DBEnginSys.Tests
{
	/// <summary>
	/// DBConfig 的配置文件规则：问题号与 all、config.xml 在前、按编号和日期排序、__new 与缺失的文件、dll 节点、数据库列表
	/// </summary>
	public class DBConfigTests
	{
		/// <summary>
		/// Shared by all tests; only its Address is used, written into every setup.
		/// </summary>
		private static Server server = new Server();

		private static DBConfig Load(string questionID, string databases, out string dir)
		{
			string setupPath;
			dir = Settings.NewSetupPath(out setupPath);
			Settings.Write(server.Address, databases, setupPath, "12.50");
			return new DBConfig(questionID);
		}

		private static DBConfig Run(DBConfig cfg)
		{
			cfg.SpusConfig = new SpusConfig();
			cfg.UFDataList = cfg.SpusConfig.UFDataList;
			cfg.SetupPath = cfg.SpusConfig.SetupPath;
			cfg.GetConfig();
			return cfg;
		}

		[Fact]
		public void AllTakesConfigXmlFirstThenNumberThenDate()
		{
			string dir;
			// The id has spaces and capitals. Expected: config.xml first, then by number as an
			// integer (2 before 10), then by date (090101 before 090102); config-x-…, config-5.xml
			// and configure.txt are left out.
			DBConfig cfg = Load(" ALL ", "UFDATA_001_2020", out dir);
			foreach (string f in new string[] { "config-10-090101-q3.xml", "config-2-090102-q2.xml", "config-2-090101-q1.xml",
				"config.xml", "config-x-090101-q4.xml", "config-5.xml", "configure.txt" })
				File.WriteAllText(dir + f, "<config/>");
			Assert.Equal(new string[] { "config.xml", "config-2-090101-q1.xml", "config-2-090102-q2.xml", "config-10-090101-q3.xml" },
				Run(cfg).ConfigFiles.ToArray());
		}

		[Fact]
		public void QuestionTakesOnlyItsOwnFile()
		{
			string dir;
			// The capital Q still matches config-2-090101-q1.xml; config.xml and the file numbered
			// 3 are not taken.
			DBConfig cfg = Load("2-090101-Q1", "UFDATA_001_2020", out dir);
			File.WriteAllText(dir + "config.xml", "<config/>");
			File.WriteAllText(dir + "config-2-090101-q1.xml", "<config/>");
			File.WriteAllText(dir + "config-3-090101-q1.xml", "<config/>");
			Assert.Equal(new string[] { "config-2-090101-q1.xml" }, Run(cfg).ConfigFiles.ToArray());

			// A question with no file of its own gets no config files, not even config.xml.
			cfg = Load("9-090101-none", "UFDATA_001_2020", out dir);
			File.WriteAllText(dir + "config.xml", "<config/>");
			Assert.Empty(Run(cfg).ConfigFiles);
		}

		[Fact]
		public void ScriptsAndDatabaseList()
		{
			string dir;
			DBConfig cfg = Load("all", "UFSYSTEM|UFDATA_001_2019|UFDATA_001_2020|UFDATA_002_2020", out dir);
			foreach (string f in new string[] { "sys.sql", "a.sql", "a__new.sql", "b.sql", "meta.sql" })
				File.WriteAllText(dir + f, "select 1");
			File.WriteAllText(dir + "config.xml", "<config><UFSystem><f>sys.sql</f></UFSystem>"
				+ "<ufdata><f>a.sql</f><!-- c --><f>a__new.sql</f><f>gone.sql</f></ufdata><other><f>b.sql</f></other>"
				+ "<ufmeta><f>meta.sql</f></ufmeta><UFDataDll><f>U8.Upgrade.Comp</f></UFDataDll></config>");
			File.WriteAllText(dir + "config-1-090101-q1.xml", "<config><ufdata><f>b.sql</f></ufdata></config>");
			Run(cfg);

			ArrayList names = new ArrayList();
			foreach (Database db in cfg.DatabaseList) names.Add(db.DBName);
			// ufmeta_001 follows the first 001 database and ufmeta_002 the first 002 one, and the
			// five fixed databases come last.
			Assert.Equal(new string[] { "UFSystem", "UFDATA_001_2019", "ufmeta_001", "UFDATA_001_2020", "UFDATA_002_2020", "ufmeta_002",
				"u8workflow", "UFMOM", "UFReport", "UFPortal", "UTU" }, names.ToArray());
			Database data = (Database)cfg.DatabaseList[1];
			// For UFDATA_001_2019, a__new.sql, the missing gone.sql, the comment and the other
			// node are skipped; the UFDataDll entry stays a bare name; b.sql comes from the
			// question file after config.xml's entries.
			Assert.Equal(new string[] { dir + "a.sql", "U8.Upgrade.Comp", dir + "b.sql" }, data.SqlFiles.ToArray());
			Assert.Equal(new string[] { dir + "sys.sql" }, ((Database)cfg.DatabaseList[0]).SqlFiles.ToArray());
			Assert.Equal(new string[] { dir + "meta.sql" }, ((Database)cfg.DatabaseList[2]).SqlFiles.ToArray());
		}

		[Fact]
		public void PdmAloneTakesOnlyThePdmDatabase()
		{
			string dir;
			DBConfig cfg = Load("all", "[PDM]PdmDB", out dir);
			File.WriteAllText(dir + "p.sql", "select 1");
			File.WriteAllText(dir + "config.xml", "<config><pdm><f>p.sql</f></pdm><ufsystem><f>p.sql</f></ufsystem></config>");
			Run(cfg);
			Assert.Single(cfg.DatabaseList);
			Database pdm = (Database)cfg.DatabaseList[0];
			// The name comes back in capitals, and the ufsystem node is not used.
			Assert.Equal("PDMDB", pdm.DBName);
			Assert.Equal(new string[] { dir + "p.sql" }, pdm.SqlFiles.ToArray());
		}
	}
}
