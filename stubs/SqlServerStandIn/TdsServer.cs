// Stand-in for SQL Server, not SQL Server: it speaks only the part of TDS 7.4 that Mono's SqlClient
// sends for AddressValidation.DataLayer, and hands storage and queries to SQLite. Each catalog is one
// SQLite file in the data folder, attached as the schema dbo. Run: mono SqlServerStandIn.exe [port] [folder]
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// Serves SQL Server's TDS protocol on a loopback port and runs the received statements on
    /// SQLite, with one thread per client. A client's LOGIN7 opens an in-memory SQLite connection
    /// with the catalog's file attached as dbo, and that connection serves every later request from
    /// the same client. Batches, transaction requests and sp_executesql calls go through Request to
    /// Execute. Each reply is built in memory and then sent in packets of the size the login asked
    /// for.
    /// </summary>
    public class TdsServer
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly TcpListener listener;
        readonly string folder;

        public TdsServer(int port, string folder)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.folder = folder;
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            var server = new TdsServer(args.Length > 0 ? int.Parse(args[0]) : 1433, args.Length > 1 ? args[1] : Path.GetTempPath());
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient client)
        {
            SqliteConnection db = null;
            int packetSize = 4096;
            using (client)
            using (var stream = client.GetStream())
            {
                byte type;
                byte[] data;
                while ((data = Receive(stream, out type)) != null)
                {
                    var output = new MemoryStream();
                    var w = new BinaryWriter(output);
                    if (type == 0x12)
                    {
                        // PRELOGIN: version 11.0, encryption not supported.
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0x0B, 0xB8, 0, 0, 2 });
                    }
                    else if (type == 0x10)
                    {
                        // LOGIN7, accepted: the catalog's database, packet size, collation, LOGINACK (TDS 7.4, version 11).
                        packetSize = BitConverter.ToInt32(data, 8);
                        string catalog = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
                        if (catalog.Length == 0) catalog = "master";
                        // No user name or password is checked here, unlike SQL Server, which
                        // rejects a failed login. ATTACH creates a missing file, so an unknown
                        // catalog opens as a new, empty database, where SQL Server would refuse
                        // the login.
                        db = new SqliteConnection("Data Source=:memory:");
                        db.Open();
                        var attach = new SqliteCommand("ATTACH DATABASE @file AS dbo", db);
                        attach.Parameters.AddWithValue("@file", Path.Combine(folder, catalog + ".db"));
                        attach.ExecuteNonQuery();
                        Env(w, 1, catalog);
                        Env(w, 4, packetSize.ToString());
                        Env(w, 7, Collation, false);
                        w.Write((byte)0xAD);
                        w.Write((ushort)(10 + 2 * 8));
                        w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                        VarChar(w, "Stand-in");
                        w.Write(new byte[] { 11, 0, 0x0B, 0xB8 });
                        Done(w, 0, 0);
                    }
                    else
                    {
                        Request(w, db, type, data);
                    }
                    Send(stream, output.ToArray(), packetSize);
                }
            }
            db?.Dispose();
        }

        static void Request(BinaryWriter w, SqliteConnection db, byte type, byte[] data)
        {
            int headers = BitConverter.ToInt32(data, 0);
            var r = new BinaryReader(new MemoryStream(data, headers, data.Length - headers));
            try
            {
                if (type == 0x01)
                {
                    Execute(w, db, Encoding.Unicode.GetString(data, headers, data.Length - headers), new List<KeyValuePair<string, object>>());
                }
                else if (type == 0x0E)
                {
                    // Transaction manager: 5 begin, 7 commit, 8 rollback.
                    int request = r.ReadUInt16();
                    byte[] descriptor = BitConverter.GetBytes(1L);
                    // The transaction descriptor is always 1. Any request other than 5 or 7 is run
                    // as a rollback.
                    new SqliteCommand(request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : "ROLLBACK", db).ExecuteNonQuery();
                    Env(w, (byte)(request == 5 ? 8 : request == 7 ? 9 : 10), descriptor, request != 5);
                    Done(w, 0, 0);
                }
                else if (type == 0x03)
                {
                    // sp_executesql: the statement, its declarations, then the named values.
                    if (r.ReadUInt16() == 0xFFFF) r.ReadUInt16(); else throw new NotSupportedException("Only sp_executesql is served.");
                    r.ReadUInt16();
                    var values = new List<KeyValuePair<string, object>>();
                    while (r.BaseStream.Position < r.BaseStream.Length)
                    {
                        string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                        r.ReadByte();
                        byte dataType = r.ReadByte();
                        object value;
                        if (dataType == 0xE7)
                        {
                            r.ReadBytes(7);
                            int length = r.ReadUInt16();
                            value = length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                        }
                        else if (dataType == 0x26 || dataType == 0x68)
                        {
                            r.ReadByte();
                            byte[] bytes = r.ReadBytes(r.ReadByte());
                            value = bytes.Length == 0 ? null : dataType == 0x68 ? bytes[0] : (object)BitConverter.ToInt32(bytes, 0);
                        }
                        else throw new NotSupportedException("Parameter type 0x" + dataType.ToString("X2") + " is not served.");
                        values.Add(new KeyValuePair<string, object>(name, value));
                    }
                    string sql = (string)values[0].Value;
                    values.RemoveRange(0, 2);
                    Execute(w, db, sql, values);
                }
            }
            catch (Exception e)
            {
                w.Write((byte)0xAA);
                w.Write((ushort)(14 + 2 * e.Message.Length));
                // Every failure is reported as error 50000 with severity 16 and the SQLite or .NET
                // message, not with SQL Server's own error numbers and texts.
                w.Write(50000);
                w.Write(new byte[] { 1, 16 });
                w.Write((ushort)e.Message.Length);
                w.Write(Encoding.Unicode.GetBytes(e.Message));
                w.Write(new byte[6]);
                Done(w, 2, 0);
            }
        }

        /// <summary>
        /// Runs T-SQL on SQLite, translating only what SQLite lacks, and writes each result set as
        /// COLMETADATA and ROW tokens typed from the column's declared type.
        /// </summary>
        static void Execute(BinaryWriter w, SqliteConnection db, string sql, List<KeyValuePair<string, object>> values)
        {
            sql = Regex.Replace(sql, @"\[int\]\s*IDENTITY\(1,1\)", "INTEGER");
            // An nvarchar(n) length is enforced by a CHECK constraint, so an overlong value fails
            // with SQLite's constraint message rather than SQL Server's truncation error.
            sql = Regex.Replace(sql, @"(\[\w+\])\s*\[nvarchar\]\s*\((\d+)\)", "$1 nvarchar($2) CHECK(length($1) <= $2)");
            sql = Regex.Replace(sql, @"CLUSTERED|WITH\s*\([^)]*\)|ON\s*\[PRIMARY\]", "");
            sql = sql.Replace("SELECT CONVERT(Int,SCOPE_IDENTITY())", ";SELECT last_insert_rowid()");
            using (var command = new SqliteCommand(sql, db))
            {
                foreach (var value in values) command.Parameters.AddWithValue(value.Key, value.Value ?? DBNull.Value);
                using (var reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0) continue;
                        // One TDS type a column: 0xE7 nvarchar, 0x68 bit, 0x26 int.
                        var types = new byte[reader.FieldCount];
                        w.Write((byte)0x81);
                        w.Write((ushort)types.Length);
                        for (int i = 0; i < types.Length; i++)
                        {
                            string declared = (reader.GetDataTypeName(i) ?? "").ToLowerInvariant();
                            // Only nvarchar, bit and int are told apart; any other declared type,
                            // or an expression column with none, is sent as int.
                            types[i] = (byte)(declared.Contains("char") ? 0xE7 : declared.Contains("bit") ? 0x68 : 0x26);
                            w.Write(0);
                            w.Write((ushort)1);
                            w.Write(types[i]);
                            if (types[i] == 0xE7)
                            {
                                Match size = Regex.Match(declared, @"\d+");
                                w.Write((ushort)(2 * (size.Success ? int.Parse(size.Value) : 4000)));
                                w.Write(Collation);
                            }
                            else w.Write((byte)(types[i] == 0x68 ? 1 : 4));
                            VarChar(w, reader.GetName(i));
                        }
                        long rows = 0;
                        for (; reader.Read(); rows++)
                        {
                            w.Write((byte)0xD1);
                            for (int i = 0; i < types.Length; i++)
                            {
                                object value = reader.GetValue(i);
                                if (types[i] == 0xE7)
                                {
                                    byte[] text = value is DBNull ? null : Encoding.Unicode.GetBytes(value.ToString());
                                    w.Write((ushort)(text?.Length ?? 0xFFFF));
                                    if (text != null) w.Write(text);
                                }
                                else if (value is DBNull) w.Write((byte)0);
                                else if (types[i] == 0x68) w.Write(new byte[] { 1, (byte)(Convert.ToInt64(value) != 0 ? 1 : 0) });
                                else
                                {
                                    w.Write((byte)4);
                                    w.Write(Convert.ToInt32(value));
                                }
                            }
                        }
                        Done(w, 0x11, rows);
                    } while (reader.NextResult());
                    Done(w, 0x10, Math.Max(0, reader.RecordsAffected));
                }
            }
        }

        static void VarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        static void Env(BinaryWriter w, byte type, string value)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + 2 * value.Length));
            w.Write(type);
            VarChar(w, value);
            w.Write((byte)0);
        }

        static void Env(BinaryWriter w, byte type, byte[] value, bool asOldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + value.Length));
            w.Write(type);
            if (asOldValue) w.Write((byte)0);
            w.Write((byte)value.Length);
            w.Write(value);
            if (!asOldValue) w.Write((byte)0);
        }

        static void Done(BinaryWriter w, ushort status, long rows)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        }

        static byte[] Receive(Stream stream, out byte type)
        {
            var data = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (!Fill(stream, header)) break;
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(stream, body)) break;
                data.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            type = header[0];
            return (header[1] & 1) == 0 ? null : data.ToArray();
        }

        static bool Fill(Stream stream, byte[] buffer)
        {
            for (int done = 0, read; done < buffer.Length; done += read)
                if ((read = stream.Read(buffer, done, buffer.Length - done)) <= 0) return false;
            return true;
        }

        static void Send(Stream stream, byte[] data, int packetSize)
        {
            int at = 0;
            for (byte id = 1; ; id++)
            {
                int length = Math.Min(packetSize - 8, data.Length - at);
                bool last = at + length == data.Length;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id, 0 }, 0, 8);
                stream.Write(data, at, length);
                at += length;
                if (last) break;
            }
        }
    }
}
