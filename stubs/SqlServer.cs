// Stand-in for SQL Server, which can't be had here: a TDS 7.4 server on 127.0.0.1 that hands every statement it
// receives to SQLite (Mono.Data.Sqlite) on one database file, one SQLite connection per client connection.
// It speaks only what the service's calls make Mono's SqlClient send: prelogin, login, SQL batches,
// sp_executesql with binary parameters, and transaction begin / commit / rollback.
// Usage: mono SqlServer.exe <port> <database file>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

class SqlServer
{
    static string database;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    static void Main(string[] args)
    {
        database = args[1];
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)).Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using (client)
        using (var db = new SqliteConnection("Data Source=" + database))
        {
            db.Open();
            Stream net = client.GetStream();
            byte type;
            byte[] message;
            try
            {
                while ((message = Receive(net, out type)) != null)
                {
                    var reply = new BinaryWriter(new MemoryStream());
                    try
                    {
                        Answer(db, type, message, reply);
                    }
                    catch (Exception ex)
                    {
                        reply.BaseStream.SetLength(0);
                        Error(reply, ex.Message);
                    }
                    Send(net, ((MemoryStream)reply.BaseStream).ToArray());
                }
            }
            catch (IOException)
            {
            }
        }
    }

    static void Answer(SqliteConnection db, byte type, byte[] message, BinaryWriter reply)
    {
        int headers = type == 0x12 || type == 0x10 ? 0 : BitConverter.ToInt32(message, 0);
        switch (type)
        {
            case 0x12: // prelogin: version, and encryption not supported
                reply.Write(new byte[] { 0, 0, 0x0B, 0, 6, 1, 0, 0x11, 0, 1, 0xFF, 0x10, 0, 0x10, 0, 0, 0, 2 });
                break;
            // Any login is accepted without checking its user, password or requested database,
            // unlike SQL Server.
            case 0x10: // login: collation, login acknowledgement
                reply.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
                reply.Write(Collation);
                reply.Write((byte)0);
                reply.Write((byte)0xAD);
                reply.Write((ushort)(10 + 2 * "SqlServer".Length));
                reply.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                BVarChar(reply, "SqlServer");
                reply.Write(new byte[] { 1, 0, 0, 0 });
                Done(reply, 0, 0);
                break;
            case 0x01: // SQL batch
                // The batch text runs as SQLite SQL, so T-SQL syntax that SQLite lacks fails here.
                Execute(db, Encoding.Unicode.GetString(message, headers, message.Length - headers), new Dictionary<string, object>(), reply);
                break;
            case 0x03: // RPC sp_executesql: statement, declarations, then the parameters
                // The six bytes before the parameters are skipped without checking which procedure
                // was called, so every RPC runs as sp_executesql. The unnamed declarations
                // parameter is dropped because the statement, which is also unnamed, came first.
                var r = new BinaryReader(new MemoryStream(message, headers + 6, message.Length - headers - 6));
                var values = new Dictionary<string, object>();
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
                    r.ReadByte();
                    object value = Value(r);
                    if (!values.ContainsKey(name))
                        values[name] = value;
                }
                var statement = (string)values[""];
                values.Remove("");
                Execute(db, statement, values, reply);
                break;
            case 0x0E: // transaction manager request
                ushort request = BitConverter.ToUInt16(message, headers);
                // Only begin (5) and commit (7) are told apart, and any other request runs
                // ROLLBACK. A begin's isolation level and transaction name are ignored.
                new SqliteCommand(request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK", db).ExecuteNonQuery();
                if (request == 5)
                    reply.Write(new byte[] { 0xE3, 0x0B, 0, 8, 8, 1, 0, 0, 0, 0, 0, 0, 0, 0 });
                else
                    reply.Write(new byte[] { 0xE3, 3, 0, (byte)(request == 7 ? 9 : 0x0A), 0, 0 });
                Done(reply, 0, 0);
                break;
            default:
                throw new NotSupportedException("TDS message " + type);
        }
    }

    // A parameter's value after its type info: NVARCHAR, NTEXT, BINARY or VARBINARY(MAX).
    static object Value(BinaryReader r)
    {
        byte type = r.ReadByte();
        int length;
        switch (type)
        {
            case 0xE7:
                r.ReadBytes(2 + 5);
                length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            case 0x63:
                r.ReadBytes(4 + 5);
                return Encoding.Unicode.GetString(r.ReadBytes(r.ReadInt32()));
            case 0xAD:
                r.ReadUInt16();
                length = r.ReadUInt16();
                return length == 0xFFFF ? (object)DBNull.Value : r.ReadBytes(length);
            case 0xA5:
                r.ReadUInt16();
                if (r.ReadUInt64() == ulong.MaxValue)
                    return DBNull.Value;
                var chunks = new MemoryStream();
                while ((length = r.ReadInt32()) > 0)
                    chunks.Write(r.ReadBytes(length), 0, length);
                return chunks.ToArray();
            default:
                throw new NotSupportedException("TDS type " + type);
        }
    }

    static void Execute(SqliteConnection db, string sql, Dictionary<string, object> parameters, BinaryWriter reply)
    {
        using (var cmd = new SqliteCommand(sql, db))
        {
            foreach (var p in parameters)
                cmd.Parameters.Add(new SqliteParameter(p.Key, p.Value));
            using (SqliteDataReader rd = cmd.ExecuteReader())
            {
                do
                {
                    if (rd.FieldCount > 0)
                        ResultSet(rd, reply);
                } while (rd.NextResult());
                Done(reply, rd.RecordsAffected < 0 ? 0 : 0x10, Math.Max(rd.RecordsAffected, 0));
            }
        }
    }

    // Columns typed by their declared type, else by their first value: i integer, f real, s text, b blob.
    static void ResultSet(SqliteDataReader rd, BinaryWriter reply)
    {
        var kinds = new char[rd.FieldCount];
        for (int i = 0; i < kinds.Length; i++)
        {
            string declared = rd.GetDataTypeName(i).ToUpperInvariant();
            // Columns go out only as 8-byte integers, 8-byte floats, nvarchar(max) or
            // varbinary(max), unlike SQL Server, which reports each column's own type and size.
            kinds[i] = declared.Contains("INT") ? 'i' : declared.Contains("CHAR") || declared.Contains("TEXT") || declared.Contains("CLOB") ? 's'
                : declared.Contains("BLOB") || declared.Contains("BIN") ? 'b' : declared.Contains("REAL") || declared.Contains("FLOA") || declared.Contains("DOUB") ? 'f' : '?';
        }
        var rows = new List<object[]>();
        while (rd.Read())
        {
            var row = new object[kinds.Length];
            rd.GetValues(row);
            rows.Add(row);
            for (int i = 0; i < kinds.Length; i++)
                if (kinds[i] == '?' && row[i] != DBNull.Value)
                    kinds[i] = row[i] is long || row[i] is int ? 'i' : row[i] is double ? 'f' : row[i] is byte[] ? 'b' : 's';
        }
        reply.Write((byte)0x81);
        reply.Write((ushort)kinds.Length);
        for (int i = 0; i < kinds.Length; i++)
        {
            reply.Write(0);
            reply.Write((ushort)1);
            if (kinds[i] == 'i' || kinds[i] == 'f')
                reply.Write(new byte[] { (byte)(kinds[i] == 'i' ? 0x26 : 0x6D), 8 });
            else
                reply.Write(new byte[] { (byte)(kinds[i] == 'b' ? 0xA5 : 0xE7), 0xFF, 0xFF });
            if (kinds[i] == 's' || kinds[i] == '?')
                reply.Write(Collation);
            BVarChar(reply, rd.GetName(i));
        }
        foreach (object[] row in rows)
        {
            reply.Write((byte)0xD1);
            for (int i = 0; i < kinds.Length; i++)
            {
                object v = row[i];
                if (kinds[i] == 'i' || kinds[i] == 'f')
                {
                    reply.Write((byte)(v == DBNull.Value ? 0 : 8));
                    if (v != DBNull.Value && kinds[i] == 'i')
                        reply.Write(Convert.ToInt64(v));
                    else if (v != DBNull.Value)
                        reply.Write(Convert.ToDouble(v));
                }
                else if (v == DBNull.Value)
                    reply.Write(ulong.MaxValue);
                else
                {
                    byte[] data = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                    reply.Write((ulong)data.Length);
                    if (data.Length > 0)
                    {
                        reply.Write(data.Length);
                        reply.Write(data);
                    }
                    reply.Write(0);
                }
            }
        }
        Done(reply, 0x11, rows.Count);
    }

    static void Error(BinaryWriter reply, string message)
    {
        var token = new BinaryWriter(new MemoryStream());
        // Every error is sent as number 50000, state 1, severity 16, whatever failed, whereas SQL
        // Server sends each error's own number and severity.
        token.Write(50000);
        token.Write(new byte[] { 1, 16 });
        token.Write((ushort)message.Length);
        token.Write(Encoding.Unicode.GetBytes(message));
        BVarChar(token, "SqlServer");
        BVarChar(token, "");
        token.Write(1);
        byte[] bytes = ((MemoryStream)token.BaseStream).ToArray();
        reply.Write((byte)0xAA);
        reply.Write((ushort)bytes.Length);
        reply.Write(bytes);
        Done(reply, 2, 0);
    }

    static void Done(BinaryWriter reply, int status, long count)
    {
        reply.Write((byte)0xFD);
        reply.Write((ushort)status);
        reply.Write((ushort)0);
        reply.Write(count);
    }

    static void BVarChar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    static byte[] Receive(Stream net, out byte type)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        type = 0;
        do
        {
            if (!Read(net, header))
                return null;
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!Read(net, body))
                return null;
            message.Write(body, 0, body.Length);
            type = header[0];
        } while ((header[1] & 1) == 0);
        return message.ToArray();
    }

    static bool Read(Stream net, byte[] buffer)
    {
        for (int done = 0, n; done < buffer.Length; done += n)
            if ((n = net.Read(buffer, done, buffer.Length - done)) <= 0)
                return false;
        return true;
    }

    static void Send(Stream net, byte[] tokens)
    {
        byte id = 1;
        int offset = 0;
        do
        {
            // Packets are fixed at 4096 bytes, whatever packet size the client asked for at login.
            int n = Math.Min(4096 - 8, tokens.Length - offset);
            net.Write(new byte[] { 4, (byte)(offset + n == tokens.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 }, 0, 8);
            net.Write(tokens, offset, n);
            offset += n;
        } while (offset < tokens.Length);
    }
}
