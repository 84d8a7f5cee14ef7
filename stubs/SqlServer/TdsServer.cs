// A stand-in for SQL Server, not SQL Server itself. It listens on 127.0.0.1 and speaks just enough
// of SQL Server's TDS protocol for System.Data.SqlClient to log in and run SQL batches and
// sp_executesql calls; every statement is handed to SQLite (Microsoft.Data.Sqlite), which does the
// work on one database file. No TLS, MARS, SSPI, transactions or output parameters, and only the
// parameter types that the table adapters send (int, nvarchar, datetime).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Stubs.SqlServer
{
    public sealed class TdsServer : IDisposable
    {
        const string Name = "SqlServer stand-in";
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly string connectionString;

        /// <summary>Starts listening on a free loopback port; every session works on databaseFile.</summary>
        public TdsServer(string databaseFile)
        {
            connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile, Pooling = false }.ToString();
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            _ = AcceptAsync();
        }

        public int Port { get; }

        public void Dispose() => listener.Stop();

        async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; } // the listener was stopped
                _ = Task.Run(() => Serve(client));
            }
        }

        // One TCP session: its own SQLite connection, one answer for each request message.
        void Serve(TcpClient client)
        {
            using (client)
            using (var db = new SqliteConnection(connectionString))
            {
                db.Open();
                db.CreateFunction("GETDATE", () => DateTime.Now);
                client.NoDelay = true;
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var (type, data) = ReadMessage(stream);
                        var answer = new MemoryStream();
                        var w = new BinaryWriter(answer);
                        switch (type)
                        {
                            case 0x12: PreLogin(w); break;
                            case 0x10: Login(w); break;
                            case 0x01: Batch(db, w, data); break;
                            case 0x03: Rpc(db, w, data); break;
                            default: continue;
                        }
                        WriteMessage(stream, answer.ToArray());
                    }
                }
                catch (IOException) { } // the client closed the session
            }
        }

        // A message is one or more packets (8-byte header); the last has the EOM bit in its status.
        static (byte, byte[]) ReadMessage(Stream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            } while ((header[1] & 0x01) == 0);
            return (header[0], message.ToArray());
        }

        static void WriteMessage(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packet = 1;
            do
            {
                int size = Math.Min(4096 - 8, data.Length - offset);
                byte status = (byte)(offset + size == data.Length ? 0x01 : 0x00);
                stream.Write(new byte[] { 0x04, status, (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packet++, 0 });
                stream.Write(data, offset, size);
                offset += size;
            } while (offset < data.Length);
        }

        // VERSION, ENCRYPTION (0x02: not supported, so no TLS), INSTOPT and MARS (off).
        static void PreLogin(BinaryWriter w)
        {
            w.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF });
            w.Write(new byte[] { 11, 0, 0, 0, 0, 0, 0x02, 0x00, 0x00 });
        }

        // Any login is taken: the collation ENVCHANGE, LOGINACK for TDS 7.4, DONE.
        static void Login(BinaryWriter w)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)8);
            w.Write(new byte[] { 7, 5 });
            w.Write(Collation);
            w.Write((byte)0);
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + Name.Length * 2 + 4));
            w.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(w, Name);
            w.Write(new byte[] { 11, 0, 0, 0 });
            Done(w, 0xFD, 0, 0, 0);
        }

        // SQL batch: ALL_HEADERS, then the statement text in UTF-16.
        static void Batch(SqliteConnection db, BinaryWriter w, byte[] data)
        {
            int start = BitConverter.ToInt32(data, 0);
            Execute(db, w, Encoding.Unicode.GetString(data, start, data.Length - start), new List<SqliteParameter>(), false);
        }

        // RPC: ALL_HEADERS, FFFF 0A00 (sp_executesql), option flags, then @stmt, @params and the
        // statement's own parameters, which keep their "@" names.
        static void Rpc(SqliteConnection db, BinaryWriter w, byte[] data)
        {
            var r = new BinaryReader(new MemoryStream(data));
            r.ReadBytes(r.ReadInt32() - 4);
            r.ReadBytes(6);
            var values = new List<SqliteParameter>();
            while (r.BaseStream.Position < data.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                values.Add(new SqliteParameter(name, ReadValue(r) ?? DBNull.Value));
            }
            Execute(db, w, (string)values[0].Value, values.Skip(2).ToList(), true);
        }

        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                    r.ReadByte();
                    switch (r.ReadByte())
                    {
                        case 0: return null;
                        case 1: return r.ReadByte();
                        case 2: return r.ReadInt16();
                        case 4: return r.ReadInt32();
                        default: return r.ReadInt64();
                    }
                case 0x6F: // DATETIMN: days since 1900-01-01, then 1/300 seconds
                    r.ReadByte();
                    if (r.ReadByte() == 0) return null;
                    return Epoch.AddDays(r.ReadInt32()).AddTicks(r.ReadUInt32() * TimeSpan.TicksPerSecond / 300);
                case 0xE7: // NVARCHAR: max length, collation, length (FFFF for NULL)
                    r.ReadBytes(7);
                    int length = r.ReadUInt16();
                    return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                case 0x63: // NTEXT: max length, collation, length (-1 for NULL)
                    r.ReadBytes(9);
                    int size = r.ReadInt32();
                    return size < 0 ? null : Encoding.Unicode.GetString(r.ReadBytes(size));
                default:
                    throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
        }

        // Runs the statements: each result set, then the rows changed, or an ERROR token that the
        // client throws as SqlException. A batch ends with DONE, an RPC with DONEINPROC and DONEPROC.
        static void Execute(SqliteConnection db, BinaryWriter w, string sql, List<SqliteParameter> parameters, bool rpc)
        {
            byte done = (byte)(rpc ? 0xFF : 0xFD);
            ushort status = 0;
            long changed = 0;
            try
            {
                using (var command = new SqliteCommand(sql, db))
                {
                    command.Parameters.AddRange(parameters);
                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                                Done(w, done, 0x11, 0xC1, WriteResult(w, reader));
                        } while (reader.NextResult());
                        if (reader.RecordsAffected >= 0)
                        {
                            status = 0x10;
                            changed = reader.RecordsAffected;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                byte[] text = Encoding.Unicode.GetBytes(e.Message);
                w.Write((byte)0xAA);
                w.Write((ushort)(14 + text.Length));
                w.Write(50000);
                w.Write(new byte[] { 1, 16 });
                w.Write((ushort)(text.Length / 2));
                w.Write(text);
                w.Write(new byte[] { 0, 0 });
                w.Write(1);
                status = 0x02;
            }
            if (rpc)
            {
                Done(w, 0xFF, (ushort)(status | 0x01), 0, changed);
                Done(w, 0xFE, (ushort)(status & 0x02), 0, 0);
            }
            else
                Done(w, 0xFD, status, 0, changed);
        }

        // COLMETADATA and the ROW tokens of one result set; the column types are chosen from the
        // declared types and the values, so the rows are read first.
        static long WriteResult(BinaryWriter w, SqliteDataReader reader)
        {
            int count = reader.FieldCount;
            var declared = Enumerable.Range(0, count).Select(i => reader.GetDataTypeName(i).ToUpperInvariant()).ToArray();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[count];
                reader.GetValues(row);
                rows.Add(row);
            }
            var kinds = new char[count];
            w.Write((byte)0x81);
            w.Write((ushort)count);
            for (int i = 0; i < count; i++)
            {
                var values = rows.Select(row => row[i]).Where(v => !(v is DBNull)).ToList();
                if (declared[i].Contains("DATE"))
                    kinds[i] = 'd';
                else if (declared[i].Contains("INT") || values.Count > 0 && values.All(v => v is long))
                    kinds[i] = values.All(v => v is long l && l == (int)l) ? 'i' : 'l';
                else
                    kinds[i] = 's';
                w.Write(0);
                w.Write((ushort)0x0001);
                if (kinds[i] == 's')
                {
                    w.Write((byte)0xE7);
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                else
                    w.Write(new byte[] { (byte)(kinds[i] == 'd' ? 0x6F : 0x26), (byte)(kinds[i] == 'i' ? 4 : 8) });
                WriteBVarChar(w, reader.GetName(i));
            }
            foreach (var row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < count; i++)
                {
                    object v = row[i];
                    if (v is DBNull)
                        w.Write(kinds[i] == 's' ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
                    else if (kinds[i] == 'd')
                    {
                        var t = Convert.ToDateTime(v, CultureInfo.InvariantCulture);
                        w.Write((byte)8);
                        w.Write((t.Date - Epoch).Days);
                        w.Write((uint)(t.TimeOfDay.Ticks * 300 / TimeSpan.TicksPerSecond));
                    }
                    else if (kinds[i] == 'i')
                    {
                        w.Write((byte)4);
                        w.Write(Convert.ToInt32(v));
                    }
                    else if (kinds[i] == 'l')
                    {
                        w.Write((byte)8);
                        w.Write(Convert.ToInt64(v));
                    }
                    else
                    {
                        byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                }
            }
            return rows.Count;
        }

        static void Done(BinaryWriter w, byte token, ushort status, ushort command, long rows)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
        }

        static void WriteBVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
