// 替身：SQL Server。本机上的一个小 TDS 服务器（TDS 7.4，不加密），程序自己的 System.Data.SqlClient 不加改动地连接它；
// 每条 T-SQL 由 SqlSession 交给 SQLite 执行（每个数据库是数据目录中的一个 NAME.db 文件）。
// 用法：mono SqlServer.exe [-port:1433] [-data:目录] [-user:sa] [-password:口令]
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
	/// <summary>
	/// TDS 服务器：监听 127.0.0.1，每个连接一个线程
	/// </summary>
	public class TdsServer
	{
		private TcpListener listener;
		private string dataDir;
		private string user;
		private string password;

		public int Port
		{
			get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
		}

		public TdsServer(int port, string dataDir, string user, string password)
		{
			this.dataDir = Path.GetFullPath(dataDir);
			this.user = user;
			this.password = password;
			Directory.CreateDirectory(this.dataDir);
			// master 总是存在
			if (SqlSession.FindDatabase(this.dataDir, "master") == null)
				File.WriteAllBytes(Path.Combine(this.dataDir, "master.db"), new byte[0]);
			listener = new TcpListener(IPAddress.Loopback, port);
		}

		public void Start()
		{
			listener.Start();
			Thread t = new Thread(Accept);
			t.IsBackground = true;
			t.Start();
		}

		public void Stop()
		{
			listener.Stop();
		}

		private void Accept()
		{
			try
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					Thread t = new Thread(new TdsConnection(client, dataDir, user, password).Run);
					t.IsBackground = true;
					t.Start();
				}
			}
			catch (SocketException) { }
			catch (ObjectDisposedException) { }
		}

		static int Main(string[] args)
		{
			int port = 1433;
			string data = "data", u = "sa", pwd = "";
			foreach (string arg in args)
			{
				string[] s = arg.Split(new char[] { ':' }, 2);
				string v = s.Length > 1 ? s[1] : "";
				switch (s[0].ToLower())
				{
					case "-port": port = int.Parse(v); break;
					case "-data": data = v; break;
					case "-user": u = v; break;
					case "-password": pwd = v; break;
				}
			}
			TdsServer server = new TdsServer(port, data, u, pwd);
			server.Start();
			Console.WriteLine("SQL Server 替身：127.0.0.1," + server.Port + "，数据目录 " + server.dataDir + "，登录 " + u);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}

	/// <summary>
	/// 一个客户端连接：读请求消息，写 TDS 令牌流
	/// </summary>
	internal class TdsConnection
	{
		#region 常量
		private const byte PktBatch = 0x01, PktRpc = 0x03, PktReply = 0x04, PktAttention = 0x06, PktLogin = 0x10, PktTransaction = 0x0E, PktPrelogin = 0x12;
		private const byte TokColMetadata = 0x81, TokError = 0xAA, TokLoginAck = 0xAD, TokRow = 0xD1, TokEnvChange = 0xE3,
			TokReturnStatus = 0x79, TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF;
		private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
		private const int MaxPacket = 4096;
		#endregion

		private TcpClient client;
		private NetworkStream stream;
		private string user, password;
		private SqlSession session;
		private MemoryStream reply = new MemoryStream();
		private BinaryWriter w;
		private string currentDb;
		private long tranId = 0;
		private bool inProc = false;

		public TdsConnection(TcpClient client, string dataDir, string user, string password)
		{
			this.client = client;
			this.user = user;
			this.password = password;
			session = new SqlSession(dataDir);
			w = new BinaryWriter(reply, Encoding.Unicode);
		}

		public void Run()
		{
			try
			{
				stream = client.GetStream();
				byte type, status;
				byte[] msg;
				while ((msg = ReadMessage(out type, out status)) != null)
				{
					// 连接池复用连接时带重置位：回到登录时的数据库
					if ((status & 0x18) != 0) session.Reset();
					switch (type)
					{
						case PktPrelogin: Prelogin(); break;
						case PktLogin:
							if (!Login(msg)) return;
							break;
						case PktBatch:
							int skip = BitConverter.ToInt32(msg, 0);
							Execute(Encoding.Unicode.GetString(msg, skip, msg.Length - skip), null);
							break;
						case PktRpc: Rpc(msg); break;
						case PktTransaction: Transaction(msg); break;
						case PktAttention: Done(TokDone, DoneAttn, 0, 0); break;
					}
					Flush();
				}
			}
			catch (IOException) { }
			catch (SocketException) { }
			finally
			{
				session.Close();
				client.Close();
			}
		}

		#region 包的读写
		private byte[] ReadExact(int n)
		{
			byte[] b = new byte[n];
			int off = 0;
			while (off < n)
			{
				int r = stream.Read(b, off, n - off);
				if (r <= 0) return null;
				off += r;
			}
			return b;
		}

		/// <summary>
		/// 读一条完整的消息（可以跨多个包）
		/// </summary>
		private byte[] ReadMessage(out byte type, out byte status)
		{
			MemoryStream ms = new MemoryStream();
			type = 0;
			status = 0;
			bool first = true;
			while (true)
			{
				byte[] h = ReadExact(8);
				if (h == null) return null;
				if (first)
				{
					type = h[0];
					status = h[1];
					first = false;
				}
				byte[] body = ReadExact(((h[2] << 8) | h[3]) - 8);
				if (body == null) return null;
				ms.Write(body, 0, body.Length);
				if ((h[1] & 0x01) != 0) return ms.ToArray();
			}
		}

		/// <summary>
		/// 把缓存的令牌流按包发出
		/// </summary>
		private void Flush()
		{
			byte[] data = reply.ToArray();
			reply.SetLength(0);
			int off = 0;
			byte id = 1;
			do
			{
				int n = Math.Min(MaxPacket - 8, data.Length - off);
				bool last = off + n >= data.Length;
				byte[] h = { PktReply, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)((n + 8) & 0xFF), 0, 0, id++, 0 };
				stream.Write(h, 0, 8);
				stream.Write(data, off, n);
				off += n;
			} while (off < data.Length);
		}

		private void BVarChar(string s)
		{
			w.Write((byte)s.Length);
			w.Write(Encoding.Unicode.GetBytes(s));
		}

		private void UsVarChar(string s)
		{
			w.Write((ushort)s.Length);
			w.Write(Encoding.Unicode.GetBytes(s));
		}
		#endregion

		#region 登录
		private void Prelogin()
		{
			// VERSION、ENCRYPTION（2：不支持加密）、INSTOPT、THREADID、MARS
			byte[][] opts = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0, 0, 0, 0 }, new byte[] { 0 } };
			int off = opts.Length * 5 + 1;
			for (int i = 0; i < opts.Length; i++)
			{
				w.Write((byte)i);
				w.Write((byte)(off >> 8));
				w.Write((byte)off);
				w.Write((byte)0);
				w.Write((byte)opts[i].Length);
				off += opts[i].Length;
			}
			w.Write((byte)0xFF);
			foreach (byte[] o in opts) w.Write(o);
		}

		private static string LoginString(byte[] msg, int index, bool password)
		{
			int off = BitConverter.ToUInt16(msg, 36 + 4 * index);
			int len = BitConverter.ToUInt16(msg, 38 + 4 * index) * 2;
			byte[] b = new byte[len];
			Array.Copy(msg, off, b, 0, len);
			// 口令按协议先异或 0xA5，再交换高低半字节
			if (password)
				for (int i = 0; i < len; i++)
				{
					int x = b[i] ^ 0xA5;
					b[i] = (byte)(((x << 4) | (x >> 4)) & 0xFF);
				}
			return Encoding.Unicode.GetString(b);
		}

		private bool Login(byte[] msg)
		{
			uint packetSize = BitConverter.ToUInt32(msg, 8);
			string loginUser = LoginString(msg, 1, false);
			string loginPwd = LoginString(msg, 2, true);
			string language = LoginString(msg, 7, false);
			string database = LoginString(msg, 8, false);
			if (database == "") database = "master";
			if (!string.Equals(loginUser, user, StringComparison.OrdinalIgnoreCase) || loginPwd != password)
			{
				Error(18456, 14, "用户 '" + loginUser + "' 登录失败。");
				Done(TokDone, DoneError, 0, 0);
				Flush();
				return false;
			}
			try
			{
				session.Login(database);
			}
			catch (Exception)
			{
				Error(4060, 11, "无法打开登录所请求的数据库 \"" + database + "\"。登录失败。");
				Done(TokDone, DoneError, 0, 0);
				Flush();
				return false;
			}
			currentDb = session.Database;
			EnvChange(1, currentDb, "master");
			// 排序规则：Chinese_PRC_CI_AS
			w.Write(TokEnvChange);
			w.Write((ushort)8);
			w.Write((byte)7);
			w.Write((byte)5);
			w.Write(new byte[] { 0x04, 0x08, 0xD0, 0x00, 0x00 });
			w.Write((byte)0);
			EnvChange(2, language == "" ? "us_english" : language, "");
			w.Write(TokLoginAck);
			w.Write((ushort)(1 + 4 + 1 + 20 * 2 + 4));
			w.Write((byte)1);
			w.Write(new byte[] { 0x74, 0, 0, 0x04 });
			BVarChar("Microsoft SQL Server");
			w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
			EnvChange(4, packetSize.ToString(), packetSize.ToString());
			Done(TokDone, 0, 0, 0);
			return true;
		}
		#endregion

		#region 令牌
		private void EnvChange(byte type, string newValue, string oldValue)
		{
			w.Write(TokEnvChange);
			w.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
			w.Write(type);
			BVarChar(newValue);
			BVarChar(oldValue);
		}

		/// <summary>
		/// 事务开始（8）、提交（9）、回滚（10）
		/// </summary>
		private void TranEnvChange(byte type)
		{
			w.Write(TokEnvChange);
			w.Write((ushort)11);
			w.Write(type);
			if (type != 8) w.Write((byte)0);
			w.Write((byte)8);
			w.Write(tranId);
			if (type == 8) w.Write((byte)0);
		}

		private void Error(int number, byte cls, string message)
		{
			w.Write(TokError);
			w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
			w.Write(number);
			w.Write((byte)1);
			w.Write(cls);
			UsVarChar(message);
			w.Write((byte)0);
			w.Write((byte)0);
			w.Write(1);
		}

		private void Done(byte token, ushort status, ushort curCmd, long count)
		{
			w.Write(token);
			w.Write(status);
			w.Write(curCmd);
			w.Write(count);
		}

		/// <summary>
		/// 结果集：整数列为 int 或 bigint，其余为 nvarchar(max)
		/// </summary>
		private void Result(SqlResult r)
		{
			// Every column is declared nullable and as int, bigint or nvarchar(max); SQL Server
			// sends each column's own type, such as datetime or decimal.
			w.Write(TokColMetadata);
			w.Write((ushort)r.Columns.Length);
			for (int c = 0; c < r.Columns.Length; c++)
			{
				w.Write(0);
				w.Write((ushort)0x0001);
				if (r.IntSize[c] > 0)
				{
					w.Write((byte)0x26);
					w.Write((byte)r.IntSize[c]);
				}
				else
				{
					w.Write((byte)0xE7);
					w.Write((ushort)0xFFFF);
					w.Write(new byte[] { 0x04, 0x08, 0xD0, 0x00, 0x00 });
				}
				BVarChar(r.Columns[c]);
			}
			foreach (object[] row in r.Rows)
			{
				w.Write(TokRow);
				for (int c = 0; c < row.Length; c++)
				{
					if (r.IntSize[c] > 0)
					{
						if (row[c] == null)
							w.Write((byte)0);
						else
						{
							w.Write((byte)r.IntSize[c]);
							if (r.IntSize[c] == 4) w.Write((int)(long)row[c]);
							else w.Write((long)row[c]);
						}
					}
					else if (row[c] == null)
						w.Write(ulong.MaxValue);
					else
					{
						byte[] b = Encoding.Unicode.GetBytes((string)row[c]);
						w.Write((ulong)b.Length);
						if (b.Length > 0)
						{
							w.Write(b.Length);
							w.Write(b);
						}
						w.Write(0);
					}
				}
			}
		}
		#endregion

		#region 请求
		/// <summary>
		/// 执行一个批：每条语句一个 DONE，出错时 ERROR 令牌并停止
		/// </summary>
		private void Execute(string sql, Hashtable parameters)
		{
			byte done = inProc ? TokDoneInProc : TokDone;
			bool failed = false;
			try
			{
				session.Execute(sql, parameters, delegate (SqlResult r)
				{
					if (session.Database != currentDb)
					{
						EnvChange(1, session.Database, currentDb);
						currentDb = session.Database;
					}
					if (r.Columns != null) Result(r);
					// Statements without a result set report command code 0 here; SQL Server gives
					// each kind of statement its own code.
					Done(done, (ushort)(DoneMore | (r.Count >= 0 ? DoneCount : 0)), (ushort)(r.Columns != null ? 0xC1 : 0), Math.Max(r.Count, 0));
				});
			}
			catch (Exception e)
			{
				// Every error goes out as number 50000, class 16; SQL Server sends the number and
				// severity of the actual error.
				Error(50000, 16, e.Message);
				failed = true;
			}
			if (!inProc) Done(TokDone, failed ? DoneError : (ushort)0, 0, 0);
			else
			{
				w.Write(TokReturnStatus);
				// The return status is 0 even after an error; SQL Server's sp_executesql returns
				// nonzero when it fails.
				w.Write(0);
				Done(TokDoneProc, failed ? DoneError : (ushort)0, 0, 0);
			}
		}

		/// <summary>
		/// RPC：只有 sp_executesql，参数绑定为 SQLite 参数
		/// </summary>
		private void Rpc(byte[] msg)
		{
			int p = BitConverter.ToInt32(msg, 0);
			int nameLen = BitConverter.ToUInt16(msg, p);
			p += 2;
			string proc;
			if (nameLen == 0xFFFF)
			{
				proc = BitConverter.ToUInt16(msg, p) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(msg, p);
				p += 2;
			}
			else
			{
				proc = Encoding.Unicode.GetString(msg, p, nameLen * 2);
				p += nameLen * 2;
			}
			p += 2;
			ArrayList names = new ArrayList(), values = new ArrayList();
			while (p < msg.Length)
			{
				int n = msg[p++];
				names.Add(Encoding.Unicode.GetString(msg, p, n * 2));
				p += n * 2 + 1;
				values.Add(ReadParam(msg, ref p));
			}
			inProc = true;
			try
			{
				// Only sp_executesql runs by RPC here; SQL Server runs any stored procedure called
				// this way.
				if (proc.ToLower() != "sp_executesql" && !proc.ToLower().EndsWith(".sp_executesql"))
				{
					Error(2812, 16, "找不到存储过程 '" + proc + "'。");
					Done(TokDoneProc, DoneError, 0, 0);
					return;
				}
				Hashtable parameters = new Hashtable();
				// The second parameter, the declaration list, is skipped and every value binds as
				// text or null; SQL Server types each parameter by that list.
				for (int i = 2; i < names.Count; i++) parameters[names[i]] = values[i];
				Execute((string)values[0], parameters);
			}
			finally
			{
				inProc = false;
			}
		}

		/// <summary>
		/// 读一个 RPC 参数的 TYPE_INFO 和值：程序的参数和语句都是 nvarchar（长语句为 ntext）
		/// </summary>
		private static object ReadParam(byte[] msg, ref int p)
		{
			// Only nvarchar and ntext values are read; any other type throws IOException, which
			// Run catches before closing the connection, while SQL Server accepts every parameter
			// type.
			byte type = msg[p++];
			int len;
			MemoryStream ms = new MemoryStream();
			if (type == 0xE7 && BitConverter.ToUInt16(msg, p) == 0xFFFF)
			{
				// nvarchar(max)：PLP，总长度后跟若干块，长度为 0 的块结束
				p += 2 + 5;
				ulong total = BitConverter.ToUInt64(msg, p);
				p += 8;
				if (total == ulong.MaxValue) return null;
				while ((len = BitConverter.ToInt32(msg, p)) != 0)
				{
					ms.Write(msg, p + 4, len);
					p += 4 + len;
				}
				p += 4;
			}
			else if (type == 0xE7 || type == 0x63)
			{
				p += (type == 0xE7 ? 2 : 4) + 5;
				len = type == 0xE7 ? BitConverter.ToUInt16(msg, p) : BitConverter.ToInt32(msg, p);
				p += type == 0xE7 ? 2 : 4;
				if (len == 0xFFFF || len < 0) return null;
				ms.Write(msg, p, len);
				p += len;
			}
			else
				throw new IOException("不支持的参数类型 0x" + type.ToString("X2"));
			return Encoding.Unicode.GetString(ms.ToArray());
		}

		/// <summary>
		/// 事务管理请求：开始（5）、提交（7）、回滚（8）
		/// </summary>
		private void Transaction(byte[] msg)
		{
			int request = BitConverter.ToUInt16(msg, BitConverter.ToInt32(msg, 0));
			try
			{
				switch (request)
				{
					case 5:
						session.Begin();
						tranId++;
						TranEnvChange(8);
						break;
					case 7:
						session.Commit();
						TranEnvChange(9);
						break;
					case 8:
						session.Rollback();
						TranEnvChange(10);
						break;
				}
				Done(TokDone, 0, 0, 0);
			}
			catch (Exception e)
			{
				Error(50000, 16, e.Message);
				Done(TokDone, DoneError, 0, 0);
			}
		}
		#endregion
	}
}
