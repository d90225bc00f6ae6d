// Stand-in for SQL Server: listens on 127.0.0.1 (port PRIDAREN_SQL_PORT, default 14330), speaks the part
// of TDS 7.4 that Microsoft.Data.SqlClient uses and runs what it receives on SQLite, one file per database
// in PRIDAREN_SQL_DATA (default ./sqldata).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static readonly bool Log = Environment.GetEnvironmentVariable("PRIDAREN_SQL_LOG") == "1";
        public static string DataFolder = Path.GetFullPath(Environment.GetEnvironmentVariable("PRIDAREN_SQL_DATA") ?? "sqldata");

        public static void Main()
        {
            Directory.CreateDirectory(DataFolder);
            int port = int.Parse(Environment.GetEnvironmentVariable("PRIDAREN_SQL_PORT") ?? "14330");
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{port}, data in {DataFolder}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using var stream = client.GetStream();
            Session session = null;
            try
            {
                while (true)
                {
                    var (type, message) = ReadMessage(stream);
                    if (message == null) return;
                    var reply = new TdsWriter();
                    switch (type)
                    {
                        case 0x12: // PRELOGIN: no encryption
                            reply.Bytes(0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02);
                            break;
                        case 0x10: // LOGIN7
                            // Any user name and password are accepted, and a database file that
                            // does not exist is created. SQL Server instead checks the login and
                            // refuses an unknown database.
                            session = new Session(ReadLoginString(message, 40), ReadLoginString(message, 68));
                            reply.LoginAck(session.Database);
                            break;
                        case 0x01: // SQL batch
                            int headers = BitConverter.ToInt32(message, 0);
                            session.Notify = ReadNotification(message);
                            session.Run(Encoding.Unicode.GetString(message, headers, message.Length - headers), null, reply, null);
                            break;
                        case 0x03: // RPC
                            var rpc = new RpcReader(message);
                            session.Notify = ReadNotification(message);
                            session.Run(rpc.Statement, rpc.Parameters, reply, rpc.Outputs);
                            break;
                        case 0x0E: // transaction manager: begin, commit, rollback (statements are not held back)
                            int request = BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0));
                            // Every statement is already committed, so a rollback leaves its
                            // changes in place.
                            reply.Transaction(request == 5 ? 8 : request == 7 ? 9 : 10);
                            reply.Done(0, 0, 0);
                            break;
                        case 0x06: // attention
                            reply.Done(0x20, 0, 0);
                            break;
                        default:
                            reply.Done(0, 0, 0);
                            break;
                    }
                    Send(stream, reply.ToArray());
                }
            }
            catch (IOException) { }
            finally
            {
                session?.Dispose();
                client.Close();
            }
        }

        /// <summary>
        /// The query notification header of ALL_HEADERS: the id to send back and the service to send it to.
        /// </summary>
        private static (string Id, string Service)? ReadNotification(byte[] m)
        {
            int end = BitConverter.ToInt32(m, 0);
            for (int at = 4; at < end; at += BitConverter.ToInt32(m, at))
            {
                if (BitConverter.ToUInt16(m, at + 4) != 1) continue;
                int idLength = BitConverter.ToUInt16(m, at + 6);
                string id = Encoding.Unicode.GetString(m, at + 8, idLength);
                string deployment = Encoding.Unicode.GetString(m, at + 10 + idLength, BitConverter.ToUInt16(m, at + 8 + idLength));
                // Service="name";Local Database="database"
                var service = System.Text.RegularExpressions.Regex.Match(deployment, "service=\"?([^\";]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups[1].Value;
                return (id, service);
            }
            return null;
        }

        private static string ReadLoginString(byte[] login, int at)
        {
            int offset = BitConverter.ToUInt16(login, at), length = BitConverter.ToUInt16(login, at + 2);
            return Encoding.Unicode.GetString(login, offset, length * 2);
        }

        private static (byte, byte[]) ReadMessage(NetworkStream stream)
        {
            var body = new MemoryStream();
            var header = new byte[8];
            byte type = 0;
            while (true)
            {
                if (!ReadExactly(stream, header)) return (0, null);
                type = header[0];
                var data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, data)) return (0, null);
                body.Write(data);
                if ((header[1] & 1) != 0) return (type, body.ToArray());
            }
        }

        private static bool ReadExactly(NetworkStream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        private static void Send(NetworkStream stream, byte[] message)
        {
            const int size = 4096 - 8;
            byte id = 1;
            for (int at = 0; at == 0 || at < message.Length; at += size)
            {
                int n = Math.Min(size, message.Length - at);
                bool last = at + n >= message.Length;
                // Every packet carries the same fixed SPID, whereas SQL Server gives each session
                // its own.
                stream.Write([0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0x33, id++, 0]);
                stream.Write(message, at, n);
            }
        }
    }

    /// <summary>
    /// The parameters of an sp_executesql call.
    /// </summary>
    public class RpcReader
    {
        private readonly byte[] b;
        private int at;
        public string Statement;
        public Dictionary<string, object> Parameters = new(StringComparer.OrdinalIgnoreCase);
        public List<(int Ordinal, string Name)> Outputs = new();

        public RpcReader(byte[] message)
        {
            b = message;
            at = BitConverter.ToInt32(b, 0);
            // The procedure name or id is skipped, so every RPC is read as sp_executesql: the
            // first parameter is the statement, the second is dropped and the rest are bound by
            // name. SQL Server would run whichever procedure was named.
            at += BitConverter.ToUInt16(b, at) == 0xFFFF ? 4 : 2 + 2 * BitConverter.ToUInt16(b, at);
            at += 2;
            var values = new List<(string, object)>();
            while (at < b.Length)
            {
                string name = Encoding.Unicode.GetString(b, at + 1, b[at] * 2);
                at += 1 + b[at] * 2 + 1;
                if ((b[at - 1] & 1) != 0) Outputs.Add((values.Count, name));
                values.Add((name, ReadValue()));
            }
            Statement = (string)values[0].Item2;
            foreach (var (name, value) in values.Skip(2)) Parameters[name] = value;
        }

        private object ReadValue()
        {
            byte type = b[at++];
            switch (type)
            {
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    {
                        int max = BitConverter.ToUInt16(b, at);
                        at += 2 + (type == 0xA5 || type == 0xAD ? 0 : 5);
                        byte[] data = max == 0xFFFF ? ReadPlp() : ReadShortBytes();
                        if (data == null) return DBNull.Value;
                        if (type == 0xA5 || type == 0xAD) return data;
                        // For the single-byte text types the collation bytes are skipped and the
                        // text is read as Latin-1, whereas SQL Server decodes it by that
                        // collation's code page.
                        return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
                    }
                case 0x6A: case 0x6C:
                    {
                        byte scale = b[at + 2];
                        at += 3;
                        int len = b[at++];
                        if (len == 0) return DBNull.Value;
                        var magnitude = new System.Numerics.BigInteger(b.AsSpan(at + 1, len - 1), true);
                        decimal value = (decimal)magnitude / (decimal)Math.Pow(10, scale);
                        if (b[at] == 0) value = -value;
                        at += len;
                        return value;
                    }
                default:
                    {
                        at++; // max length
                        int len = b[at++];
                        var v = b.AsSpan(at, len);
                        at += len;
                        if (len == 0) return DBNull.Value;
                        // Any type code not listed below throws, while SQL Server accepts many
                        // more parameter types.
                        return type switch
                        {
                            0x26 => len switch { 1 => (long)v[0], 2 => BitConverter.ToInt16(v), 4 => BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) },
                            0x68 => v[0] != 0,
                            0x6D => len == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v),
                            0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v[4..]) * 10 / 3.0)),
                            0x24 => new Guid(v),
                            _ => throw new NotSupportedException($"type 0x{type:X2}")
                        };
                    }
            }
        }

        private byte[] ReadShortBytes()
        {
            int len = BitConverter.ToUInt16(b, at);
            at += 2;
            if (len == 0xFFFF) return null;
            at += len;
            return b[(at - len)..at];
        }

        private byte[] ReadPlp()
        {
            ulong total = BitConverter.ToUInt64(b, at);
            at += 8;
            if (total == ulong.MaxValue) return null;
            var data = new MemoryStream();
            for (int chunk; (chunk = BitConverter.ToInt32(b, at)) != 0; at += chunk)
            {
                at += 4;
                data.Write(b, at, chunk);
            }
            at += 4;
            return data.ToArray();
        }
    }
}
