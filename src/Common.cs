/*
 * Supplies localized strings from the assembly's resources and appends timestamped upgrade results
 * to a log file in the application's base directory.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Globalization;
using System.Threading;
using System.IO;

namespace DBEnginSys
{
	/// <summary>
	/// 通用处理类（包括多语言接口）
	/// </summary>
	public class Common
	{
		public const String MsgTitle = "升级设置";
	
		private static String LogFilePath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

		private static ResourceManager    rm = new ResourceManager("DBEnginSys.Resource", Assembly.GetExecutingAssembly());
		/// <summary>
		/// Captured once, on whichever thread first uses this class, and reused for every later
		/// lookup even if that thread's culture changes afterward.
		/// </summary>
		private static CultureInfo        ci = Thread.CurrentThread.CurrentCulture;

		public Common()
		{
		}

		/// <summary>
		/// 获取字符串资源
		/// </summary>
		/// <param name="key">资源关键字</param>
		/// <returns>资源字符串</returns>
		public static String GetResource(String key)
		{
			return rm.GetString(key, ci);
		}

		

		public static void WriteServieLog(String log)
		{
			// A null log means success, so a fixed success line is written; any other text is
			// recorded as the reported outcome.
			String msg = System.DateTime.Now.ToString() + "\n--运行数据库补丁升级数据库";
			if (log != null)
			{
				msg = msg + "\n--" + log + "\n";
			}
			else
			{
				msg = msg + "\n--升级成功\n";
			}

			try
			{
				String filePath = LogFilePath +"DBLog.txt";
				if (!File.Exists(filePath))
				{

					using (StreamWriter streamWriter = File.CreateText(filePath))
					{
						streamWriter.WriteLine(msg);
					}

				}
				else
				{
					using (StreamWriter sw = File.AppendText(filePath))
					{
						sw.WriteLine(msg);
					}
				}

			}
			catch(Exception e)
			{
				// Write failures are only echoed to the console, so logging never throws back into
				// the caller.
				Console.WriteLine("The process of write file failed: {0}",e.ToString());
			}
		}

		
	}
}
