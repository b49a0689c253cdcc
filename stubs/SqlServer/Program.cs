// SQL Server stand-in: SQL Server cannot be had here, so this small TDS server listens on 127.0.0.1
// and hands each statement to PostgreSQL through Npgsql. It answers what Mono's System.Data.SqlClient
// sends: PRELOGIN (no encryption, so the login comes in clear), LOGIN7, SQL batches and RPC
// sp_executesql. The login's user, password and database are PostgreSQL's; every statement runs with
// search_path dbo, pg_catalog, reads [name] as name, and finds SQL Server's GETDATE(), an int COUNT
// and SCOPE_IDENTITY() in schema dbo. A PostgreSQL error comes back as a SQL error.
// Usage: SqlServer [port [postgres-host]]
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using Npgsql.Schema;
using NpgsqlTypes;

int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
string postgresHost = args.Length > 1 ? args[1] : "localhost";
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
TcpListener listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, PostgreSQL on {postgresHost}");
while (true) {
	TcpClient client = listener.AcceptTcpClient();
	new Thread(() => new Session(client, postgresHost).Run()) { IsBackground = true }.Start();
}

class Session
{
	const byte Batch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, Login = 0x10, PreLogin = 0x12;
	const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
	const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
	const int PacketSize = 4096;
	/// <summary>
	/// dbo.scope_identity() returns PostgreSQL's lastval(), the last sequence value drawn anywhere
	/// in the session, and raises an error if none has been drawn yet, whereas SQL Server's
	/// SCOPE_IDENTITY() gives NULL then and sees only the current scope. dbo.getdate() keeps the
	/// current transaction's start time, unlike GETDATE(), which reads the clock again for each
	/// statement.
	/// </summary>
	const string Builtins = @"
CREATE OR REPLACE FUNCTION dbo.getdate() RETURNS timestamp LANGUAGE sql AS 'SELECT localtimestamp';
CREATE OR REPLACE FUNCTION dbo.scope_identity() RETURNS numeric LANGUAGE sql AS 'SELECT lastval()::numeric';
CREATE OR REPLACE AGGREGATE dbo.count(""any"") (SFUNC = int8inc_any, STYPE = bigint, FINALFUNC = int4, INITCOND = '0');
CREATE OR REPLACE AGGREGATE dbo.count(*) (SFUNC = int8inc, STYPE = bigint, FINALFUNC = int4, INITCOND = '0');";
	static readonly HashSet<string> DatabasesWithBuiltins = new HashSet<string>();
	static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);
	/// <summary>Column types sent as int, smallint, bigint, bit, decimal or datetime; the others as nvarchar.</summary>
	static readonly Type[] FixedTypes = { typeof(short), typeof(int), typeof(long), typeof(bool), typeof(decimal), typeof(DateTime) };

	readonly TcpClient _client;
	readonly NetworkStream _stream;
	readonly string _postgresHost;
	NpgsqlConnection _postgres;
	byte _packetId;

	public Session(TcpClient client, string postgresHost)
	{
		_client = client;
		_client.NoDelay = true;
		_stream = client.GetStream();
		_postgresHost = postgresHost;
	}

	public void Run()
	{
		try {
			byte[] message;
			byte type;
			while ((message = ReadMessage(out type)) != null) {
				switch (type) {
					case PreLogin: Send(PreLoginReply()); break;
					case Login: Send(LoginReply(message)); break;
					case Batch:
						int headers = BitConverter.ToInt32(message, 0);
						Send(Execute(Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<NpgsqlParameter>(), false));
						break;
					case Rpc: Send(RpcReply(message)); break;
					case Attention: Send(Tokens(w => Done(w, DoneToken, DoneAttention, 0, 0))); break;
				}
			}
		} catch (IOException) {
		} catch (Exception e) {
			Console.Error.WriteLine(e);
		} finally {
			_postgres?.Dispose();
			_client.Dispose();
		}
	}

	byte[] ReadMessage(out byte type)
	{
		MemoryStream message = new MemoryStream();
		byte[] header = new byte[8];
		type = 0;
		do {
			if (_stream.ReadAtLeast(header, 8, false) < 8)
				return null;
			type = header[0];
			byte[] body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
			_stream.ReadExactly(body);
			message.Write(body);
		} while ((header[1] & 0x01) == 0);
		return message.ToArray();
	}

	void Send(byte[] payload)
	{
		int offset = 0;
		do {
			int length = Math.Min(PacketSize - 8, payload.Length - offset);
			byte[] header = { Reply, (byte)(offset + length == payload.Length ? 1 : 0), 0, 0, 0, 0, ++_packetId, 0 };
			BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(length + 8));
			_stream.Write(header);
			_stream.Write(payload, offset, length);
			offset += length;
		} while (offset < payload.Length);
	}

	static byte[] Tokens(Action<BinaryWriter> write)
	{
		MemoryStream stream = new MemoryStream();
		using (BinaryWriter writer = new BinaryWriter(stream))
			write(writer);
		return stream.ToArray();
	}

	/// <summary>A token whose body is preceded by its length in two bytes.</summary>
	static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
	{
		byte[] bytes = Tokens(body);
		w.Write(token);
		w.Write((ushort)bytes.Length);
		w.Write(bytes);
	}

	static void BVarChar(BinaryWriter w, string text)
	{
		w.Write((byte)text.Length);
		w.Write(Encoding.Unicode.GetBytes(text));
	}

	static void UsVarChar(BinaryWriter w, string text)
	{
		w.Write((ushort)text.Length);
		w.Write(Encoding.Unicode.GetBytes(text));
	}

	static void Done(BinaryWriter w, byte token, ushort status, ushort command, long count)
	{
		w.Write(token);
		w.Write(status);
		w.Write(command);
		w.Write(count);
	}

	static void Error(BinaryWriter w, int number, string message)
	{
		Token(w, 0xAA, e => {
			e.Write(number);
			e.Write((byte)1);
			e.Write((byte)16);
			UsVarChar(e, message);
			BVarChar(e, "stand-in");
			BVarChar(e, "");
			e.Write(1);
		});
	}

	static byte[] PreLoginReply()
	{
		// VERSION, ENCRYPTION (not supported), INSTOPT, MARS; then their data.
		byte[] reply = {
			0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
			11, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00 };
		return reply;
	}

	byte[] LoginReply(byte[] login)
	{
		uint version = BitConverter.ToUInt32(login, 4);
		string Text(int at) => Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);
		byte[] password = login.AsSpan(BitConverter.ToUInt16(login, 44), BitConverter.ToUInt16(login, 46) * 2).ToArray();
		for (int i = 0; i < password.Length; i++) {
			int b = password[i] ^ 0xA5;
			password[i] = (byte)((b >> 4) | ((b & 0x0F) << 4));
		}
		string database = Text(68);
		try {
			NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder {
				Host = _postgresHost, Username = Text(40), Password = Encoding.Unicode.GetString(password),
				Database = database, SearchPath = "dbo,pg_catalog", Options = "-c DateStyle=ISO,MDY"
			};
			_postgres = new NpgsqlConnection(builder.ConnectionString);
			_postgres.Open();
			lock (DatabasesWithBuiltins) {
				if (DatabasesWithBuiltins.Add(database)) {
					using NpgsqlCommand command = new NpgsqlCommand(Builtins, _postgres);
					command.ExecuteNonQuery();
				}
			}
		} catch (Exception e) {
			return Tokens(w => {
				// Unlike SQL Server, whose failed-login message tells the client no reason, this
				// one appends PostgreSQL's message.
				Error(w, 18456, $"Login failed for user '{Text(40)}'. {e.Message}");
				Done(w, DoneToken, DoneError, 0, 0);
			});
		}
		return Tokens(w => {
			Token(w, 0xE3, e => { e.Write((byte)1); BVarChar(e, database); BVarChar(e, ""); });
			// SQL_Latin1_General_CP1_CI_AS, which the client needs to send varchar parameters.
			Token(w, 0xE3, e => { e.Write((byte)7); e.Write((byte)5); e.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); e.Write((byte)0); });
			Token(w, 0xAD, e => {
				e.Write((byte)1);
				e.Write(BinaryPrimitives.ReverseEndianness(version));
				BVarChar(e, "SQL Server stand-in");
				e.Write(new byte[] { 11, 0, 0, 0 });
			});
			Token(w, 0xE3, e => { e.Write((byte)4); BVarChar(e, PacketSize.ToString()); BVarChar(e, ""); });
			Done(w, DoneToken, 0, 0, 0);
		});
	}

	/// <summary>Only sp_executesql: its statement, its declarations (skipped), then its parameters.</summary>
	byte[] RpcReply(byte[] request)
	{
		BinaryReader r = new BinaryReader(new MemoryStream(request));
		r.BaseStream.Position = r.ReadInt32();
		ushort nameLength = r.ReadUInt16();
		string procedure = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
		r.ReadUInt16();
		List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
		while (r.BaseStream.Position < r.BaseStream.Length) {
			string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
			r.ReadByte();
			object value = ReadValue(r, out NpgsqlDbType type);
			NpgsqlParameter parameter = new NpgsqlParameter(name.TrimStart('@'), value ?? DBNull.Value);
			// A null keeps no type, so PostgreSQL takes the column's.
			if (value != null)
				parameter.NpgsqlDbType = type;
			parameters.Add(parameter);
		}
		if (!procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
			return Tokens(w => { Error(w, 2812, $"Could not find stored procedure '{procedure}'."); Done(w, DoneProcToken, DoneError, 0, 0); });
		return Execute((string)parameters[0].Value, parameters.Skip(2).ToList(), true);
	}

	static object ReadValue(BinaryReader r, out NpgsqlDbType type)
	{
		byte sqlType = r.ReadByte();
		switch (sqlType) {
			case 0x26: {
				int size = r.ReadByte(), length = r.ReadByte();
				type = size <= 2 ? NpgsqlDbType.Smallint : size == 4 ? NpgsqlDbType.Integer : NpgsqlDbType.Bigint;
				return length switch { 0 => null, 1 => (short)r.ReadByte(), 2 => r.ReadInt16(), 4 => r.ReadInt32(), _ => r.ReadInt64() };
			}
			case 0x68:
				r.ReadByte();
				type = NpgsqlDbType.Boolean;
				return r.ReadByte() == 0 ? null : r.ReadByte() != 0;
			case 0x6A: case 0x6C: {
				r.ReadBytes(2);
				byte scale = r.ReadByte();
				int length = r.ReadByte();
				type = NpgsqlDbType.Numeric;
				if (length == 0)
					return null;
				bool negative = r.ReadByte() == 0;
				byte[] magnitude = new byte[12];
				r.ReadBytes(length - 1).AsSpan(0, Math.Min(12, length - 1)).CopyTo(magnitude);
				return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), negative, scale);
			}
			case 0x6F: {
				r.ReadByte();
				int length = r.ReadByte();
				type = NpgsqlDbType.Timestamp;
				return length == 0 ? null : SqlEpoch.AddDays(r.ReadInt32()).AddTicks((long)Math.Round(r.ReadUInt32() * (TimeSpan.TicksPerSecond / 300.0)));
			}
			case 0xE7: case 0xEF: case 0xA7: case 0xAF: {
				r.ReadBytes(7);
				type = NpgsqlDbType.Text;
				int length = r.ReadUInt16();
				if (length == 0xFFFF)
					return null;
				byte[] bytes = r.ReadBytes(length);
				return sqlType == 0xE7 || sqlType == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.GetEncoding(1252).GetString(bytes);
			}
			default:
				// This exception does not become an error token: it reaches Run and closes the
				// connection, while SQL Server accepts these parameter types.
				throw new NotSupportedException($"The stand-in does not read parameters of TDS type 0x{sqlType:X2}.");
		}
	}

	byte[] Execute(string sql, List<NpgsqlParameter> parameters, bool rpc)
	{
		byte statementDone = rpc ? DoneInProcToken : DoneToken;
		byte[] results;
		try {
			// Any [word] loses its brackets, even inside a string literal, and a bracketed name
			// holding a space or another non-word character reaches PostgreSQL unchanged; SQL
			// Server leaves literals alone and accepts both.
			results = Tokens(w => {
				using NpgsqlCommand command = new NpgsqlCommand(Regex.Replace(sql, @"\[(\w+)\]", "$1"), _postgres);
				command.Parameters.AddRange(parameters.ToArray());
				using NpgsqlDataReader reader = command.ExecuteReader();
				do {
					if (reader.FieldCount > 0)
						Done(w, statementDone, DoneMore | DoneCount, 0xC1, WriteResult(w, reader));
				} while (reader.NextResult());
				// Npgsql sums the rows of all the batch's INSERT, UPDATE and DELETE statements, so
				// they come back in one DONE, where SQL Server sends one per statement.
				if (reader.RecordsAffected >= 0)
					Done(w, statementDone, DoneMore | DoneCount, 0, reader.RecordsAffected);
			});
		} catch (Exception e) {
			// Every failure comes back as error 50000 and drops the result sets already built for
			// the batch's earlier statements; SQL Server gives each error its own number and sends
			// those earlier results first.
			results = Tokens(w => { Error(w, 50000, e is PostgresException p ? p.MessageText : e.Message); Done(w, statementDone, DoneMore | DoneError, 0, 0); });
		}
		return Tokens(w => {
			w.Write(results);
			if (rpc) {
				w.Write((byte)0x79);
				w.Write(0);
			}
			Done(w, rpc ? DoneProcToken : DoneToken, 0, 0, 0);
		});
	}

	/// <summary>Column metadata and rows, typed as SQL Server would; returns the row count.</summary>
	static long WriteResult(BinaryWriter w, NpgsqlDataReader reader)
	{
		var columns = reader.GetColumnSchema();
		w.Write((byte)0x81);
		w.Write((ushort)columns.Count);
		foreach (var column in columns) {
			w.Write(0u);
			// Every column is flagged nullable, while SQL Server sets this flag from each column's
			// definition.
			w.Write((ushort)0x0001);
			Type type = column.DataType;
			if (type == typeof(short) || type == typeof(int) || type == typeof(long)) {
				w.Write((byte)0x26);
				w.Write((byte)(type == typeof(short) ? 2 : type == typeof(int) ? 4 : 8));
			} else if (type == typeof(bool)) {
				w.Write(new byte[] { 0x68, 1 });
			} else if (type == typeof(decimal)) {
				int precision = column.NumericPrecision ?? 38;
				w.Write(new byte[] { 0x6A, DecimalSize(precision), (byte)precision, (byte)(column.NumericScale ?? 10) });
			} else if (type == typeof(DateTime)) {
				w.Write(new byte[] { 0x6F, 8 });
			} else {
				w.Write((byte)0xE7);
				w.Write((ushort)8000);
				w.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
			}
			BVarChar(w, column.ColumnName);
		}
		long rows = 0;
		while (reader.Read()) {
			w.Write((byte)0xD1);
			for (int i = 0; i < columns.Count; i++)
				WriteValue(w, columns[i], reader.IsDBNull(i) ? null : reader.GetValue(i));
			rows++;
		}
		return rows;
	}

	static byte DecimalSize(int precision)
	{
		return (byte)(precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17);
	}

	static void WriteValue(BinaryWriter w, NpgsqlDbColumn column, object value)
	{
		if (value == null) {
			if (!FixedTypes.Contains(column.DataType))
				w.Write((ushort)0xFFFF);
			else
				w.Write((byte)0);
		} else if (value is short s) {
			w.Write((byte)2); w.Write(s);
		} else if (value is int i) {
			w.Write((byte)4); w.Write(i);
		} else if (value is long l) {
			w.Write((byte)8); w.Write(l);
		} else if (value is bool b) {
			w.Write((byte)1); w.Write(b);
		} else if (value is decimal d) {
			int scale = column.NumericScale ?? 10, size = DecimalSize(column.NumericPrecision ?? 38);
			int[] bits = decimal.GetBits(d);
			BigInteger magnitude = new BigInteger((uint)bits[0]) | (new BigInteger((uint)bits[1]) << 32) | (new BigInteger((uint)bits[2]) << 64);
			int valueScale = (bits[3] >> 16) & 0xFF;
			magnitude = valueScale <= scale ? magnitude * BigInteger.Pow(10, scale - valueScale) : magnitude / BigInteger.Pow(10, valueScale - scale);
			byte[] bytes = new byte[size - 1];
			magnitude.ToByteArray(true).AsSpan(0, Math.Min(size - 1, magnitude.GetByteCount(true))).CopyTo(bytes);
			w.Write((byte)size);
			w.Write((byte)(d < 0 ? 0 : 1));
			w.Write(bytes);
		} else if (value is DateTime t) {
			w.Write((byte)8);
			w.Write((t.Date - SqlEpoch).Days);
			// A time within the last 1/600 second of a day is held at the day's final tick,
			// whereas SQL Server rounds it up to midnight of the next day.
			w.Write((uint)Math.Min(300 * 86400 - 1, Math.Round(t.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0))));
		} else {
			byte[] bytes = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
			w.Write((ushort)bytes.Length);
			w.Write(bytes);
		}
	}
}
