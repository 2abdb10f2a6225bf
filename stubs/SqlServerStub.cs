// SQL Server stand-in, for the tests and the example: these machines have no SQL Server. A small
// TDS server on 127.0.0.1 that System.Data.SqlClient connects to; it takes any login. Each batch is
// split with ScriptDom and every statement is run by SQLite, one in-memory database per database
// name. It runs the statement forms that the library sends, and answers any other with an error.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Stubs;

public sealed class SqlServerStub : IDisposable
{
    private readonly TcpListener listener;
    /// <summary>
    /// Each database name has one SQLite connection shared by every client connection. A
    /// transaction begun by one client therefore also covers statements another client runs in that
    /// database, unlike SQL Server, which keeps sessions apart.
    /// </summary>
    private readonly Dictionary<string, SqliteConnection> databases = new(StringComparer.OrdinalIgnoreCase);
    private string loading = "master";

    public int Port { get; }

    public SqlServerStub(int port)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    public void Dispose() => listener.Stop();

    /// <summary>
    /// Runs a .sql file as a client batch would run, in the database that the file before it
    /// ended in (master at first).
    /// </summary>
    public void LoadFile(string path)
    {
        var batch = new Batch(this, loading, new BinaryWriter(Stream.Null), 0xFD);
        lock (databases)
            batch.Run(File.ReadAllText(path));
        loading = batch.DatabaseName;
    }

    internal SqliteConnection Database(string name)
    {
        // A database that does not exist yet is created empty on first use, so a login or USE with
        // any name succeeds, where SQL Server fails on an unknown database.
        if (!databases.TryGetValue(name, out var connection))
        {
            connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            databases[name] = connection;
        }
        return connection;
    }

