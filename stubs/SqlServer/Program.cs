// A stand-in for SQL Server, not SQL Server: it loads a T-SQL file (batches split by "go" lines) into SQLite,
// then answers TDS with MARS on localhost:1433 by running the SQL it is sent on SQLite. Any login is accepted.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
	class Program
	{
		static SqliteConnection database = new("Data Source=:memory:");
		static Dictionary<string, string> procedures = new();

		static void Main(string[] args)
		{
			database.Open();
			foreach (string batch in Regex.Split(File.ReadAllText(args[0]), @"^\s*go\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
			{
				Match procedure = Regex.Match(batch, @"^\s*create\s+procedure\s+(\w+)\s+as\s(.*)", RegexOptions.Singleline | RegexOptions.IgnoreCase);
				if (procedure.Success)
					procedures[procedure.Groups[1].Value] = procedure.Groups[2].Value;
				else if (batch.Trim().Length > 0)
					new SqliteCommand(batch, database).ExecuteNonQuery();
			}
			TcpListener listener = new(IPAddress.Loopback, 1433);
			listener.Start();
			while (true)
			{
				Socket socket = listener.AcceptSocket();
				new Thread(() => Serve(new NetworkStream(socket, true))).Start();
			}
		}

		static void Serve(NetworkStream stream)
		{
			BinaryWriter output = new(stream);
			byte[] head = new byte[16];
			try
			{
				while (true)
				{
					// Once MARS is on, each TDS packet comes in an SMP DATA frame (0x53) with its session id.
					int session = -1;
					stream.ReadExactly(head, 0, 1);
					if (head[0] == 0x53)
					{
						stream.ReadExactly(head, 1, 15);
						if ((head[1] & 8) == 0)
							continue;
						session = BitConverter.ToUInt16(head, 2);
						stream.ReadExactly(head, 0, 1);
					}
					stream.ReadExactly(head, 1, 7);
					byte[] body = new byte[(head[2] << 8 | head[3]) - 8];
					stream.ReadExactly(body);
					byte[] data = Answer(head[0], body);
					for (int at = 0; at < data.Length; at += 4000)
					{
						int length = Math.Min(4000, data.Length - at);
						if (session >= 0)
						{
							output.Write(new byte[] { 0x53, 8, (byte)session, (byte)(session >> 8) });
							output.Write(length + 24);
							output.Write(1L << 62);
						}
						output.Write(new byte[] { 4, (byte)(at + length == data.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 0, 0 });
						output.Write(data, at, length);
					}
				}
			}
			catch (Exception)
			{
				stream.Dispose();
			}
		}

		static byte[] Answer(byte type, byte[] body)
		{
			// PRELOGIN: version, encryption not supported, MARS on.
			if (type == 0x12)
				return new byte[] { 0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 4, 0, 23, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 1 };
			MemoryStream reply = new();
			BinaryWriter writer = new(reply, Encoding.Unicode);
			// LOGIN7: LOGINACK for TDS 7.4.
			if (type == 0x10)
			{
				writer.Write(new byte[] { 0xAD, 28, 0, 1, 0x74, 0, 0, 4, 9 });
				writer.Write("SqlServer".ToCharArray());
				writer.Write(16);
			}
			// SQL batch (1), RPC (3) or transaction manager request (0x0E), each after ALL_HEADERS.
			int start = BitConverter.ToInt32(body, 0);
			lock (database)
			{
				if (type == 1)
					Run(Encoding.Unicode.GetString(body, start, body.Length - start), writer);
				if (type == 3)
					Run(procedures[Encoding.Unicode.GetString(body, start + 2, BitConverter.ToUInt16(body, start) * 2)], writer);
				if (type == 0x0E)
				{
					bool begin = BitConverter.ToUInt16(body, start) == 5;
					new SqliteCommand(begin ? "begin" : "commit", database).ExecuteNonQuery();
					writer.Write(begin ? new byte[] { 0xE3, 11, 0, 8, 8, 1, 0, 0, 0, 0, 0, 0, 0, 0 } : new byte[] { 0xE3, 11, 0, 9, 0, 8, 1, 0, 0, 0, 0, 0, 0, 0 });
				}
			}
			Done(writer, 0, 0);
			return reply.ToArray();
		}

		// Each result set as COLMETADATA (every column NVARCHAR), a ROW per row and DONE.
		static void Run(string sql, BinaryWriter writer)
		{
			using SqliteDataReader reader = new SqliteCommand(sql, database).ExecuteReader();
			do
			{
				if (reader.FieldCount == 0)
					continue;
				writer.Write((byte)0x81);
				writer.Write((ushort)reader.FieldCount);
				for (int i = 0; i < reader.FieldCount; i++)
				{
					string name = reader.GetName(i);
					writer.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34, (byte)name.Length });
					writer.Write(name.ToCharArray());
				}
				long count = 0;
				for (; reader.Read(); count++)
				{
					writer.Write((byte)0xD1);
					for (int i = 0; i < reader.FieldCount; i++)
					{
						string value = reader.GetString(i);
						writer.Write((ushort)(value.Length * 2));
						writer.Write(value.ToCharArray());
					}
				}
				Done(writer, 0x11, count);
			}
			while (reader.NextResult());
		}

		static void Done(BinaryWriter writer, int status, long count)
		{
			writer.Write(new byte[] { 0xFD, (byte)status, 0, 0, 0 });
			writer.Write(count);
		}
	}
}
