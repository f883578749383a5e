// Stand-in for SQL Server used by the example and the tests: the TDS side. It accepts any SQL
// login without encryption, decodes SQL batches and RPC calls, hands them to SqlEngine and writes
// the results back as TDS tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public static class TdsServer
    {
        private const int PacketSize = 4096;
        private static int s_connections;

        /// <summary>
        /// Listens on 127.0.0.1:port (0 picks a free port) with a fresh in-memory database and
        /// returns the port.
        /// </summary>
        public static int Start(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            var engine = new SqlEngine();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    int id = Interlocked.Increment(ref s_connections);
                    new Thread(() => Serve(client, engine, id)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static void Serve(TcpClient client, SqlEngine engine, int id)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    byte[] payload;
                    while ((payload = ReadMessage(stream, out byte type)) != null)
                    {
                        var reply = new Reply();
                        switch (type)
                        {
                            case 0x12:
                                Log(id, "PRELOGIN");
                                // The reply marks encryption as not supported, and the login that
                                // follows is never checked, while SQL Server checks the
                                // credentials and fails a bad login with error 18456.
                                Send(stream, new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
                                continue;
                            case 0x10:
                                Login(payload, reply, id);
                                break;
                            case 0x01:
                                var text = Encoding.Unicode.GetString(payload, BitConverter.ToInt32(payload, 0), payload.Length - BitConverter.ToInt32(payload, 0));
                                Log(id, "SQL " + text);
                                Run(reply, 0xFD, () => engine.Execute(text, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)));
                                break;
                            case 0x03:
                                Rpc(payload, reply, engine, id);
                                break;
                            case 0x06:
                                reply.Done(0xFD, 0x0020, 0, 0);
                                break;
                            default:
                                Log(id, $"request type 0x{type:X2}");
                                reply.Done(0xFD, 0, 0, 0);
                                break;
                        }
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private static void Log(int id, string text)
        {
            text = text.Replace("\r", " ").Replace("\n", " ");
            Console.WriteLine($"[{id}] {(text.Length > 160 ? text.Substring(0, 160) + "..." : text)}");
        }

        #region Packets

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!ReadExactly(stream, header))
                    return null;
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, body))
                    return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < data.Length);
            stream.Flush();
        }

        #endregion

        #region Requests

        private static void Login(byte[] payload, Reply reply, int id)
        {
            int offset = BitConverter.ToUInt16(payload, 68), length = BitConverter.ToUInt16(payload, 70);
            // The requested database only appears in the ENVCHANGE reply and every connection uses
            // the one engine, while SQL Server fails the login when the database does not exist.
            var database = length > 0 ? Encoding.Unicode.GetString(payload, offset, length * 2) : "master";
            Log(id, "LOGIN7 " + database);
            var env = new Reply();
            env.Byte(0x01);
            env.BVarChar(database);
            env.BVarChar("master");
            reply.Byte(0xE3);
            reply.UShort(env.Length);
            reply.Bytes(env.ToArray());
            reply.Bytes(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05, 0x09, 0x04, 0xD0, 0x00, 0x34, 0x00 });
            var ack = new Reply();
            ack.Bytes(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("SQL Server stand-in");
            ack.Bytes(new byte[] { 16, 0, 0, 0 });
            reply.Byte(0xAD);
            reply.UShort(ack.Length);
            reply.Bytes(ack.ToArray());
            reply.Done(0xFD, 0, 0, 0);
        }

        /// <summary>
        /// A parameter sent with status 0x02 ("use the default", SqlClient's null value) is left
        /// out: sp_executesql refuses it with 8178, a procedure takes its default or refuses with 201.
        /// </summary>
        private static void Rpc(byte[] payload, Reply reply, SqlEngine engine, int id)
        {
            var rd = new TdsReader(payload, BitConverter.ToInt32(payload, 0));
            string procedure;
            if (rd.PeekUShort() == 0xFFFF)
            {
                rd.UShort();
                int procId = rd.UShort();
                // Only procedure id 10 is known, and any other id becomes a name that no procedure
                // has, while SQL Server also serves its other built-in ids such as sp_prepare.
                procedure = procId == 10 ? "sp_executesql" : "procid " + procId;
            }
            else
            {
                procedure = rd.String(rd.UShort());
            }
            rd.UShort();
            var values = new List<KeyValuePair<string, object>>();
            var defaults = new List<string>();
            while (!rd.End)
            {
                var name = rd.String(rd.Byte());
                // The output flag (0x01) of each parameter is ignored and no output values are
                // sent back, unlike SQL Server, which returns them in RETURNVALUE tokens.
                bool useDefault = (rd.Byte() & 0x02) != 0;
                var type = TypeInfo.Read(rd);
                var value = type.ReadValue(rd);
                if (useDefault)
                    defaults.Add(name);
                else
                    values.Add(new KeyValuePair<string, object>(name, value));
            }

            if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                var sql = (string)values[0].Value;
                Log(id, "RPC sp_executesql " + sql);
                Run(reply, 0xFE, () => defaults.Count > 0
                    ? throw new SqlError(8178, $"The parameterized query '({values[1].Value}){sql}' expects the parameter '{defaults[0]}', which was not supplied.")
                    : engine.Execute(sql, Parameters(values.Skip(2)), values.Count > 1 ? (string)values[1].Value : null));
            }
            else
            {
                Log(id, "RPC " + procedure);
                Run(reply, 0xFE, () => engine.ExecuteProcedure(procedure, Parameters(values)));
            }
        }

        private static Dictionary<string, object> Parameters(IEnumerable<KeyValuePair<string, object>> values)
        {
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in values)
                parameters[pair.Key.StartsWith("@") ? pair.Key : "@" + pair.Key] = pair.Value;
            return parameters;
        }

        /// <summary>
        /// Writes each result, then the closing DONE (0xFD) or DONEPROC (0xFE); a failure becomes
        /// an ERROR token, after which the connection stays usable.
        /// </summary>
        private static void Run(Reply reply, byte doneToken, Func<List<SqlResult>> execute)
        {
            List<SqlResult> results;
            try
            {
                results = execute();
            }
            catch (Exception ex)
            {
                var error = ex as SqlError ?? new SqlError(50000, ex.Message);
                Console.WriteLine("    error " + error.Number + ": " + error.Message);
                reply.Error(error.Number, error.Message);
                reply.Done(doneToken, 0x0002, 0, 0);
                return;
            }
            byte inner = doneToken == 0xFE ? (byte)0xFF : (byte)0xFD;
            for (int i = 0; i < results.Count; i++)
            {
                var result = results[i];
                bool last = i == results.Count - 1 && doneToken == 0xFD;
                ushort more = last ? (ushort)0 : (ushort)0x0001;
                if (result.Columns != null)
                {
                    reply.Rows(result);
                    reply.Done(inner, (ushort)(0x0010 | more), 0xC1, result.Rows.Count);
                }
                else
                {
                    reply.Done(inner, (ushort)((result.RecordsAffected >= 0 ? 0x0010 : 0) | more), 0, Math.Max(result.RecordsAffected, 0));
                }
            }
            if (doneToken == 0xFE)
            {
                reply.Byte(0x79);
                // The return status is always 0 here, while SQL Server sends the value given by
                // the procedure's RETURN statement.
                reply.Int(0);
                reply.Done(0xFE, 0, 0, 0);
            }
            else if (results.Count == 0)
            {
                reply.Done(0xFD, 0, 0, 0);
            }
        }

        #endregion

        #region Reply

        private class Reply
        {
            private readonly MemoryStream m_data = new MemoryStream();

            public int Length => (int)m_data.Length;

            public byte[] ToArray() => m_data.ToArray();

            public void Byte(byte value) => m_data.WriteByte(value);

            public void Bytes(byte[] value) => m_data.Write(value, 0, value.Length);

            public void UShort(int value) => Bytes(BitConverter.GetBytes((ushort)value));

            public void Int(int value) => Bytes(BitConverter.GetBytes(value));

            public void BVarChar(string value)
            {
                Byte((byte)value.Length);
                Bytes(Encoding.Unicode.GetBytes(value));
            }

            public void UsVarChar(string value)
            {
                UShort(value.Length);
                Bytes(Encoding.Unicode.GetBytes(value));
            }

            public void Done(byte token, ushort status, ushort command, long count)
            {
                Byte(token);
                UShort(status);
                UShort(command);
                Bytes(BitConverter.GetBytes(count));
            }

            public void Error(int number, string message)
            {
                var body = new Reply();
                body.Int(number);
                body.Byte(1);
                // Every error goes out with severity 16 and state 1, whatever its number, while
                // SQL Server sends each error's own severity and state.
                body.Byte(16);
                body.UsVarChar(message);
                body.BVarChar("SQL Server stand-in");
                body.BVarChar("");
                body.Int(1);
                Byte(0xAA);
                UShort(body.Length);
                Bytes(body.ToArray());
            }

            /// <summary>
            /// COLMETADATA and ROW tokens. Each column gets one type from its values: bigint,
            /// float, nvarchar(max) or varbinary(max); a column of mixed kinds is sent as text.
            /// </summary>
            public void Rows(SqlResult result)
            {
                var kinds = new char[result.Columns.Count];
                for (int c = 0; c < kinds.Length; c++)
                {
                    var present = result.Rows.Select(r => r[c]).Where(v => v != null && !(v is DBNull)).Select(v => v is long ? 'i' : v is double ? 'f' : v is byte[] ? 'b' : 's').Distinct().ToList();
                    // Columns are typed from their values rather than from declared types, and
                    // every column is marked nullable, unlike SQL Server, which sends each
                    // column's declared type; a column with no non-null values goes out as
                    // nvarchar(max).
                    kinds[c] = present.Count == 0 ? 's' : present.Count == 1 ? present[0] : present.All(k => k == 'i' || k == 'f') ? 'f' : 's';
                }
                Byte(0x81);
                UShort(kinds.Length);
                for (int c = 0; c < kinds.Length; c++)
                {
                    Int(0);
                    UShort(0x0001);
                    switch (kinds[c])
                    {
                        case 'i': Bytes(new byte[] { 0x26, 0x08 }); break;
                        case 'f': Bytes(new byte[] { 0x6D, 0x08 }); break;
                        case 'b': Bytes(new byte[] { 0xA5, 0xFF, 0xFF }); break;
                        default: Bytes(new byte[] { 0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34 }); break;
                    }
                    BVarChar(result.Columns[c]);
                }
                foreach (var row in result.Rows)
                {
                    Byte(0xD1);
                    for (int c = 0; c < kinds.Length; c++)
                    {
                        var value = row[c];
                        bool isNull = value == null || value is DBNull;
                        switch (kinds[c])
                        {
                            case 'i':
                            case 'f':
                                if (isNull)
                                {
                                    Byte(0);
                                    break;
                                }
                                Byte(8);
                                Bytes(kinds[c] == 'i' ? BitConverter.GetBytes((long)value) : BitConverter.GetBytes(Convert.ToDouble(value)));
                                break;
                            default:
                                Plp(isNull ? null : value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));
                                break;
                        }
                    }
                }
            }

            private void Plp(byte[] value)
            {
                if (value == null)
                {
                    Bytes(BitConverter.GetBytes(ulong.MaxValue));
                    return;
                }
                Bytes(BitConverter.GetBytes((ulong)value.Length));
                if (value.Length > 0)
                {
                    Int(value.Length);
                    Bytes(value);
                }
                Int(0);
            }
        }

        #endregion
    }

    /// <summary>
    /// A statement failure sent to the client as an ERROR token with this number and message.
    /// </summary>
    public class SqlError : Exception
    {
        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }

        public int Number { get; }
    }
}
