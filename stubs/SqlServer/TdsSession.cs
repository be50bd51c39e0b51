// Stand-in for SQL Server (see Program.cs): one client connection. It answers PRELOGIN without
// encryption, accepts any LOGIN7, and runs SQL batches and sp_executesql RPC calls on PostgreSQL,
// returning each result set, the row counts, and PostgreSQL's errors as TDS tokens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn
{
    class TdsSession
    {
        const byte SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12, TabularResult = 0x04;
        const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        const ushort DoneFinal = 0x00, DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        const ushort ExecuteSqlProcId = 10;
        const int PacketSize = 4096;
        // Latin1_General_CI_AS, the collation given for every nvarchar column.
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        // A bare stored-procedure call, `name` or `name 'a','b',...`, as the library sends them; a
        // statement that begins with a SQL keyword, such as `SELECT 'x'`, is none.
        static readonly Regex ProcedureCall = new Regex(@"^\s*(?!(?i:select|values|print|begin|commit|rollback)\b)(\w+)((?:\s+'(?:[^']|'')*'(?:\s*,\s*'(?:[^']|'')*')*)?)\s*;?\s*$", RegexOptions.Singleline);

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly NpgsqlConnection connection;
        byte packetId;

        public TdsSession(TcpClient client, string postgres)
        {
            this.client = client;
            stream = client.GetStream();
            connection = new NpgsqlConnection(postgres);
        }

        public void Run()
        {
            try
            {
                using (client)
                using (connection)
                {
                    byte type;
                    byte[] message;
                    while (ReadMessage(out type, out message))
                    {
                        switch (type)
                        {
                            case PreLogin: Send(PreLoginResponse()); break;
                            // Login names, passwords and the requested database are not checked in
                            // this stub, and the Npgsql connection string alone sets the database
                            // and user. SQL Server authenticates the login and opens the database
                            // it names.
                            case Login7: connection.Open(); Send(LoginResponse(message)); break;
                            case SqlBatch: Send(Execute(BatchText(message), null)); break;
                            case Rpc: Send(RpcCall(message)); break;
                            // Each request runs to completion before the next message is read, so
                            // this stub only acknowledges the attention. SQL Server cancels the
                            // request that is still running and then acknowledges.
                            case Attention: Send(DoneToken(Done, DoneAttention, 0)); break;
                            default: Send(ErrorResponse(Done, "Packet type 0x" + type.ToString("X2") + " is not supported")); break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
        }

        // A message is one or more packets; the last has status bit 0x01 (end of message).
        bool ReadMessage(out byte type, out byte[] message)
        {
            MemoryStream body = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            message = null;
            do
            {
                if (!ReadExactly(header)) return false;
                type = header[0];
                byte[] data = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(data)) return false;
                body.Write(data, 0, data.Length);
            } while ((header[1] & 0x01) == 0);
            message = body.ToArray();
            return true;
        }

        bool ReadExactly(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
            return true;
        }

        void Send(byte[] payload)
        {
            int offset = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + length == payload.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                // Bytes 4 and 5 (SPID) and byte 7 (window) stay zero in this stub, while SQL
                // Server puts its session id in the SPID bytes.
                packet[6] = ++packetId;
                Buffer.BlockCopy(payload, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            } while (offset < payload.Length);
        }

        static byte[] PreLoginResponse()
        {
            // Options VERSION, ENCRYPTION (NOT_SUP), INSTOPT and MARS, then their data.
            byte[][] data = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            MemoryStream ms = new MemoryStream();
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                ms.Write(new byte[] { tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)data[i].Length }, 0, 5);
                offset += data[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (byte[] d in data) ms.Write(d, 0, d.Length);
            return ms.ToArray();
        }

        static byte[] LoginResponse(byte[] login)
        {
            // LOGIN7 keeps the database name's offset and length (in characters) at bytes 68 and 70.
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);

            // The database that LOGIN7 asks for is reported as current without being checked. SQL
            // Server switches to that database, or fails the login if it does not exist.
            EnvChange(w, 1, BVarChar(database), BVarChar("master"));
            EnvChange(w, 7, BVarByte(Collation), BVarByte(new byte[0]));
            // The packet size is always reported as 4096, whatever LOGIN7 requested. SQL Server
            // normally accepts the size the client asks for.
            EnvChange(w, 4, BVarChar(PacketSize.ToString()), BVarChar(PacketSize.ToString()));

            byte[] name = BVarChar("SQL Server stand-in");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + name.Length + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.Write(name);
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            w.Write(DoneToken(Done, DoneFinal, 0));
            return ms.ToArray();
        }

        static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        static byte[] BVarChar(string s)
        {
            byte[] b = new byte[1 + s.Length * 2];
            b[0] = (byte)s.Length;
            Encoding.Unicode.GetBytes(s, 0, s.Length, b, 1);
            return b;
        }

        static byte[] BVarByte(byte[] value)
        {
            byte[] b = new byte[1 + value.Length];
            b[0] = (byte)value.Length;
            value.CopyTo(b, 1);
            return b;
        }

        static byte[] DoneToken(byte token, ushort status, long rowCount)
        {
            byte[] b = new byte[13];
            b[0] = token;
            BitConverter.GetBytes(status).CopyTo(b, 1);
            BitConverter.GetBytes(rowCount).CopyTo(b, 5);
            return b;
        }

        // Requests from TDS 7.2 on start with ALL_HEADERS, whose first DWORD is its whole length.
        static string BatchText(byte[] message)
        {
            int start = BitConverter.ToInt32(message, 0);
            return Encoding.Unicode.GetString(message, start, message.Length - start);
        }

        byte[] RpcCall(byte[] message)
        {
            int pos = BitConverter.ToInt32(message, 0);
            ushort nameLength = BitConverter.ToUInt16(message, pos);
            pos += 2;
            string procedure = "";
            if (nameLength == 0xFFFF)
            {
                procedure = BitConverter.ToUInt16(message, pos) == ExecuteSqlProcId ? "sp_executesql" : "";
                pos += 2;
            }
            else
            {
                procedure = Encoding.Unicode.GetString(message, pos, nameLength * 2);
                pos += nameLength * 2;
            }
            pos += 2; // option flags
            // SQL Server runs any stored procedure called by RPC, while this stub answers every
            // procedure other than sp_executesql with an error.
            if (!string.Equals(procedure, "sp_executesql", StringComparison.OrdinalIgnoreCase))
                return ErrorResponse(DoneProc, "Only sp_executesql is supported as an RPC call");

            // sp_executesql takes the statement, the parameters' declarations, then the parameters.
            string statement = null;
            List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
            try
            {
                for (int i = 0; pos < message.Length; i++)
                {
                    string name = Encoding.Unicode.GetString(message, pos + 1, message[pos] * 2);
                    pos += 1 + message[pos] * 2 + 1; // name, status flags
                    NpgsqlParameter parameter = ReadParameter(message, ref pos);
                    if (i == 0) statement = (string)parameter.Value;
                    else if (i > 1)
                    {
                        parameter.ParameterName = name;
                        parameters.Add(parameter);
                    }
                }
            }
            catch (NotSupportedException ex)
            {
                return ErrorResponse(DoneProc, ex.Message);
            }
            return Execute(statement, parameters);
        }

        // Reads TYPE_INFO and the value, for the types SqlClient sends for int, long, bool, double and
        // string values.
        static NpgsqlParameter ReadParameter(byte[] m, ref int pos)
        {
            byte type = m[pos++];
            NpgsqlParameter p = new NpgsqlParameter();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                case 0x6D: // FLTN
                    {
                        int size = m[pos++];
                        int length = m[pos++];
                        p.NpgsqlDbType = type == 0x68 ? NpgsqlDbType.Boolean
                            : type == 0x6D ? (size == 4 ? NpgsqlDbType.Real : NpgsqlDbType.Double)
                            : size == 8 ? NpgsqlDbType.Bigint : size == 4 ? NpgsqlDbType.Integer : NpgsqlDbType.Smallint;
                        object value = DBNull.Value;
                        if (length == 1) value = type == 0x68 ? (object)(m[pos] != 0) : (short)m[pos];
                        else if (length == 2) value = BitConverter.ToInt16(m, pos);
                        else if (length == 4) value = type == 0x6D ? (object)BitConverter.ToSingle(m, pos) : BitConverter.ToInt32(m, pos);
                        else if (length == 8) value = type == 0x6D ? (object)BitConverter.ToDouble(m, pos) : BitConverter.ToInt64(m, pos);
                        p.Value = value;
                        pos += length;
                        return p;
                    }
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                    {
                        ushort size = BitConverter.ToUInt16(m, pos);
                        pos += 2 + Collation.Length;
                        p.NpgsqlDbType = NpgsqlDbType.Text;
                        p.Value = DBNull.Value;
                        if (size != 0xFFFF)
                        {
                            ushort length = BitConverter.ToUInt16(m, pos);
                            pos += 2;
                            if (length == 0xFFFF) return p;
                            p.Value = Encoding.Unicode.GetString(m, pos, length);
                            pos += length;
                            return p;
                        }
                        // nvarchar(max) comes as PLP: the total length, then chunks up to a zero one.
                        ulong total = BitConverter.ToUInt64(m, pos);
                        pos += 8;
                        if (total == ulong.MaxValue) return p;
                        MemoryStream text = new MemoryStream();
                        for (int chunk; (chunk = BitConverter.ToInt32(m, pos)) != 0; pos += chunk)
                        {
                            pos += 4;
                            text.Write(m, pos, chunk);
                        }
                        pos += 4;
                        p.Value = Encoding.Unicode.GetString(text.ToArray());
                        return p;
                    }
                // SQL Server accepts every TDS parameter type, while this stub rejects any type
                // other than these with a SqlClient error.
                default:
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported");
            }
        }

        // Runs the statements and writes every result set; parameters is null for a SQL batch.
        byte[] Execute(string sql, List<NpgsqlParameter> parameters)
        {
            bool rpc = parameters != null;
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            try
            {
                Match call = ProcedureCall.Match(sql);
                // A bare procedure call becomes a PostgreSQL function call with the quoted
                // arguments, so `name 'a','b'` runs as SELECT * FROM name('a','b'). SQL Server
                // would run the stored procedure itself.
                if (call.Success) sql = "SELECT * FROM " + call.Groups[1].Value + "(" + call.Groups[2].Value + ")";
                using (NpgsqlCommand command = new NpgsqlCommand(sql, connection))
                {
                    if (rpc) command.Parameters.AddRange(parameters.ToArray());
                    int affected;
                    using (NpgsqlDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount == 0) continue;
                            WriteColumns(w, reader);
                            long rows = 0;
                            for (; reader.Read(); rows++) WriteRow(w, reader);
                            w.Write(DoneToken(rpc ? DoneInProc : Done, DoneMore | DoneCount, rows));
                        } while (reader.NextResult());
                        affected = reader.RecordsAffected;
                    }
                    ushort status = affected >= 0 ? DoneCount : DoneFinal;
                    // SQL Server returns the procedure's own return value, while this stub always
                    // returns 0.
                    if (rpc) w.Write(new byte[] { 0x79, 0, 0, 0, 0 }); // RETURNSTATUS 0
                    w.Write(DoneToken(rpc ? DoneProc : Done, status, Math.Max(affected, 0)));
                }
            }
            catch (Exception ex) when (ex is NpgsqlException || ex is InvalidOperationException || ex is NotSupportedException)
            {
                WriteError(w, ex.Message);
                w.Write(DoneToken(rpc ? DoneProc : Done, DoneError, 0));
            }
            return ms.ToArray();
        }

        static byte[] ErrorResponse(byte doneToken, string message)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            WriteError(w, message);
            w.Write(DoneToken(doneToken, DoneError, 0));
            return ms.ToArray();
        }

        // ERROR with class 16, which SqlClient raises as a SqlException.
        static void WriteError(BinaryWriter w, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            byte[] server = BVarChar("stand-in");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + server.Length + 1 + 4));
            // Every PostgreSQL error gets number 50000, state 1 and class 16 here, whereas SQL
            // Server sends each error's own number, state and severity.
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(text);
            w.Write(server);
            w.Write((byte)0);
            w.Write(1);
        }

        // Integers as INTN, booleans as BITN, floating point and numeric as FLTN(8), timestamps as
        // DATETIMN(8), everything else as nvarchar(max).
        static byte TdsType(Type t)
        {
            if (t == typeof(short) || t == typeof(int) || t == typeof(long)) return 0x26;
            if (t == typeof(bool)) return 0x68;
            // Decimal values go out as float here, which can lose precision, and any other type
            // goes out as nvarchar(max). SQL Server sends each column's declared type, such as
            // DECIMALN.
            if (t == typeof(float) || t == typeof(double) || t == typeof(decimal)) return 0x6D;
            if (t == typeof(DateTime)) return 0x6F;
            return 0xE7;
        }

        static void WriteColumns(BinaryWriter w, NpgsqlDataReader reader)
        {
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                Type t = reader.GetFieldType(i);
                w.Write(0u);             // user type
                // Every column is marked nullable here, whereas SQL Server marks only the columns
                // that allow nulls.
                w.Write((ushort)0x0001); // nullable
                byte type = TdsType(t);
                w.Write(type);
                if (type == 0xE7)
                {
                    w.Write((ushort)0xFFFF);
                    w.Write(Collation);
                }
                else w.Write((byte)(t == typeof(short) ? 2 : t == typeof(int) ? 4 : t == typeof(bool) ? 1 : 8));
                w.Write(BVarChar(reader.GetName(i)));
            }
        }

        static void WriteRow(BinaryWriter w, NpgsqlDataReader reader)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                Type t = reader.GetFieldType(i);
                byte type = TdsType(t);
                object value = reader.GetValue(i);
                if (value is DBNull)
                {
                    if (type == 0xE7) w.Write(ulong.MaxValue); else w.Write((byte)0);
                }
                else if (type == 0x26)
                {
                    if (t == typeof(short)) { w.Write((byte)2); w.Write((short)value); }
                    else if (t == typeof(int)) { w.Write((byte)4); w.Write((int)value); }
                    else { w.Write((byte)8); w.Write((long)value); }
                }
                else if (type == 0x68) { w.Write((byte)1); w.Write((bool)value); }
                else if (type == 0x6D) { w.Write((byte)8); w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture)); }
                else if (type == 0x6F)
                {
                    // Days since 1900-01-01, then 300ths of a second since midnight.
                    DateTime d = (DateTime)value;
                    w.Write((byte)8);
                    w.Write((d.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                }
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    w.Write((ulong)text.Length);
                    if (text.Length > 0)
                    {
                        w.Write(text.Length);
                        w.Write(text);
                    }
                    w.Write(0);
                }
            }
        }
    }
}
