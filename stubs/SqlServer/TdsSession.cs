// Stand-in for SQL Server: one client connection of the SQL Server stand-in. Speaks TDS 7.4 as Mono's SqlClient does:
// PRELOGIN (no encryption), LOGIN7, SQL batches, RPC (sp_executesql with parameters, stored procedures by name) and
// transaction manager requests; answers with COLMETADATA/ROW/DONE tokens, or an ERROR token so that SqlClient throws.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Data.SqlServerCe;
using Mono.Data.Sqlite;

namespace SqlServerStub
{
    /// <summary>
    /// Serves one client connection over TDS. Each whole message is read, dispatched by its type,
    /// and answered from a reply built in a memory buffer, which is then sent as packets. After a
    /// successful LOGIN7, every request runs on one SQLite file in the data folder, inside the
    /// session's SQLite transaction when one is open. Before login, any request other than PRELOGIN
    /// or LOGIN7 gets an empty reply and ends the connection.
    /// </summary>
    class TdsSession
    {
        const byte DONE = 0xFD, DONEPROC = 0xFE, DONEINPROC = 0xFF;
        const ushort DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10, DONE_ATTN = 0x20;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };  // SQL_Latin1_General_CP1_CI_AS
        static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);
        static long _lastTransactionId;

        readonly TcpClient _client;
        readonly Stream _stream;
        readonly string _dataFolder;
        int _packetSize = 4096;
        SqliteConnection _db;
        SqliteTransaction _tran;
        long _tranId;
        BinaryWriter _w;

        public TdsSession(TcpClient client, string dataFolder)
        {
            _client = client;
            _stream = client.GetStream();
            _dataFolder = dataFolder;
        }

        public void Run()
        {
            try
            {
                byte type, status;
                byte[] msg;
                while ((msg = ReadMessage(out type, out status)) != null)
                {
                    _w = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                    // SQL Server resets the rest of the session's state on this flag as well; the
                    // stub only rolls back an open transaction.
                    if ((status & 0x08) != 0 && _tran != null)  // RESETCONNECTION: a pooled connection is used again
                        EndTransaction(false);
                    bool open = true;
                    try
                    {
                        // An attention message is answered at once with DONE and the ATTN flag:
                        // SQL Server cancels the running request first, but here the next message
                        // is read only after the previous reply is sent.
                        if (type == 0x12)
                            PreLogin();
                        else if (type == 0x10)
                            open = Login(msg);
                        else if (_db == null)
                            open = false;
                        else if (type == 0x01)
                            Batch(msg);
                        else if (type == 0x03)
                            Rpc(msg);
                        else if (type == 0x0E)
                            TransactionRequest(msg);
                        else if (type == 0x06)
                            Done(DONE, DONE_ATTN, 0, 0);
                        else
                            Fail("The stand-in does not take TDS message type " + type + ".", DONE);
                    }
                    catch (Exception ex) when (!(ex is IOException) && !(ex is ObjectDisposedException))
                    {
                        Fail(ex.Message, DONE);
                        open = _db != null;                 // a failed login ends the connection
                    }
                    Send();
                    if (!open)
                        break;
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                if (_tran != null)
                    _tran.Dispose();
                if (_db != null)
                    _db.Dispose();
                _client.Close();
            }
        }

        byte[] ReadMessage(out byte type, out byte status)
        {
            MemoryStream msg = new MemoryStream();
            byte[] header = new byte[8];
            type = status = 0;
            do
            {
                if (!ReadFully(header, 8))
                    return null;
                type = header[0];
                status = (byte)(status | header[1]);
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(body, body.Length))
                    return null;
                msg.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return msg.ToArray();
        }

        bool ReadFully(byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = _stream.Read(buffer, read, count - read)) == 0)
                    return false;
            return true;
        }

        void Send()
        {
            byte[] data = ((MemoryStream)_w.BaseStream).ToArray();
            int max = _packetSize - 8, id = 1;
            for (int pos = 0; pos < data.Length || pos == 0; pos += max)
            {
                int len = Math.Min(max, data.Length - pos);
                byte[] packet = new byte[len + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(pos + len >= data.Length ? 0x01 : 0x00);
                packet[2] = (byte)((len + 8) >> 8);
                packet[3] = (byte)(len + 8);
                packet[6] = (byte)id++;
                Array.Copy(data, pos, packet, 8, len);
                _stream.Write(packet, 0, packet.Length);
                if (data.Length == 0)
                    break;
            }
        }

        // ---- login -------------------------------------------------------------------------------------------------

        void PreLogin()
        {
            // options VERSION, ENCRYPTION (NOT_SUP: the whole session goes unencrypted), INSTOPT, THREADID, MARS
            byte[][] data = { new byte[] { 11, 0, 0x08, 0x34, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                _w.Write((byte)i);
                WriteBigEndian16(offset);
                WriteBigEndian16(data[i].Length);
                offset += data[i].Length;
            }
            _w.Write((byte)0xFF);
            foreach (byte[] d in data)
                _w.Write(d);
        }

        bool Login(byte[] msg)
        {
            uint tdsVersion = BitConverter.ToUInt32(msg, 4);
            _packetSize = Math.Max(512, Math.Min(32767, BitConverter.ToInt32(msg, 8)));
            string user = LoginString(msg, 40, false), password = LoginString(msg, 44, true), database = LoginString(msg, 68, false);
            // SQL Server opens the login's default database when none is named; the stub always
            // opens master.db.
            if (database.Length == 0)
                database = "master";
            string file = SqlServer.DatabaseFile(_dataFolder, database);
            if (!SqlServer.IsLogin(_dataFolder, user, password))
                return Fail("Login failed for user '" + user + "'.", DONE, 18456, 14);
            if (!File.Exists(file))
                return Fail("Cannot open database \"" + database + "\" requested by the login. The login failed.", DONE, 4060, 11);
            _db = SqlServer.OpenDatabase(file);

            EnvChange(1, Unicode(database), Unicode("master"), true);
            EnvChange(7, Collation, new byte[0], false);
            _w.Write((byte)0xAD);                      // LOGINACK
            byte[] program = Unicode("Microsoft SQL Server");
            _w.Write((ushort)(1 + 4 + 1 + program.Length + 4));
            _w.Write((byte)1);                         // interface: T-SQL
            _w.Write((byte)(tdsVersion >> 24));        // the client's TDS version (7.4: 0x74000004), big-endian here
            _w.Write((byte)(tdsVersion >> 16));
            _w.Write((byte)(tdsVersion >> 8));
            _w.Write((byte)tdsVersion);
            _w.Write((byte)(program.Length / 2));
            _w.Write(program);
            _w.Write(new byte[] { 11, 0, 0x08, 0x34 });  // server version 11.0.2100
            EnvChange(4, Unicode(_packetSize.ToString()), Unicode("4096"), true);
            Done(DONE, 0, 0, 0);
            return true;
        }

        static string LoginString(byte[] msg, int at, bool password)
        {
            int offset = BitConverter.ToUInt16(msg, at), length = BitConverter.ToUInt16(msg, at + 2) * 2;
            byte[] s = new byte[length];
            Array.Copy(msg, offset, s, 0, length);
            if (password)   // the client swapped the nibbles of each byte and XORed it with 0xA5
                for (int i = 0; i < length; i++)
                {
                    int b = s[i] ^ 0xA5;
                    s[i] = (byte)((b >> 4) | (b << 4));
                }
            return Encoding.Unicode.GetString(s);
        }

        // ---- requests ----------------------------------------------------------------------------------------------

        void Batch(byte[] msg)
        {
            int pos = BitConverter.ToInt32(msg, 0);    // skip ALL_HEADERS
            string sql = Encoding.Unicode.GetString(msg, pos, msg.Length - pos);
            if (Execute(sql, new List<SqliteParameter>(), DONE))
                Done(DONE, 0, 0, 0);
        }

        void Rpc(byte[] msg)
        {
            int pos = BitConverter.ToInt32(msg, 0);
            int nameLength = BitConverter.ToUInt16(msg, pos);
            pos += 2;
            string proc;
            if (nameLength == 0xFFFF)
            {
                // Of the well-known procedure ids, only 10 (sp_executesql) is recognized here.
                // Others that SQL Server serves, such as sp_prepare or sp_execute, get a made-up
                // name, which is then looked up in StandInProcedures like any other procedure.
                proc = BitConverter.ToUInt16(msg, pos) == 10 ? "sp_executesql" : "procedure id " + BitConverter.ToUInt16(msg, pos);
                pos += 2;
            }
            else
            {
                proc = Encoding.Unicode.GetString(msg, pos, nameLength * 2);
                pos += nameLength * 2;
            }
            pos += 2;                                  // option flags
            List<SqliteParameter> parameters = new List<SqliteParameter>();
            while (pos < msg.Length)
            {
                string name = Encoding.Unicode.GetString(msg, pos + 1, msg[pos] * 2);
                pos += 1 + msg[pos] * 2 + 1;           // name, status flags
                parameters.Add(new SqliteParameter(name.Trim(), ReadValue(msg, ref pos) ?? DBNull.Value));
            }

            string sql;
            if (proc == "sp_executesql")
            {
                sql = (string)parameters[0].Value;      // then the parameter declarations, then the parameters
                MatchCollection declared = Regex.Matches(parameters.Count > 1 ? parameters[1].Value as string ?? "" : "", @"@\w+");
                parameters.RemoveRange(0, Math.Min(2, parameters.Count));
                for (int i = 0; i < parameters.Count && i < declared.Count; i++)
                    if (parameters[i].ParameterName.Length == 0)  // sent unnamed (FreeTDS): named by their declarations, in order
                        parameters[i].ParameterName = declared[i].Value;
            }
            else
            {
                string name = Regex.Replace(proc, @"^.*\.|[\[\]]", "");
                sql = ProcedureBody(name);
                if (sql == null)
                {
                    Fail("Could not find stored procedure '" + proc + "'.", DONEPROC, 2812, 16);
                    return;
                }
            }
            if (Execute(sql, parameters, DONEINPROC))
            {
                // The return status is always 0, and output parameters are never sent back,
                // whereas SQL Server returns the procedure's RETURN value and a RETURNVALUE token
                // for each output parameter.
                _w.Write((byte)0x79);                  // RETURNSTATUS
                _w.Write(0);
                Done(DONEPROC, 0, 0, 0);
            }
        }

        /// <summary>A stored procedure of the stand-in is one parametrised statement, kept in the database's table StandInProcedures.</summary>
        string ProcedureBody(string name)
        {
            using (SqliteCommand cmd = _db.CreateCommand())
            {
                cmd.CommandText = "SELECT Body FROM StandInProcedures WHERE Name = @name";
                cmd.Transaction = _tran;
                cmd.Parameters.Add(new SqliteParameter("@name", name));
                try
                {
                    return cmd.ExecuteScalar() as string;
                }
                catch (SqliteException)
                {
                    return null;
                }
            }
        }

        /// <summary>A statement that calls a stored procedure, "[EXEC] name arg, ..." (as FreeTDS's ODBC driver sends "name ?"):
        /// the procedure's statement, its parameters (in the order they first appear there) replaced by the arguments; else null.</summary>
        string ProcedureCall(string tsql)
        {
            Match call = Regex.Match(tsql, @"^\s*(?:exec(?:ute)?\s+)?([\w.\[\]]+)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string body = call.Success ? ProcedureBody(Regex.Replace(call.Groups[1].Value, @"^.*\.|[\[\]]", "")) : null;
            if (body == null)
                return null;
            // Arguments bind by position, to the body's @ names in the order they first appear.
            // SQL Server binds them to the procedure's declared parameter order and also accepts
            // named arguments (@p = value), which this parsing does not separate.
            MatchCollection args = Regex.Matches(call.Groups[2].Value, @"N?'(?:[^']|'')*'|[^,\s;][^,;]*");
            Dictionary<string, string> byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match name in Regex.Matches(body, @"(?<!@)@\w+"))
                if (!byName.ContainsKey(name.Value) && byName.Count < args.Count)
                    byName[name.Value] = args[byName.Count].Value.Trim();
            return Regex.Replace(body, @"(?<!@)@\w+", m => byName.ContainsKey(m.Value) ? byName[m.Value] : m.Value);
        }

        void TransactionRequest(byte[] msg)
        {
            int pos = BitConverter.ToInt32(msg, 0);
            int request = BitConverter.ToUInt16(msg, pos);
            pos += 2;
            // A begin request while a transaction is open fails here, where SQL Server nests it
            // and raises @@TRANCOUNT. Requests other than begin, commit and rollback fail too,
            // such as save points.
            if (request == 5 && _tran == null)                       // TM_BEGIN_XACT
                BeginTransaction();
            else if ((request == 7 || request == 8) && _tran != null) // TM_COMMIT_XACT, TM_ROLLBACK_XACT
            {
                pos += 1 + msg[pos] * 2;                              // transaction name
                bool beginAgain = pos < msg.Length && (msg[pos] & 1) != 0;
                EndTransaction(request == 7);
                if (beginAgain)
                    BeginTransaction();
            }
            else
            {
                Fail(_tran == null ? "There is no open transaction for request " + request + "." : "A transaction is already open.", DONE);
                return;
            }
            Done(DONE, 0, 0, 0);
        }

        void BeginTransaction()
        {
            _tran = _db.BeginTransaction();
            _tranId = System.Threading.Interlocked.Increment(ref _lastTransactionId);
            EnvChange(8, BitConverter.GetBytes(_tranId), new byte[0], false);
        }

        void EndTransaction(bool commit)
        {
            if (commit)
                _tran.Commit();
            else
                _tran.Rollback();
            _tran.Dispose();
            _tran = null;
            EnvChange(commit ? (byte)9 : (byte)10, new byte[0], BitConverter.GetBytes(_tranId), false);
        }

        /// <summary>Runs the T-SQL on SQLite and writes its result sets and row counts; on an error writes an ERROR token.</summary>
        bool Execute(string tsql, List<SqliteParameter> parameters, byte doneToken)
        {
            try
            {
                using (SqliteCommand cmd = _db.CreateCommand())
                {
                    cmd.CommandText = TSqlToSqlite.Translate(ProcedureCall(tsql) ?? tsql);
                    cmd.Transaction = _tran;
                    cmd.Parameters.AddRange(parameters.ToArray());
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount > 0)
                                WriteResultSet(reader, doneToken);
                        } while (reader.NextResult());
                        if (reader.RecordsAffected >= 0)
                        {
                            string verb = Regex.Match(tsql, @"\b(insert|update|delete)\b", RegexOptions.IgnoreCase).Value.ToLowerInvariant();
                            // One DONE carries the affected-row count of the whole command, with
                            // its command code taken from the first INSERT, UPDATE or DELETE word
                            // in the text (INSERT when there is none); SQL Server sends a DONE for
                            // each statement.
                            Done(doneToken, DONE_MORE | DONE_COUNT, verb == "delete" ? (ushort)0xC4 : verb == "update" ? (ushort)0xC5 : (ushort)0xC3, reader.RecordsAffected);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                return Fail(Regex.Replace(ex.Message, @"^SQLite error\s*", ""), doneToken);
            }
        }

        // ---- values ------------------------------------------------------------------------------------------------

        /// <summary>Reads one parameter value (TYPE_INFO then the value) as SqlClient sends it.</summary>
        static object ReadValue(byte[] msg, ref int pos)
        {
            byte type = msg[pos++];
            int len;
            switch (type)
            {
                case 0x26:  // INTN
                case 0x68:  // BITN
                case 0x6D:  // FLTN
                case 0x6F:  // DATETIMN
                case 0x6E:  // MONEYN
                case 0x24:  // GUID
                    pos++;
                    len = msg[pos++];
                    pos += len;
                    if (len == 0)
                        return null;
                    int at = pos - len;
                    if (type == 0x26)
                        return len == 1 ? msg[at] : len == 2 ? BitConverter.ToInt16(msg, at) : len == 4 ? BitConverter.ToInt32(msg, at) : (object)BitConverter.ToInt64(msg, at);
                    if (type == 0x68)
                        return msg[at] != 0;
                    if (type == 0x6D)
                        return len == 4 ? BitConverter.ToSingle(msg, at) : (object)BitConverter.ToDouble(msg, at);
                    if (type == 0x6F)
                        return len == 4 ? SqlEpoch.AddDays(BitConverter.ToUInt16(msg, at)).AddMinutes(BitConverter.ToUInt16(msg, at + 2))
                            : SqlEpoch.AddDays(BitConverter.ToInt32(msg, at)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(msg, at + 4) / 0.3));
                    if (type == 0x6E)
                        return (len == 4 ? BitConverter.ToInt32(msg, at) : ((long)BitConverter.ToInt32(msg, at) << 32) | BitConverter.ToUInt32(msg, at + 4)) / 10000m;
                    byte[] guid = new byte[16];
                    Array.Copy(msg, at, guid, 0, 16);
                    return new Guid(guid);
                case 0x6A:  // DECIMALN
                case 0x6C:  // NUMERICN
                    byte scale = msg[pos + 2];
                    pos += 3;
                    len = msg[pos++];
                    pos += len;
                    if (len == 0)
                        return null;
                    int[] bits = new int[4];
                    Buffer.BlockCopy(msg, pos - len + 1, bits, 0, Math.Min(12, len - 1));
                    return new decimal(bits[0], bits[1], bits[2], msg[pos - len] == 0, scale);
                case 0xE7:  // NVARCHAR
                case 0xEF:  // NCHAR
                case 0xA7:  // BIGVARCHAR
                case 0xAF:  // BIGCHAR
                case 0xA5:  // BIGVARBINARY
                case 0xAD:  // BIGBINARY
                    int max = BitConverter.ToUInt16(msg, pos);
                    pos += 2;
                    bool text = type != 0xA5 && type != 0xAD;
                    if (text)
                        pos += 5;                                      // collation
                    return Decode(max == 0xFFFF ? ReadPlp(msg, ref pos) : ReadBytes(msg, ref pos, 2), type);
                case 0x22:  // IMAGE
                case 0x23:  // TEXT
                case 0x63:  // NTEXT
                    pos += 4 + (type == 0x22 ? 0 : 5);               // max length, collation
                    return Decode(ReadBytes(msg, ref pos, 4), type);
                default:
                    // Parameter types not listed above, such as date, datetime2, time or xml, are
                    // rejected, though SQL Server accepts them; the client sees the request fail.
                    throw new NotSupportedException("The stand-in does not take parameters of TDS type 0x" + type.ToString("X2") + ".");
            }
        }

        static byte[] ReadBytes(byte[] msg, ref int pos, int lengthSize)
        {
            int len = lengthSize == 2 ? BitConverter.ToUInt16(msg, pos) : BitConverter.ToInt32(msg, pos);
            pos += lengthSize;
            if (len == -1 || lengthSize == 2 && len == 0xFFFF)
                return null;
            byte[] data = new byte[len];
            Array.Copy(msg, pos, data, 0, len);
            pos += len;
            return data;
        }

        static byte[] ReadPlp(byte[] msg, ref int pos)
        {
            ulong total = BitConverter.ToUInt64(msg, pos);
            pos += 8;
            if (total == ulong.MaxValue)
                return null;
            MemoryStream data = new MemoryStream();
            for (int chunk; (chunk = BitConverter.ToInt32(msg, pos)) != 0; pos += chunk)
            {
                pos += 4;
                data.Write(msg, pos, chunk);
            }
            pos += 4;
            return data.ToArray();
        }

        static object Decode(byte[] data, byte type)
        {
            if (data == null)
                return null;
            if (type == 0xE7 || type == 0xEF || type == 0x63)
                return Encoding.Unicode.GetString(data);
            if (type == 0xA7 || type == 0xAF || type == 0x23)
                return Encoding.GetEncoding(28591).GetString(data);
            return data;
        }

        // ---- results -----------------------------------------------------------------------------------------------

        /// <summary>One result set: COLMETADATA with a SQL Server type per column (from the declared column type, else
        /// from the values), the ROW tokens and a DONE with the row count.</summary>
        void WriteResultSet(SqliteDataReader reader, byte doneToken)
        {
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            int count = reader.FieldCount;
            char[] kinds = new char[count];
            int[] scales = new int[count], precisions = new int[count];
            bool[] large = new bool[count];
            _w.Write((byte)0x81);
            _w.Write((ushort)count);
            for (int c = 0; c < count; c++)
            {
                string decl = reader.GetDataTypeName(c).ToLowerInvariant();
                kinds[c] = ColumnKind(decl, rows, c);
                Match ps = Regex.Match(decl, @"\((\d+)\s*(?:,\s*(\d+))?\)");
                precisions[c] = ps.Success ? int.Parse(ps.Groups[1].Value) : 38;
                scales[c] = ps.Success && ps.Groups[2].Success ? int.Parse(ps.Groups[2].Value) : decl.Contains("money") ? 4 : 0;
                foreach (object[] row in rows)
                {
                    object v = row[c];
                    if (v is DBNull)
                        continue;
                    if (kinds[c] == 'd' && !ps.Success)
                        scales[c] = Math.Max(scales[c], (decimal.GetBits(Convert.ToDecimal(v, CultureInfo.InvariantCulture))[3] >> 16) & 0xFF);
                    row[c] = v = ToKind(v, kinds[c]);
                    large[c] |= v is string ? ((string)v).Length > 4000 : v is byte[] && ((byte[])v).Length > 8000;
                }
                _w.Write(0);                            // user type
                // Every column is marked nullable, and only bit, the int types, real, float,
                // datetime, decimal, nvarchar and varbinary are ever sent, whereas SQL Server
                // reports each column's own nullability and type, such as date, varchar or
                // uniqueidentifier.
                _w.Write((ushort)0x0001);               // flags: nullable
                switch (kinds[c])
                {
                    case 'b': _w.Write(new byte[] { 0x68, 1 }); break;
                    case 'y': _w.Write(new byte[] { 0x26, 1 }); break;
                    case 'h': _w.Write(new byte[] { 0x26, 2 }); break;
                    case 'i': _w.Write(new byte[] { 0x26, 4 }); break;
                    case 'l': _w.Write(new byte[] { 0x26, 8 }); break;
                    case 'r': _w.Write(new byte[] { 0x6D, 4 }); break;
                    case 'f': _w.Write(new byte[] { 0x6D, 8 }); break;
                    case 't': _w.Write(new byte[] { 0x6F, 8 }); break;
                    case 'd': _w.Write(new byte[] { 0x6A, 17, (byte)precisions[c], (byte)scales[c] }); break;
                    case 's': _w.Write((byte)0xE7); _w.Write((ushort)(large[c] ? 0xFFFF : 8000)); _w.Write(Collation); break;
                    default: _w.Write((byte)0xA5); _w.Write((ushort)(large[c] ? 0xFFFF : 8000)); break;
                }
                WriteBVarChar(reader.GetName(c));
            }
            foreach (object[] row in rows)
            {
                _w.Write((byte)0xD1);
                for (int c = 0; c < count; c++)
                    WriteValue(row[c], kinds[c], scales[c], large[c]);
            }
            Done(doneToken, DONE_MORE | DONE_COUNT, 0xC1, rows.Count);
        }

        static char ColumnKind(string decl, List<object[]> rows, int c)
        {
            string t = Regex.Replace(decl, @"\(.*", "").Trim();
            if (t == "bit" || t == "boolean") return 'b';
            if (t == "tinyint") return 'y';
            if (t == "smallint") return 'h';
            if (t == "bigint") return 'l';
            if (t == "int" || t == "integer" || t.Length == 0)
            {
                // an expression has no declared type: SQLite gives integers, reals, text or blobs
                object first = null;
                bool wide = false, dates = true;
                foreach (object[] row in rows)
                {
                    object v = row[c];
                    if (v is DBNull)
                        continue;
                    first = first ?? v;
                    wide |= v is long && ((long)v > int.MaxValue || (long)v < int.MinValue);
                    dates &= v is string && Regex.IsMatch((string)v, @"^\d{4}-\d\d-\d\d[ T]\d\d:\d\d");
                }
                if (t.Length > 0 || first is long || first is int)
                    return wide ? 'l' : 'i';
                return first is double ? 'f' : first is byte[] ? 'x' : first != null && dates ? 't' : 's';
            }
            if (t.Contains("decimal") || t.Contains("numeric") || t.Contains("money")) return 'd';
            if (t == "real") return 'r';
            if (t.Contains("float") || t.Contains("double")) return 'f';
            if (t.Contains("date") || t.Contains("time") && t != "timestamp") return 't';
            if (t.Contains("binary") || t == "image" || t == "blob" || t == "timestamp" || t == "rowversion") return 'x';
            return 's';
        }

        static object ToKind(object v, char kind)
        {
            IFormatProvider inv = CultureInfo.InvariantCulture;
            switch (kind)
            {
                case 'b': return v is string ? ((string)v == "1" || ((string)v).ToLowerInvariant() == "true") : Convert.ToBoolean(v, inv);
                case 'y': return Convert.ToByte(v, inv);
                case 'h': return Convert.ToInt16(v, inv);
                case 'i': return Convert.ToInt32(v, inv);
                case 'l': return Convert.ToInt64(v, inv);
                case 'r': return Convert.ToSingle(v, inv);
                case 'f': return Convert.ToDouble(v, inv);
                case 'd': return Convert.ToDecimal(v, inv);
                case 't': return Convert.ToDateTime(v, inv);
                case 's': return v is byte[] ? Encoding.UTF8.GetString((byte[])v) : Convert.ToString(v, inv);
                default: return v is byte[] ? v : Encoding.UTF8.GetBytes(Convert.ToString(v, inv));
            }
        }

        void WriteValue(object v, char kind, int scale, bool large)
        {
            bool isNull = v is DBNull;
            if (kind == 's' || kind == 'x')
            {
                byte[] data = isNull ? null : kind == 's' ? Encoding.Unicode.GetBytes((string)v) : (byte[])v;
                if (!large)
                {
                    _w.Write((ushort)(isNull ? 0xFFFF : data.Length));
                    if (!isNull)
                        _w.Write(data);
                }
                else if (isNull)
                    _w.Write(ulong.MaxValue);
                else
                {
                    _w.Write((ulong)data.Length);       // PLP: total length, one chunk, terminator
                    if (data.Length > 0)
                    {
                        _w.Write(data.Length);
                        _w.Write(data);
                    }
                    _w.Write(0);
                }
                return;
            }
            if (isNull)
            {
                _w.Write((byte)0);
                return;
            }
            switch (kind)
            {
                case 'b': _w.Write((byte)1); _w.Write((bool)v); break;
                case 'y': _w.Write((byte)1); _w.Write((byte)v); break;
                case 'h': _w.Write((byte)2); _w.Write((short)v); break;
                case 'i': _w.Write((byte)4); _w.Write((int)v); break;
                case 'l': _w.Write((byte)8); _w.Write((long)v); break;
                case 'r': _w.Write((byte)4); _w.Write((float)v); break;
                case 'f': _w.Write((byte)8); _w.Write((double)v); break;
                case 't':
                    DateTime t = (DateTime)v;
                    int days = (int)Math.Floor((t - SqlEpoch).TotalDays);
                    long ticks300 = (long)Math.Round((t - SqlEpoch.AddDays(days)).Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (ticks300 >= 300L * 86400)
                    {
                        days++;
                        ticks300 = 0;
                    }
                    _w.Write((byte)8);
                    _w.Write(days);
                    _w.Write((uint)ticks300);
                    break;
                default:    // decimal at the column's scale: sign, then the 128-bit magnitude
                    decimal d = Math.Round((decimal)v, Math.Min(scale, 28), MidpointRounding.AwayFromZero);
                    int[] bits = decimal.GetBits(d);
                    decimal magnitude = new decimal(bits[0], bits[1], bits[2], false, 0);
                    for (int s = (bits[3] >> 16) & 0xFF; s < scale; s++)
                        magnitude *= 10;
                    bits = decimal.GetBits(magnitude);
                    _w.Write((byte)17);
                    _w.Write((byte)(d < 0 ? 0 : 1));
                    _w.Write(bits[0]);
                    _w.Write(bits[1]);
                    _w.Write(bits[2]);
                    _w.Write(0);
                    break;
            }
        }

        // ---- tokens ------------------------------------------------------------------------------------------------

        void Done(byte token, ushort status, ushort curCmd, long count)
        {
            _w.Write(token);
            _w.Write(status);
            _w.Write(curCmd);
            _w.Write(count);
        }

        /// <summary>Writes an ERROR token and the closing DONE with the error flag; returns false.</summary>
        bool Fail(string message, byte doneToken, int number = 50000, byte severity = 16)
        {
            byte[] text = Encoding.Unicode.GetBytes(message), server = Unicode("127.0.0.1");
            _w.Write((byte)0xAA);
            _w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
            _w.Write(number);
            _w.Write((byte)1);                          // state
            _w.Write(severity);
            _w.Write((ushort)(text.Length / 2));
            _w.Write(text);
            _w.Write((byte)(server.Length / 2));
            _w.Write(server);
            _w.Write((byte)0);                          // procedure name
            _w.Write(1);                                // line
            if (doneToken == DONEINPROC)
                doneToken = DONEPROC;
            Done(doneToken, DONE_ERROR, 0, 0);
            return false;
        }

        void EnvChange(byte type, byte[] newValue, byte[] oldValue, bool chars)
        {
            _w.Write((byte)0xE3);
            _w.Write((ushort)(1 + 1 + newValue.Length + 1 + oldValue.Length));
            _w.Write(type);
            _w.Write((byte)(chars ? newValue.Length / 2 : newValue.Length));
            _w.Write(newValue);
            _w.Write((byte)(chars ? oldValue.Length / 2 : oldValue.Length));
            _w.Write(oldValue);
        }

        void WriteBVarChar(string s)
        {
            _w.Write((byte)s.Length);
            _w.Write(Encoding.Unicode.GetBytes(s));
        }

        void WriteBigEndian16(int value)
        {
            _w.Write((byte)(value >> 8));
            _w.Write((byte)value);
        }

        static byte[] Unicode(string s)
        {
            return Encoding.Unicode.GetBytes(s);
        }
    }
}
