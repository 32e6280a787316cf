// Stand-in for SQL Server: speaks the part of TDS that System.Data.SqlClient and Entity Framework 6 use,
// on 127.0.0.1, and runs what it receives on one in-memory SQLite database per database name.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SqlServer
{
    /// <summary>
    /// Any login opens or creates the in-memory database named in it, without checking the user or
    /// password, whereas SQL Server checks them and refuses a database that does not exist.
    /// </summary>
    public class Server
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static readonly byte[] Transaction = BitConverter.GetBytes(1L);

        private readonly TcpListener listener;

        private readonly Dictionary<string, SqliteConnection> databases = new Dictionary<string, SqliteConnection>();

        /// <param name="port">The loopback port to serve on; 0 takes a free one.</param>
        public Server(int port)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
        }

        public int Port => ((IPEndPoint)this.listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            var server = new Server(int.Parse(args[0]));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + server.Port);
            server.Serve().Wait();
        }

        public async Task Serve()
        {
            while (true)
            {
                var client = await this.listener.AcceptTcpClientAsync();
                _ = Task.Run(() => this.Session(client.GetStream()));
            }
        }

        private void Session(NetworkStream stream)
        {
            using (stream)
            {
                SqliteConnection database = null;
                var header = new byte[8];

                while (true)
                {
                    var request = new MemoryStream();
                    do
                    {
                        stream.ReadExactly(header);
                        var body = new byte[(header[2] << 8 | header[3]) - 8];
                        stream.ReadExactly(body);
                        request.Write(body);
                    }
                    while ((header[1] & 1) == 0);

                    var message = request.ToArray();
                    var reader = new BinaryReader(new MemoryStream(message));
                    var reply = new MemoryStream();
                    if (header[0] == 0x12)
                    {
                        // PRELOGIN: version 11.0, encryption not supported
                        reply.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
                    }
                    else if (header[0] == 0x10)
                    {
                        // LOGIN7: the database name's offset and length are at bytes 68 to 71
                        var name = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), BitConverter.ToUInt16(message, 70) * 2);
                        database = this.Open(name);
                        reply.Write(Token(0xE3, Bytes((byte)1, name, "")));
                        reply.Write(Token(0xE3, Bytes((byte)7, (byte)5, Collation, (byte)0)));
                        reply.Write(Token(0xE3, Bytes((byte)4, "4096", "4096")));
                        reply.Write(Token(0xAD, Bytes((byte)1, new byte[] { 0x74, 0, 0, 4 }, "SqlServer", new byte[] { 11, 0, 0, 0 })));
                        reply.Write(Done(0, -1));
                    }
                    else
                    {
                        // after ALL_HEADERS: a SQL batch's text, an RPC call of sp_executesql, or a transaction request
                        reader.ReadBytes(reader.ReadInt32() - 4);
                        if (header[0] == 1)
                        {
                            Execute(database, Encoding.Unicode.GetString(reader.ReadBytes(message.Length)), [], reply);
                        }
                        else if (header[0] == 3)
                        {
                            reader.ReadBytes(6);
                            var parameters = ReadParameters(reader);
                            Execute(database, (string)parameters[0].Value, parameters.Skip(2), reply);
                        }
                        else
                        {
                            // 5 begin, 7 commit, 8 rollback
                            var transaction = reader.ReadUInt16();
                            // Every session logged into the same name shares one SQLite
                            // connection, so a BEGIN from one session also covers statements from
                            // the others, unlike SQL Server, where a transaction belongs to its
                            // own connection.
                            Execute(database, transaction == 5 ? "BEGIN" : transaction == 7 ? "COMMIT" : "ROLLBACK", [], new MemoryStream());
                            reply.Write(Token(0xE3, transaction == 5 ? Bytes((byte)8, (byte)8, Transaction, (byte)0) : Bytes((byte)(transaction + 2), (byte)0, (byte)8, Transaction)));
                            reply.Write(Done(0, -1));
                        }
                    }

                    Send(stream, reply.ToArray());
                }
            }
        }

        private SqliteConnection Open(string name)
        {
            lock (this.databases)
            {
                if (!this.databases.TryGetValue(name, out var database))
                {
                    database = new SqliteConnection("Data Source=:memory:");
                    database.Open();
                    // Returns the same value for every property name, unlike SQL Server's
                    // SERVERPROPERTY, which gives a value that depends on the property.
                    database.CreateFunction("serverproperty", (string property) => 3);
                    this.databases.Add(name, database);
                }

                return database;
            }
        }

        /// <summary>Reads sp_executesql's parameters: @stmt, @params, then the values (int, nvarchar, nvarchar(max)).</summary>
        private static List<(string Name, object Value)> ReadParameters(BinaryReader reader)
        {
            var parameters = new List<(string Name, object Value)>();

            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                object value = DBNull.Value;

                reader.ReadByte();
                if (reader.ReadByte() == 0x26)
                {
                    reader.ReadByte();
                    if (reader.ReadByte() == 4)
                    {
                        value = reader.ReadInt32();
                    }
                }
                else
                {
                    // nvarchar: its maximum length (all ones for max) and collation, then a length (all ones for null),
                    // and for max the text in chunks, each with its length, a zero length last
                    var max = reader.ReadUInt16() == 0xFFFF;
                    reader.ReadBytes(5);
                    var length = max ? reader.ReadInt64() : reader.ReadUInt16();
                    if (length != (max ? -1 : 0xFFFF))
                    {
                        var text = new MemoryStream();
                        for (var chunk = max ? reader.ReadInt32() : length; chunk > 0; chunk = max ? reader.ReadInt32() : 0)
                        {
                            text.Write(reader.ReadBytes((int)chunk));
                        }
                        value = Encoding.Unicode.GetString(text.ToArray());
                    }
                }

                parameters.Add((name, value));
            }

            return parameters;
        }

        /// <summary>Runs T-SQL on SQLite after the rewrites that this project's SQL needs, and writes its results, row counts or error.</summary>
        private static void Execute(SqliteConnection database, string sql, IEnumerable<(string Name, object Value)> parameters, MemoryStream reply)
        {
            // SET IDENTITY_INSERT statements are dropped, so explicit ids go into an identity
            // column either way; SQL Server rejects such inserts unless IDENTITY_INSERT is ON.
            sql = Regex.Replace(sql.Replace("[dbo].", ""), @"SET IDENTITY_INSERT [^;]*;", "");
            sql = Regex.Replace(sql, @"(?m)^INSERT \[", ";INSERT INTO [");
            sql = Regex.Replace(sql, @"(?m)^DELETE (\[\w+\] FROM )?\[", ";DELETE FROM [");

            lock (database)
            {
                try
                {
                    using (var command = database.CreateCommand())
                    {
                        command.CommandText = sql;
                        foreach (var parameter in parameters)
                        {
                            command.Parameters.AddWithValue(parameter.Name, parameter.Value);
                        }

                        using (var reader = command.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount > 0)
                                {
                                    WriteRows(reader, reply);
                                }
                            }
                            while (reader.NextResult());

                            reply.Write(Done(0, reader.RecordsAffected));
                        }
                    }
                }
                catch (SqliteException e)
                {
                    // Errors carry SQLite's code and message, such as "no such table: People",
                    // where SQL Server would report "Invalid object name" with its own error
                    // number.
                    reply.Write(Token(0xAA, Bytes(e.SqliteErrorCode, (byte)1, (byte)16, (ushort)e.Message.Length, Encoding.Unicode.GetBytes(e.Message), "SqlServer", "", 1)));
                    reply.Write(Done(2, -1));
                }
            }
        }

        /// <summary>Writes a result set: an integer column as int, any other as nvarchar(4000).</summary>
        private static void WriteRows(SqliteDataReader reader, MemoryStream reply)
        {
            var columns = Enumerable.Range(0, reader.FieldCount);
            // Columns that are neither integers nor text, such as dates or decimals, go out as
            // nvarchar text instead of in their own SQL Server types.
            var isInt = columns.Select(i => reader.GetDataTypeName(i).ToUpper().Contains("INT")).ToArray();

            reply.Write(Bytes((byte)0x81, (ushort)reader.FieldCount));
            foreach (var i in columns)
            {
                reply.Write(Bytes(0, (ushort)1, isInt[i] ? Bytes((byte)0x26, (byte)4) : Bytes((byte)0xE7, (ushort)8000, Collation), reader.GetName(i)));
            }

            var count = 0;
            for (; reader.Read(); count++)
            {
                reply.WriteByte(0xD1);
                foreach (var i in columns)
                {
                    var value = reader.GetValue(i);
                    if (value is DBNull)
                    {
                        reply.Write(isInt[i] ? Bytes((byte)0) : Bytes((ushort)0xFFFF));
                    }
                    else if (isInt[i])
                    {
                        reply.Write(Bytes((byte)4, Convert.ToInt32(value)));
                    }
                    else
                    {
                        var text = Encoding.Unicode.GetBytes(value.ToString());
                        reply.Write(Bytes((ushort)text.Length, text));
                    }
                }
            }

            reply.Write(Done(1, count));
        }

        /// <summary>DONE: status 1 more results follow, 2 error; the count is sent where it is not negative.</summary>
        private static byte[] Done(int status, int count)
        {
            return Bytes((byte)0xFD, (ushort)(count < 0 ? status : status | 0x10), (ushort)0, (long)count);
        }

        private static byte[] Token(byte type, byte[] body)
        {
            return Bytes(type, (ushort)body.Length, body);
        }

        /// <summary>Joins bytes, little-endian numbers and strings, each string with its length in characters as one byte.</summary>
        private static byte[] Bytes(params object[] parts)
        {
            var bytes = new MemoryStream();
            foreach (var part in parts)
            {
                bytes.Write(part switch
                {
                    byte b => new[] { b },
                    ushort u => BitConverter.GetBytes(u),
                    int i => BitConverter.GetBytes(i),
                    long l => BitConverter.GetBytes(l),
                    string s => Bytes((byte)s.Length, Encoding.Unicode.GetBytes(s)),
                    _ => (byte[])part,
                });
            }

            return bytes.ToArray();
        }

        /// <summary>Sends a reply in tabular-result packets of at most 4,096 bytes.</summary>
        private static void Send(Stream stream, byte[] reply)
        {
            var sent = 0;
            do
            {
                var length = Math.Min(4088, reply.Length - sent);
                stream.Write(new byte[] { 4, (byte)(sent + length == reply.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
                stream.Write(reply, sent, length);
                sent += length;
            }
            while (sent < reply.Length);
        }
    }
}