    private void Serve(TcpClient client)
    {
        using var stream = client.GetStream();
        string login = "master", current = login;
        try
        {
            while (true)
            {
                var (type, reset, message) = Read(stream);
                var output = new MemoryStream();
                var w = new BinaryWriter(output, Encoding.Unicode);
                if (type == 0x12)
                    w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0, 0 });
                else if (type == 0x10)
                {
                    var name = Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, 68), 2 * BitConverter.ToUInt16(message, 70));
                    login = current = name == "" ? "master" : name;
                    EnvChange(w, current, "master");
                    Token(w, 0xE3, b => b.Write(new byte[] { 7, 5, 9, 4, 0xD0, 0, 0x34, 0 }));
                    Token(w, 0xAD, b => { b.Write(new byte[] { 1, 0x74, 0, 0, 4 }); VarChar(b, "Stubs"); b.Write(0x10000000); });
                    Done(w, 0xFD, 0, 0, 0);
                }
                else
                    current = Run(w, type == 0x03, message, reset ? login : current);
                Send(stream, output.ToArray());
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException)
        {
        }
    }

    /// <summary>
    /// Answers a SQL batch, or an RPC of sp_executesql (the statement, its declarations, then
    /// the values by name), run in database; returns the database that it ends in.
    /// </summary>
    private string Run(BinaryWriter w, bool rpc, byte[] message, string database)
    {
        var batch = new Batch(this, database, w, rpc ? (byte)0xFF : (byte)0xFD);
        ushort status = 0;
        try
        {
            var headers = BitConverter.ToInt32(message, 0);
            var sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
            if (rpc)
            {
                var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                r.ReadBytes(headers + 6);
                for (var i = 0; r.BaseStream.Position < message.Length; i++)
                {
                    var name = new string(r.ReadChars(r.ReadByte()));
                    r.ReadByte();
                    var value = ReadValue(r);
                    if (i == 0)
                        sql = (string)value;
                    else if (i > 1)
                        batch.Vars[name] = value;
                }
            }
            // Batches from all clients and all databases run one at a time, unlike SQL Server,
            // which runs sessions concurrently.
            lock (databases)
                batch.Run(sql);
        }
        catch (Exception e)
        {
            Token(w, 0xAA, b =>
            {
                // Every failure comes back with this one error number, state and class, whatever
                // its cause, unlike SQL Server, which sends each error's own number.
                b.Write(50000);
                b.Write(new byte[] { 1, 16 });
                b.Write((ushort)e.Message.Length);
                b.Write(Encoding.Unicode.GetBytes(e.Message));
                VarChar(b, "Stubs");
                VarChar(b, "");
                b.Write(1);
            });
            status = 2;
        }
        if (rpc)
        {
            w.Write((byte)0x79);
            w.Write(0);
        }
        Done(w, rpc ? (byte)0xFE : (byte)0xFD, status, 0, 0);
        return batch.DatabaseName;
    }

    private static (byte, bool, byte[]) Read(Stream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        byte type = 0;
        var reset = false;
        do
        {
            stream.ReadExactly(header);
            if (message.Length == 0)
                (type, reset) = (header[0], (header[1] & 0x08) != 0);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        } while ((header[1] & 0x01) == 0);
        return (type, reset, message.ToArray());
    }

    private static void Send(Stream stream, byte[] data)
    {
        for (var offset = 0; offset < data.Length; offset += 4088)
        {
            var length = Math.Min(4088, data.Length - offset);
            var last = offset + length == data.Length;
            stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, 1, 0 });
            stream.Write(data, offset, length);
        }
    }

    /// <summary>A parameter value of sp_executesql, in the types that AddWithValue sends.</summary>
    private static object ReadValue(BinaryReader r)
    {
        switch (r.ReadByte())
        {
            case 0x26:
                r.ReadByte();
                return r.ReadByte() switch { 0 => DBNull.Value, 2 => r.ReadInt16(), 4 => r.ReadInt32(), _ => r.ReadInt64() };
            case 0xE7:
                var max = r.ReadUInt16();
                r.ReadBytes(5);
                if (max == 0xFFFF)
                {
                    if (r.ReadUInt64() == ulong.MaxValue)
                        return DBNull.Value;
                    var plp = new MemoryStream();
                    for (int chunk; (chunk = r.ReadInt32()) != 0;)
                        plp.Write(r.ReadBytes(chunk));
                    return Encoding.Unicode.GetString(plp.ToArray());
                }
                var length = r.ReadUInt16();
                return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
            case 0x63:
                r.ReadBytes(9);
                return Encoding.Unicode.GetString(r.ReadBytes(r.ReadInt32()));
            case 0x6C:
                r.ReadBytes(2);
                var scale = r.ReadByte();
                var size = r.ReadByte();
                if (size == 0)
                    return DBNull.Value;
                var positive = r.ReadByte() == 1;
                var magnitude = r.ReadBytes(size - 1);
                Array.Resize(ref magnitude, 16);
                return new decimal(BitConverter.ToInt32(magnitude, 0), BitConverter.ToInt32(magnitude, 4), BitConverter.ToInt32(magnitude, 8), !positive, scale);
            case 0x6F:
                r.ReadByte();
                if (r.ReadByte() == 0)
                    return DBNull.Value;
                return new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddTicks(r.ReadUInt32() * 100000L / 3);
            case var type:
                throw new NotSupportedException($"The SQL Server stand-in does not read parameters of type 0x{type:X2}");
        }
    }

    internal static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
    {
        var data = new MemoryStream();
        body(new BinaryWriter(data, Encoding.Unicode));
        w.Write(token);
        w.Write((ushort)data.Length);
        w.Write(data.ToArray());
    }

    internal static void VarChar(BinaryWriter w, string text)
    {
        w.Write((byte)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
    }

    internal static void EnvChange(BinaryWriter w, string database, string old) =>
        Token(w, 0xE3, b => { b.Write((byte)1); VarChar(b, database); VarChar(b, old); });

    internal static void Done(BinaryWriter w, byte token, ushort status, ushort command, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }
}

/// <summary>One batch: runs its statements in order, with its variables, and writes the answer.</summary>
internal sealed class Batch(SqlServerStub server, string database, BinaryWriter w, byte done)
{
    private static readonly Sql160ScriptGenerator Generator = new();
    private long rowCount;

