// Stand-in for SQL Server, which these machines lack: a TDS 7.4 listener on 127.0.0.1 for
// System.Data.SqlClient, holding only what the application's callers use. It accepts any login,
// hands each SQL batch and each sp_executesql call (with its string parameters) to SQLite in the
// file it is given, and answers rows (blobs as varbinary(max), anything else as nvarchar(max)) and
// row counts. Usage: sqlserver PORT DATABASE [SCHEMA], the schema run when the database is new.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

string database = args[1];
bool isNew = !File.Exists(database);
using (var connection = new SqliteConnection("Data Source=" + database))
{
	connection.Open();
	if (isNew && args.Length > 2)
		new SqliteCommand(File.ReadAllText(args[2]), connection).ExecuteNonQuery();
}
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
while (true)
{
	TcpClient client = listener.AcceptTcpClient();
	new Thread(() => new Session(client.GetStream(), database).Run()) { IsBackground = true }.Start();
}

class Session(Stream stream, string database)
{
	static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
	const int PacketSize = 4096;
	readonly SqliteConnection db = new SqliteConnection("Data Source=" + database);

	public void Run()
	{
		db.Open();
		try
		{
			while (true)
			{
				var (type, message) = ReadMessage();
				var reply = new BinaryWriter(new MemoryStream());
				// Only pre-login, login, SQL batch and RPC messages get a reply; any other
				// message, such as an attention, is read and dropped, whereas SQL Server
				// acknowledges an attention with a reply.
				if (type == 0x12)
					PreLogin(reply);
				else if (type == 0x10)
					Login(reply);
				else if (type == 0x01)
					Execute(reply, Encoding.Unicode.GetString(message[AllHeaders(message)..]), new());
				else if (type == 0x03)
					Rpc(reply, new BinaryReader(new MemoryStream(message[AllHeaders(message)..])));
				else
					continue;
				WriteMessage(((MemoryStream)reply.BaseStream).ToArray());
			}
		}
		catch (EndOfStreamException) { }
		finally { db.Dispose(); stream.Dispose(); }
	}

	(byte type, byte[] message) ReadMessage()
	{
		var message = new MemoryStream();
		byte type, status;
		do
		{
			byte[] header = ReadExactly(8);
			type = header[0];
			status = header[1];
			message.Write(ReadExactly((header[2] << 8 | header[3]) - 8));
		} while ((status & 0x01) == 0);
		return (type, message.ToArray());
	}

	byte[] ReadExactly(int count)
	{
		byte[] buffer = new byte[count];
		stream.ReadExactly(buffer);
		return buffer;
	}

