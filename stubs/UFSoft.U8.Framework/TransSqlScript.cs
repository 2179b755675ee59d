// 替身：ERP 的脚本框架 UFSoft.U8.Framework（此处无法获得）。
// 只有 DBAccess.GetExecSql 调用的成员：RetrieveBCP 把脚本批原样交回，由调用方执行。
namespace UFSoft.U8.Framework
{
	/// <summary>
	/// 脚本策略接口
	/// </summary>
	public interface ITransSqlScript
	{
		bool RetrieveBCP(string path, ref string sql, ref string fpType, ref string errMsg);
	}

	/// <summary>
	/// 脚本策略：不改写脚本，fpType 即要执行的语句
	/// </summary>
	public class TransSqlScript : ITransSqlScript
	{
		public bool RetrieveBCP(string path, ref string sql, ref string fpType, ref string errMsg)
		{
			fpType = sql;
			return true;
		}
	}
}