    public Dictionary<string, object> Vars { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string DatabaseName { get; private set; } = database;

    public void Run(string text)
    {
        var script = (TSqlScript)new TSql160Parser(true).Parse(new StringReader(text), out var errors);
        if (errors.Count > 0)
            throw new Exception(errors[0].Message);
        foreach (var batch in script.Batches)
            Run(batch.Statements);
    }

    private void Run(IEnumerable<TSqlStatement> statements)
    {
        foreach (var statement in statements)
            Run(statement);
    }

    private void Run(TSqlStatement statement)
    {
        switch (statement)
        {
            case UseStatement use:
                var old = DatabaseName;
                DatabaseName = use.DatabaseName.Value;
                SqlServerStub.EnvChange(w, DatabaseName, old);
                break;
            case BeginEndBlockStatement block:
                Run(block.StatementList.Statements);
                break;
            case TryCatchStatement tryCatch:
                try
                {
                    Run(tryCatch.TryStatements.Statements);
                }
                catch (Exception e)
                {
                    // The message stays in this variable after the CATCH block ends, while SQL
                    // Server's ERROR_MESSAGE() gives NULL outside a CATCH block.
                    Vars["@ERROR_MESSAGE"] = e.Message;
                    Run(tryCatch.CatchStatements.Statements);
                }
                break;
            case IfStatement check:
                if (Convert.ToInt64(Scalar($"SELECT CASE WHEN {Sql(check.Predicate)} THEN 1 ELSE 0 END")) == 1)
                    Run(check.ThenStatement);
                else if (check.ElseStatement != null)
                    Run(check.ElseStatement);
                break;
            case DeclareVariableStatement declare:
                foreach (var variable in declare.Declarations)
                    Vars[variable.VariableName.Value] = variable.Value == null ? DBNull.Value : Scalar("SELECT " + Sql(variable.Value));
                break;
            case SetVariableStatement set:
                // Unlike SQL Server, where a simple assignment sets @@ROWCOUNT to 1, an assignment
                // here leaves the row count of the last statement run by Execute.
                Vars[set.Variable.Name] = Scalar("SELECT " + Sql(set.Expression));
                break;
            case BeginTransactionStatement:
                // SQLite does not nest transactions, so a BEGIN TRANSACTION inside an open one
                // fails here, where SQL Server nests it and counts it in @@TRANCOUNT.
                Execute("BEGIN", 0);
                break;
            case CommitTransactionStatement:
                Execute("COMMIT", 0);
                break;
            case RollbackTransactionStatement:
                Execute("ROLLBACK", 0);
                break;
            case UpdateStatement update:
                Update(update.UpdateSpecification);
                break;
            case InsertStatement:
                Execute(Sql(statement), 0xC3);
                break;
            case DeleteStatement:
                Execute(Regex.Replace(Sql(statement), "^DELETE (?!FROM )", "DELETE FROM "), 0xC4);
                break;
            case SelectStatement or CreateTableStatement or CreateIndexStatement:
                Execute(Sql(statement), 0xC1);
                break;
            default:
                throw new NotSupportedException($"The SQL Server stand-in does not run {statement.GetType().Name}");
        }
    }

    /// <summary>
    /// T-SQL's "set @v = column" is read by a select before the update runs. An update with a
    /// FROM names its target by an alias of the FROM, which SQLite does not allow: the FROM reads
    /// the target table as a copy with its rowid, joined back to the row to be updated.
    /// </summary>
    private void Update(UpdateSpecification update)
    {
        var target = Sql(update.Target);
        var from = update.FromClause == null ? " FROM " + target : " " + Sql(update.FromClause);
        var condition = update.WhereClause == null ? "1 = 1" : Sql(update.WhereClause.SearchCondition);
        var sets = new List<string>();
        foreach (AssignmentSetClause set in update.SetClauses)
        {
            if (set.Variable != null)
                Vars[set.Variable.Name] = Scalar($"SELECT {Sql(set.NewValue)}{from} WHERE {condition}");
            else
                sets.Add(Sql(set));
        }

        if (update.FromClause == null)
        {
            Execute($"UPDATE {target} SET {string.Join(", ", sets)} WHERE {condition}", 0xC5);
            return;
        }
        var table = Regex.Match(from, $@"(\S+) AS {Regex.Escape(target)}\b");
        if (!table.Success)
            throw new NotSupportedException($"The SQL Server stand-in finds no table for {target}");
        from = from.Replace(table.Value, $"(SELECT rowid AS __rowid, * FROM {table.Groups[1]}) AS {target}");
        Execute($"UPDATE {table.Groups[1]} AS __target SET {string.Join(", ", sets)}{from} WHERE {target}.__rowid = __target.rowid AND ({condition})", 0xC5);
    }

    /// <summary>The fragment as SQLite text: no schema names, T-SQL's functions as variables or SQLite's.</summary>
    private static string Sql(TSqlFragment fragment)
    {
        Generator.GenerateScript(fragment, out var sql);
        sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.", "", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"\bERROR_MESSAGE\s*\(\s*\)", "@ERROR_MESSAGE", RegexOptions.IgnoreCase);
        return Regex.Replace(sql, "@@ROWCOUNT", "@ROWCOUNT", RegexOptions.IgnoreCase);
    }

    private SqliteCommand Command(string sql)
    {
        Vars["@ROWCOUNT"] = rowCount;
        var command = server.Database(DatabaseName).CreateCommand();
        command.CommandText = sql;
        foreach (Match name in Regex.Matches(sql, @"@\w+"))
        {
            if (command.Parameters.Contains(name.Value))
                continue;
            if (!Vars.TryGetValue(name.Value, out var value))
                throw new NotSupportedException($"Must declare the scalar variable \"{name.Value}\".");
            // Decimals reach SQLite as doubles, so values with more significant digits than a
            // double holds are rounded, where SQL Server would keep them exact.
            command.Parameters.AddWithValue(name.Value, value is decimal d ? (double)d : value);
        }
        return command;
    }

    private object Scalar(string sql)
    {
        using var command = Command(sql);
        return command.ExecuteScalar() ?? DBNull.Value;
    }

    /// <summary>
    /// Rows go out with the column types that the columns were declared with: smallint, int,
    /// numeric(19,5), datetime; any other column as nvarchar.
    /// </summary>
    private void Execute(string sql, ushort kind)
    {
        using var command = Command(sql);
        using var reader = command.ExecuteReader();
        if (reader.FieldCount == 0)
        {
            rowCount = Math.Max(0, reader.RecordsAffected);
            SqlServerStub.Done(w, done, 0x11, kind, rowCount);
            return;
        }

        var hasRow = reader.Read();
        var types = new char[reader.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)types.Length);
        for (var i = 0; i < types.Length; i++)
        {
            var declared = reader.GetDataTypeName(i).ToLowerInvariant();
            types[i] = declared.Contains("smallint") ? 's' : declared.Contains("int") ? 'i'
                : declared.Contains("num") || declared.Contains("dec") || declared == "real" ? 'n'
                : declared.Contains("date") ? 'd' : 't';
            w.Write(0);
            w.Write((ushort)1);
            w.Write(types[i] switch
            {
                's' => new byte[] { 0x26, 2 },
                'i' => new byte[] { 0x26, 4 },
                'n' => new byte[] { 0x6C, 17, 19, 5 },
                'd' => new byte[] { 0x6F, 8 },
                _ => new byte[] { 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 }
            });
            SqlServerStub.VarChar(w, reader.GetName(i));
        }

        for (rowCount = 0; hasRow; hasRow = reader.Read(), rowCount++)
        {
            w.Write((byte)0xD1);
            for (var i = 0; i < types.Length; i++)
                WriteValue(types[i], reader.GetValue(i));
        }
        SqlServerStub.Done(w, done, 0x11, 0xC1, rowCount);
    }

    private void WriteValue(char type, object value)
    {
        if (value is DBNull)
        {
            w.Write(type == 't' ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
            return;
        }
        var invariant = CultureInfo.InvariantCulture;
        switch (type)
        {
            case 's':
                w.Write((byte)2);
                w.Write(Convert.ToInt16(value, invariant));
                break;
            case 'i':
                w.Write((byte)4);
                w.Write(Convert.ToInt32(value, invariant));
                break;
            case 'n':
                var number = Math.Round(Convert.ToDecimal(value, invariant), 5);
                var bits = decimal.GetBits(decimal.Truncate(Math.Abs(number) * 100000m));
                w.Write(new byte[] { 17, (byte)(number < 0 ? 0 : 1) });
                w.Write(bits[0]);
                w.Write(bits[1]);
                w.Write(bits[2]);
                w.Write(0);
                break;
            case 'd':
                var date = value as DateTime? ?? DateTime.Parse((string)value, invariant);
                w.Write((byte)8);
                w.Write((date.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)(date.TimeOfDay.Ticks * 3 / 100000));
                break;
            default:
                var text = Encoding.Unicode.GetBytes(Convert.ToString(value, invariant));
                w.Write((ushort)text.Length);
                w.Write(text);
                break;
        }
    }
}