	void WriteMessage(byte[] message)
	{
		int offset = 0;
		byte packet = 1;
		do
		{
			int length = Math.Min(PacketSize - 8, message.Length - offset);
			bool last = offset + length == message.Length;
			stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 });
			stream.Write(message, offset, length);
			offset += length;
		} while (offset < message.Length);
		stream.Flush();
	}

	static int AllHeaders(byte[] message) => BitConverter.ToInt32(message, 0);

	// Options: version, encryption not supported, instance, thread id, MARS off.
	static void PreLogin(BinaryWriter w)
	{
		byte[][] values = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
		int offset = values.Length * 5 + 1;
		for (int i = 0; i < values.Length; i++)
		{
			w.Write((byte)i);
			w.Write(new byte[] { (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length });
			offset += values[i].Length;
		}
		w.Write((byte)0xFF);
		foreach (byte[] value in values)
			w.Write(value);
	}

	static void Login(BinaryWriter w)
	{
		EnvChange(w, 1, BVarchar("tsdb"), BVarchar("master"));
		EnvChange(w, 7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
		// The packet size is always announced as 4096, whatever size the client asked for at
		// login, while SQL Server grants the requested size within its limits.
		EnvChange(w, 4, BVarchar(PacketSize.ToString()), BVarchar(PacketSize.ToString()));
		byte[] name = BVarchar("sqlserver stand-in");
		w.Write((byte)0xAD);
		w.Write((ushort)(1 + 4 + name.Length + 4));
		w.Write((byte)1);
		w.Write(new byte[] { 0x74, 0, 0, 4 });
		w.Write(name);
		w.Write(new byte[] { 16, 0, 0, 0 });
		Done(w, 0, 0);
	}

	static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
	{
		w.Write((byte)0xE3);
		w.Write((ushort)(1 + newValue.Length + oldValue.Length));
		w.Write(type);
		w.Write(newValue);
		w.Write(oldValue);
	}

	static byte[] BVarchar(string s) => new[] { (byte)s.Length }.Concat(Encoding.Unicode.GetBytes(s)).ToArray();

	static void Done(BinaryWriter w, ushort status, long count)
	{
		w.Write((byte)0xFD);
		w.Write(status);
		w.Write((ushort)0xC1);
		w.Write(count);
	}

	// sp_executesql: the statement, the parameters' declaration, then the parameters' values.
	void Rpc(BinaryWriter w, BinaryReader r)
	{
		if (r.ReadUInt16() == 0xFFFF)
			r.ReadUInt16();
		r.ReadUInt16();
		var values = new List<(string name, string value)>();
		while (r.BaseStream.Position < r.BaseStream.Length)
		{
			string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
			r.ReadByte();
			// Parameters of any type other than nvarchar are refused here, while sp_executesql on
			// SQL Server accepts parameters of every type.
			if (r.ReadByte() != 0xE7)
				throw new NotSupportedException("only nvarchar parameters");
			ushort maxLength = r.ReadUInt16();
			r.ReadBytes(5);
			values.Add((name, maxLength == 0xFFFF ? ReadPlp(r) : ReadUs(r)));
		}
		Execute(w, values[0].value, values.Skip(2).ToList());
	}

	static string ReadUs(BinaryReader r)
	{
		ushort length = r.ReadUInt16();
		return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
	}

	static string ReadPlp(BinaryReader r)
	{
		if (r.ReadUInt64() == ulong.MaxValue)
			return null;
		var value = new MemoryStream();
		for (int chunk = r.ReadInt32(); chunk > 0; chunk = r.ReadInt32())
			value.Write(r.ReadBytes(chunk));
		return Encoding.Unicode.GetString(value.ToArray());
	}

	void Execute(BinaryWriter w, string sql, List<(string name, string value)> parameters)
	{
		try
		{
			var command = new SqliteCommand(sql, db);
			foreach (var (name, value) in parameters)
				command.Parameters.AddWithValue(name, (object)value ?? DBNull.Value);
			using SqliteDataReader reader = command.ExecuteReader();
			if (reader.FieldCount == 0)
			{
				Done(w, 0x10, reader.RecordsAffected);
				return;
			}
			var rows = new List<object[]>();
			while (reader.Read())
			{
				var row = new object[reader.FieldCount];
				reader.GetValues(row);
				rows.Add(row);
			}
			bool[] binary = Enumerable.Range(0, reader.FieldCount).Select(i => rows.Any(row => row[i] is byte[])).ToArray();
			w.Write((byte)0x81);
			w.Write((ushort)reader.FieldCount);
			for (int i = 0; i < reader.FieldCount; i++)
			{
				w.Write(0);
				w.Write((ushort)1);
				w.Write(binary[i] ? (byte)0xA5 : (byte)0xE7);
				w.Write((ushort)0xFFFF);
				if (!binary[i])
					w.Write(Collation);
				w.Write(BVarchar(reader.GetName(i)));
			}
			foreach (object[] row in rows)
			{
				w.Write((byte)0xD1);
				foreach (object value in row)
					WritePlp(w, value is DBNull ? null : value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value)));
			}
			Done(w, 0x10, rows.Count);
		}
		catch (SqliteException e)
		{
			byte[] text = Encoding.Unicode.GetBytes(e.Message);
			w.Write((byte)0xAA);
			w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
			// Every SQLite failure is reported as error 50000 with severity 16 and state 1,
			// whereas SQL Server gives each error its own number and severity.
			w.Write(50000);
			w.Write((byte)1);
			w.Write((byte)16);
			w.Write((ushort)(text.Length / 2));
			w.Write(text);
			w.Write((byte)0);
			w.Write((byte)0);
			w.Write(1);
			Done(w, 0x02, 0);
		}
	}

	static void WritePlp(BinaryWriter w, byte[] value)
	{
		if (value == null)
		{
			w.Write(ulong.MaxValue);
			return;
		}
		w.Write((ulong)value.Length);
		if (value.Length > 0)
		{
			w.Write(value.Length);
			w.Write(value);
		}
		w.Write(0);
	}
}
