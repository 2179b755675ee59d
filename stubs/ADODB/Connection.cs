// 替身：Windows COM 的 ADODB.Connection（此处没有 COM）。Mono 的 Interaction.CreateObject 在程序目录的程序集中
// 按 ProgId 找到这个类。只有 DBAccess.ExcuteCom 调用的成员：Open 去掉连接串中的 Provider= 部分，打开真正的 SqlConnection。
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ADODB
{
	[ProgId("ADODB.Connection")]
	public class Connection
	{
		private SqlConnection connection = null;

		public int ConnectionTimeout { get; set; }
		public int CommandTimeout { get; set; }

		/// <summary>
		/// UserID, Password and Options are ignored here; ADODB logs in with UserID and Password
		/// when they are given.
		/// </summary>
		public void Open(string ConnectionString, object UserID, object Password, int Options)
		{
			SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(Regex.Replace(ConnectionString, @"(^|;)\s*Provider\s*=[^;]*", "", RegexOptions.IgnoreCase));
			if (ConnectionTimeout > 0) builder.ConnectTimeout = ConnectionTimeout;
			connection = new SqlConnection(builder.ConnectionString);
			connection.Open();
		}

		public void Close()
		{
			connection.Close();
		}
	}
}
