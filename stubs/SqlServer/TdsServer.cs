// A stand-in for SQL Server: it speaks the part of TDS (MS-TDS) that Microsoft.Data.SqlClient uses
// for plain batches and sp_executesql calls, and hands every statement to an in-memory SQLite
// database. Any login is accepted; there is no encryption.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Stubs.SqlServer
{
    public class TdsServer : IDisposable
    {
        // Latin1_General, case-insensitive: the collation announced at login and given with
        // every nvarchar column.
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        /// <summary>
        /// All data lives in one in-memory SQLite database that is gone when the process ends,
        /// unlike SQL Server, which keeps its databases on disk.
        /// </summary>
        readonly SqliteConnection Database = new SqliteConnection("Data Source=:memory:");
        readonly TcpListener Listener;

        public int Port { get; }

        /// <summary>
        /// Runs each script (batches split on GO lines), then listens on 127.0.0.1:Port; a Port of
        /// 0 takes a free one.
        /// </summary>
        public TdsServer(int Port, params string[] ScriptFiles)
        {
            Database.Open();
            // Only the two-argument CHARINDEX exists here, and it always ignores case; SQL
            // Server's CHARINDEX also takes a start position and follows the collation in use.
            Database.CreateFunction("CHARINDEX", (string Find, string Text) =>
                Find.Length == 0 ? 0 : Text.IndexOf(Find, StringComparison.OrdinalIgnoreCase) + 1);
            foreach (string ScriptFile in ScriptFiles)
            {
                foreach (string Batch in Regex.Split(File.ReadAllText(ScriptFile), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (Batch.Trim() == "")
                    {
                        continue;
                    }
                    SqliteCommand Command = Database.CreateCommand();
                    Command.CommandText = RewriteScript(Batch);
                    Command.ExecuteNonQuery();
                }
            }
            Listener = new TcpListener(IPAddress.Loopback, Port);
            Listener.Start();
            this.Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
            Task.Run(Accept);
        }

        public void Dispose()
        {
            Listener.Stop();
        }

        static string RewriteScript(string Sql)
        {
            // A schema becomes a separate attached in-memory database, whereas SQL Server keeps
            // schemas inside one database.
            Sql = Regex.Replace(Sql, @"CREATE\s+SCHEMA\s+\[?(\w+)\]?", "ATTACH DATABASE ':memory:' AS $1", RegexOptions.IgnoreCase);
            Sql = Regex.Replace(Sql, @"\bbigint\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "INTEGER", RegexOptions.IgnoreCase);
            Sql = Regex.Replace(Sql, @"\(\s*max\s*\)", "", RegexOptions.IgnoreCase);
            return Regex.Replace(Sql, @"\bnvarchar\b", "nvarchar COLLATE NOCASE", RegexOptions.IgnoreCase);
        }

        static string RewriteStatement(string Sql)
        {
            Match Output = Regex.Match(Sql, @"\s+OUTPUT\s+Inserted\.\[?(\w+)\]?", RegexOptions.IgnoreCase);
            if (!Output.Success)
            {
                return Sql;
            }
            return Sql.Remove(Output.Index, Output.Length).TrimEnd().TrimEnd(';') + " RETURNING " + Output.Groups[1].Value;
        }

        async Task Accept()
        {
            while (true)
            {
                TcpClient Client;
                try
                {
                    Client = await Listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(Client));
            }
        }

        void Serve(TcpClient Client)
        {
            int PacketSize = 4096;
            try
            {
                using NetworkStream Stream = Client.GetStream();
                while (true)
                {
                    MemoryStream Message = new MemoryStream();
                    byte[] Header = new byte[8];
                    // Only status bit 0x01 ends a message; 0x04 and 0x08 are left alone.
                    do
                    {
                        Stream.ReadExactly(Header);
                        byte[] Body = new byte[(Header[2] << 8 | Header[3]) - 8];
                        Stream.ReadExactly(Body);
                        Message.Write(Body);
                    } while ((Header[1] & 0x01) == 0);
                    byte[] Data = Message.ToArray();
                    byte[] Reply;
                    switch (Header[0])
                    {
                        case 0x12:
                            Reply = PreLogin();
                            break;
                        case 0x10:
                            PacketSize = BitConverter.ToInt32(Data, 8);
                            Reply = Login(PacketSize);
                            break;
                        case 0x01:
                            int HeadersLength = BitConverter.ToInt32(Data, 0);
                            Reply = Execute(Encoding.Unicode.GetString(Data, HeadersLength, Data.Length - HeadersLength), new Dictionary<string, object>(), 0xFD, PacketSize);
                            break;
                        case 0x03:
                            Reply = Rpc(Data, PacketSize);
                            break;
                        default:
                            // Any other message type, such as the attention SqlClient sends to
                            // cancel a command, ends the connection here; SQL Server answers it
                            // and keeps the session.
                            throw new NotSupportedException("TDS message type " + Header[0]);
                    }
                    Send(Stream, Reply, PacketSize);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                Client.Dispose();
            }
        }

        static void Send(Stream Stream, byte[] Reply, int PacketSize)
        {
            int Offset = 0;
            do
            {
                int Length = Math.Min(PacketSize - 8, Reply.Length - Offset);
                bool Last = Offset + Length == Reply.Length;
                Stream.Write(new byte[] { 0x04, (byte)(Last ? 0x01 : 0x00), (byte)((Length + 8) >> 8), (byte)(Length + 8), 0, 0, 0, 0 });
                Stream.Write(Reply, Offset, Length);
                Offset += Length;
            } while (Offset < Reply.Length);
        }

        static byte[] PreLogin()
        {
            // Option table (VERSION, ENCRYPTION, terminator), then the data: ENCRYPTION 0x02 is
            // "not supported", so the client stays in plain text.
            return new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 };
        }

        /// <summary>
        /// Any login name and password are accepted, unlike SQL Server, which checks them and
        /// refuses a failed login.
        /// </summary>
        static byte[] Login(int PacketSize)
        {
            BinaryWriter Writer = new BinaryWriter(new MemoryStream());
            Writer.Write((byte)0xE3);
            Writer.Write((ushort)(3 + Collation.Length));
            Writer.Write((byte)7);
            Writer.Write((byte)Collation.Length);
            Writer.Write(Collation);
            Writer.Write((byte)0);

            string ProgramName = "SQL Server stand-in";
            Writer.Write((byte)0xAD);
            Writer.Write((ushort)(10 + 2 * ProgramName.Length));
            Writer.Write((byte)1);
            Writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarChar(Writer, ProgramName);
            Writer.Write(new byte[] { 16, 0, 0, 0 });

            string Size = PacketSize.ToString();
            Writer.Write((byte)0xE3);
            Writer.Write((ushort)(3 + 2 * Size.Length));
            Writer.Write((byte)4);
            WriteBVarChar(Writer, Size);
            Writer.Write((byte)0);

            WriteDone(Writer, 0xFD, 0, 0);
            return ((MemoryStream)Writer.BaseStream).ToArray();
        }

        /// <summary>
        /// sp_executesql (ProcID 10): the statement, the parameter declarations, then the values.
        /// </summary>
        byte[] Rpc(byte[] Data, int PacketSize)
        {
            BinaryReader Reader = new BinaryReader(new MemoryStream(Data));
            Reader.BaseStream.Position = Reader.ReadInt32();
            if (Reader.ReadUInt16() != 0xFFFF || Reader.ReadUInt16() != 10)
            {
                // Only sp_executesql is served; SQL Server runs any stored procedure called by
                // RPC.
                throw new NotSupportedException("only sp_executesql is served");
            }
            Reader.ReadUInt16();
            string Statement = null;
            Dictionary<string, object> Parameters = new Dictionary<string, object>();
            for (int Index = 0; Reader.BaseStream.Position < Data.Length; Index++)
            {
                string Name = Encoding.Unicode.GetString(Reader.ReadBytes(2 * Reader.ReadByte()));
                // Status 0x02 asks for the parameter's default, which sp_executesql's parameters
                // do not have; SqlClient sends it for a C# null.
                bool NotSupplied = (Reader.ReadByte() & 0x02) != 0;
                object Value;
                switch (Reader.ReadByte())
                {
                    case 0x26:
                        Reader.ReadByte();
                        int Length = Reader.ReadByte();
                        Value = Length == 0 ? null : Length == 4 ? Reader.ReadInt32() : (object)Reader.ReadInt64();
                        break;
                    case 0xE7:
                        ushort MaxLength = Reader.ReadUInt16();
                        Reader.ReadBytes(Collation.Length);
                        byte[] Text = ReadValue(Reader, MaxLength);
                        Value = Text == null ? null : Encoding.Unicode.GetString(Text);
                        break;
                    case 0xA5:
                        Value = ReadValue(Reader, Reader.ReadUInt16());
                        break;
                    default:
                        // Parameters other than integers, nvarchar and varbinary end the
                        // connection, where SQL Server accepts every parameter type.
                        throw new NotSupportedException("parameter type");
                }
                if (NotSupplied)
                {
                    // This error carries number 50000, not SQL Server's own number for a missing
                    // parameter.
                    return Error("The parameterized query expects the parameter '" + Name + "', which was not supplied.", 0xFE);
                }
                if (Index == 0)
                {
                    Statement = (string)Value;
                }
                else if (Index > 1)
                {
                    Parameters[Name] = Value;
                }
            }
            return Execute(Statement, Parameters, 0xFE, PacketSize);
        }

        /// <summary>
        /// A value of a variable-length type: PLP chunks when the type's maximum length is 0xFFFF,
        /// else a two-byte length; null for NULL.
        /// </summary>
        static byte[] ReadValue(BinaryReader Reader, ushort MaxLength)
        {
            if (MaxLength != 0xFFFF)
            {
                ushort Length = Reader.ReadUInt16();
                return Length == 0xFFFF ? null : Reader.ReadBytes(Length);
            }
            if (Reader.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            MemoryStream Value = new MemoryStream();
            for (int Chunk = Reader.ReadInt32(); Chunk != 0; Chunk = Reader.ReadInt32())
            {
                Value.Write(Reader.ReadBytes(Chunk));
            }
            return Value.ToArray();
        }

        /// <summary>
        /// Runs one statement and gives its result as TDS tokens ending in DONE (0xFD) or DONEPROC
        /// (0xFE); a failure gives an ERROR token instead, and the connection stays usable.
        /// </summary>
        byte[] Execute(string Sql, Dictionary<string, object> Parameters, byte DoneToken, int PacketSize)
        {
            BinaryWriter Writer = new BinaryWriter(new MemoryStream());
            try
            {
                // One lock runs statements from all connections one at a time, where SQL Server
                // runs sessions concurrently.
                lock (Database)
                {
                    using SqliteCommand Command = Database.CreateCommand();
                    Command.CommandText = RewriteStatement(Sql);
                    foreach (KeyValuePair<string, object> Parameter in Parameters)
                    {
                        Command.Parameters.AddWithValue(Parameter.Key, Parameter.Value ?? DBNull.Value);
                    }
                    using SqliteDataReader Reader = Command.ExecuteReader();
                    if (Reader.FieldCount == 0)
                    {
                        WriteDone(Writer, DoneToken, 0x10, Math.Max(Reader.RecordsAffected, 0));
                    }
                    else
                    {
                        WriteRows(Writer, Reader, DoneToken, PacketSize);
                    }
                }
            }
            catch (Exception Failure)
            {
                // Every failure becomes error 50000, class 16, with SQLite's message text, unlike
                // SQL Server's own error numbers and messages.
                return Error(Failure.Message, DoneToken);
            }
            return ((MemoryStream)Writer.BaseStream).ToArray();
        }

        /// <summary>
        /// An ERROR token of class 16 and a DONE with the error bit: SqlClient throws SqlException
        /// and keeps the connection.
        /// </summary>
        static byte[] Error(string Message, byte DoneToken)
        {
            BinaryWriter Writer = new BinaryWriter(new MemoryStream());
            string ServerName = "stand-in";
            Writer.Write((byte)0xAA);
            Writer.Write((ushort)(4 + 1 + 1 + 2 + 2 * Message.Length + 1 + 2 * ServerName.Length + 1 + 4));
            Writer.Write(50000);
            Writer.Write((byte)1);
            Writer.Write((byte)16);
            Writer.Write((ushort)Message.Length);
            Writer.Write(Encoding.Unicode.GetBytes(Message));
            WriteBVarChar(Writer, ServerName);
            Writer.Write((byte)0);
            Writer.Write(1);
            WriteDone(Writer, DoneToken, 0x02, 0);
            return ((MemoryStream)Writer.BaseStream).ToArray();
        }

        /// <summary>
        /// A column declared as datetime, bit or decimal is sent here as nvarchar(max) text,
        /// whereas SQL Server sends each column in its own type and length.
        /// </summary>
        static void WriteRows(BinaryWriter Writer, SqliteDataReader Reader, byte DoneToken, int PacketSize)
        {
            // The column types come from SQLite's declared types: int, bigint, varbinary, else
            // nvarchar(max).
            char[] Types = new char[Reader.FieldCount];
            Writer.Write((byte)0x81);
            Writer.Write((ushort)Reader.FieldCount);
            for (int Column = 0; Column < Reader.FieldCount; Column++)
            {
                string Declared = Reader.GetDataTypeName(Column).ToLowerInvariant();
                Types[Column] = Declared == "int" ? 'i' : Declared == "bigint" || Declared == "integer" ? 'l'
                    : Declared == "varbinary" || Declared == "blob" ? 'b' : 's';
                Writer.Write(0);
                Writer.Write((ushort)0x0001);
                if (Types[Column] == 'i' || Types[Column] == 'l')
                {
                    Writer.Write((byte)0x26);
                    Writer.Write((byte)(Types[Column] == 'i' ? 4 : 8));
                }
                else
                {
                    Writer.Write((byte)(Types[Column] == 'b' ? 0xA5 : 0xE7));
                    Writer.Write((ushort)0xFFFF);
                    if (Types[Column] == 's')
                    {
                        Writer.Write(Collation);
                    }
                }
                WriteBVarChar(Writer, Reader.GetName(Column));
            }
            int Rows = 0;
            while (Reader.Read())
            {
                Rows++;
                Writer.Write((byte)0xD1);
                for (int Column = 0; Column < Reader.FieldCount; Column++)
                {
                    bool IsNull = Reader.IsDBNull(Column);
                    if (Types[Column] == 'i' || Types[Column] == 'l')
                    {
                        Writer.Write((byte)(IsNull ? 0 : Types[Column] == 'i' ? 4 : 8));
                        if (!IsNull && Types[Column] == 'i')
                        {
                            Writer.Write(Reader.GetInt32(Column));
                        }
                        else if (!IsNull)
                        {
                            Writer.Write(Reader.GetInt64(Column));
                        }
                    }
                    else if (IsNull)
                    {
                        Writer.Write(ulong.MaxValue);
                    }
                    else
                    {
                        byte[] Value = Types[Column] == 'b' ? Reader.GetFieldValue<byte[]>(Column) : Encoding.Unicode.GetBytes(Reader.GetString(Column));
                        Writer.Write((ulong)Value.Length);
                        // SqlClient misreads a text chunk whose bytes cross a packet boundary, so each
                        // chunk ends where a packet does.
                        for (int Offset = 0, Length = 0; Offset < Value.Length; Offset += Length)
                        {
                            Length = Math.Min(PacketSize - 8 - (int)((Writer.BaseStream.Position + 4) % (PacketSize - 8)), Value.Length - Offset);
                            Writer.Write(Length);
                            Writer.Write(Value, Offset, Length);
                        }
                        Writer.Write(0);
                    }
                }
            }
            WriteDone(Writer, DoneToken, 0x10, Rows);
        }

        static void WriteDone(BinaryWriter Writer, byte DoneToken, ushort Status, long Count)
        {
            Writer.Write(DoneToken);
            Writer.Write(Status);
            Writer.Write((ushort)0);
            Writer.Write(Count);
        }

        static void WriteBVarChar(BinaryWriter Writer, string Text)
        {
            Writer.Write((byte)Text.Length);
            Writer.Write(Encoding.Unicode.GetBytes(Text));
        }
    }
}
