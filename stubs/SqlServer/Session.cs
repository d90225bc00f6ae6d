// Stand-in for SQL Server: one connection's session. T-SQL is parsed with ScriptDom; each statement is
// rewritten where SQLite reads it differently and run on the database's SQLite file. Results are typed as
// SQL Server would type them: a table column by its declared type, an expression by what it is.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    public class SqlError : Exception
    {
        public readonly int Number;
        public SqlError(int number, string message) : base(message) { Number = number; }
    }

    public partial class Session : IDisposable
    {
        private const string SchemaPrefix = " SET FMTONLY OFF; SET NO_BROWSETABLE ON; SET FMTONLY ON;";
        private const string SchemaSuffix = " SET FMTONLY OFF; SET NO_BROWSETABLE OFF;";

        public readonly string User, Database;
        private readonly SqliteConnection db;

        public Session(string user, string database)
        {
            User = user;
            Database = database;
            db = Open(database);
        }

        public void Dispose() => db.Dispose();

        private SqliteConnection Open(string database)
        {
            var cn = new SqliteConnection($"Data Source={Path.Combine(Program.DataFolder, database.ToLowerInvariant() + ".db")};Default Timeout=30");
            cn.Open();
            Exec(cn, "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS __routines(NAME TEXT PRIMARY KEY COLLATE NOCASE, PARAMS TEXT, BODY TEXT);" +
                     "CREATE TABLE IF NOT EXISTS sys_databases(name NVARCHAR COLLATE NOCASE, database_id INT, is_broker_enabled BIT);" +
                     "CREATE TABLE IF NOT EXISTS sys_database_role_members(ROLE NVARCHAR COLLATE NOCASE, MEMBER NVARCHAR COLLATE NOCASE);" +
                     "CREATE TABLE IF NOT EXISTS sys_database_permissions(PERMISSION_NAME NVARCHAR, GRANTEE NVARCHAR COLLATE NOCASE, OBJECT_NAME NVARCHAR);" +
                     "CREATE TABLE IF NOT EXISTS sys_services(name NVARCHAR COLLATE NOCASE); CREATE TABLE IF NOT EXISTS sys_service_queues(name NVARCHAR COLLATE NOCASE);" +
                     "CREATE TABLE IF NOT EXISTS sys_database_principals(name NVARCHAR COLLATE NOCASE, type NVARCHAR);");
            RefreshDatabases(cn);
            // USER_NAME gives the login name, whereas SQL Server gives the database user name,
            // which can differ from it.
            cn.CreateFunction("USER_NAME", () => User);
            cn.CreateFunction("GETDATE", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), false);
            // OBJECT_ID ignores its type argument, looks only at queue names and gives 1 rather
            // than an object id. SQL Server finds any kind of object.
            cn.CreateFunction("OBJECT_ID", (string name, string type) => Scalar(cn, "SELECT 1 FROM sys_service_queues WHERE name = @n", ("@n", name)), false);
            cn.CreateFunction("PR_LEFT", (string text, long n) => text?[..(int)Math.Min(n, text.Length)]);
            // last_insert_rowid reports the last insert on this connection into any table, whereas
            // SQL Server's SCOPE_IDENTITY is limited to identity values in the current scope.
            cn.CreateFunction("SCOPE_IDENTITY", () => Scalar(cn, "SELECT last_insert_rowid()"), false);
            using (var cmd = new SqliteCommand("SELECT NAME, PARAMS, BODY FROM __routines WHERE PARAMS IS NOT NULL", cn))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) RegisterFunction(cn, r.GetString(0), r.GetString(1), r.GetString(2));
            return cn;
        }

        /// <summary>
        /// sys.databases: one row per database file; the broker is on where a NAME.broker file is.
        /// </summary>
        private void RefreshDatabases(SqliteConnection cn)
        {
            Exec(cn, "DELETE FROM sys_databases");
            var files = Directory.GetFiles(Program.DataFolder, "*.db").Order().ToList();
            // database_id is 5 plus the file's place in name order, so adding a database file can
            // shift the other databases' ids, which stay fixed in SQL Server.
            for (int i = 0; i < files.Count; i++)
                Exec(cn, "INSERT INTO sys_databases VALUES (@n, @i, @b)", ("@n", Path.GetFileNameWithoutExtension(files[i])), ("@i", i + 5),
                    ("@b", File.Exists(Path.ChangeExtension(files[i], ".broker"))));
            cn.CreateFunction("DB_ID", () => 5 + files.IndexOf(Path.Combine(Program.DataFolder, Database.ToLowerInvariant() + ".db")));
        }

        private static void Exec(SqliteConnection cn, string sql, params (string, object)[] ps)
        {
            using var cmd = new SqliteCommand(sql, cn);
            foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v);
            cmd.ExecuteNonQuery();
        }

        private static object Scalar(SqliteConnection cn, string sql, params (string, object)[] ps)
        {
            using var cmd = new SqliteCommand(sql, cn);
            foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
            return cmd.ExecuteScalar();
        }

        /// <summary>
        /// A scalar function: SELECT of its RETURN expression, with its parameters bound.
        /// </summary>
        private void RegisterFunction(SqliteConnection cn, string name, string parameters, string body)
        {
            var names = parameters.Split(',', StringSplitOptions.RemoveEmptyEntries);
            string sql = Translate(Parse("SELECT " + body).Batches[0].Statements[0]);
            cn.CreateFunction(name, (object[] args) =>
            {
                using var cmd = new SqliteCommand(sql, cn);
                for (int i = 0; i < names.Length; i++) cmd.Parameters.AddWithValue(names[i], args[i] ?? DBNull.Value);
                return cmd.ExecuteScalar();
            }, false);
        }

        private static TSqlScript Parse(string sql)
        {
            var script = (TSqlScript)new TSql170Parser(false).Parse(new StringReader(sql), out var errors);
            if (errors.Count > 0) throw new SqlError(102, $"Incorrect syntax near '{Near(errors[0].Message)}'.");
            return script;
        }

        private static string Near(string message)
        {
            var m = Regex.Match(message, "near '([^']*)'|near \"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value + m.Groups[2].Value : message;
        }

        /// <summary>
        /// Runs a batch (or an sp_executesql call) and writes its results and DONE tokens.
        /// </summary>
        public void Run(string sql, Dictionary<string, object> parameters, TdsWriter w, List<(int Ordinal, string Name)> outputs)
        {
            bool rpc = outputs != null;
            variables.Clear();
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            if (Program.Log) Console.WriteLine($"[{Database}] {(rpc ? "RPC " : "")}{(Notify == null ? "" : $"(notification {Notify.Value.Id} to {Notify.Value.Service}) ")}{sql}");
            if (sql.Contains("databases", StringComparison.OrdinalIgnoreCase)) RefreshDatabases(db);
            try
            {
                if (sql.StartsWith(SchemaPrefix))
                {
                    string inner = sql[SchemaPrefix.Length..];
                    if (inner.EndsWith(SchemaSuffix)) inner = inner[..^SchemaSuffix.Length];
                    var stmt = Parse(inner).Batches[0].Statements[0];
                    var (cols, _) = Query(stmt, parameters, true);
                    w.ColMetadata(cols, true);
                    w.KeyInfo(cols);
                    w.Done(0, 0xC1, 0, done);
                }
                else
                    foreach (var batch in Parse(sql).Batches)
                        foreach (var stmt in batch.Statements)
                            Execute(stmt, parameters, w, done);
            }
            catch (Exception e)
            {
                var (number, message) = e switch
                {
                    SqlError se => (se.Number, se.Message),
                    SqliteException le => Map(le.Message),
                    _ => (50000, e.Message)
                };
                // Any error ends the whole batch here, while SQL Server goes on to the next
                // statement after many errors, such as a duplicate key.
                w.Error(number, message);
                w.Done(0x02, 0, 0, done);
            }
            if (rpc)
            {
                foreach (var (ordinal, name) in outputs)
                    if (variables.TryGetValue(name, out var value) && value is Guid g) w.ReturnValue(ordinal, name, g);
                w.ReturnStatus();
                w.Done(0, 0xE0, 0, 0xFE);
            }
            else w.Done(0, 0, 0);
        }

        private static (int, string) Map(string message)
        {
            Match m;
            if ((m = Regex.Match(message, "no such table: (?:\\w+\\.)?(\\w+)")).Success) return (208, $"Invalid object name '{m.Groups[1].Value}'.");
            if ((m = Regex.Match(message, "no such column: (?:\\w+\\.)?(\\w+)")).Success) return (207, $"Invalid column name '{m.Groups[1].Value}'.");
            if ((m = Regex.Match(message, "near \"([^\"]*)\": syntax error")).Success) return (102, $"Incorrect syntax near '{m.Groups[1].Value}'.");
            // Every UNIQUE failure is reported as a primary key violation naming the table,
            // whereas SQL Server names the constraint or index.
            if ((m = Regex.Match(message, "UNIQUE constraint failed: (\\w+)")).Success) return (2627, $"Violation of PRIMARY KEY constraint. Cannot insert duplicate key in object 'dbo.{m.Groups[1].Value}'.");
            if ((m = Regex.Match(message, "NOT NULL constraint failed: (\\w+)\\.(\\w+)")).Success) return (515, $"Cannot insert the value NULL into column '{m.Groups[2].Value}', table '{m.Groups[1].Value}'; column does not allow nulls.");
            if ((m = Regex.Match(message, "no such function: (\\w+)")).Success) return (195, $"'{m.Groups[1].Value}' is not a recognized built-in function name.");
            return (50000, message);
        }

        private void Execute(TSqlStatement stmt, Dictionary<string, object> parameters, TdsWriter w, byte done)
        {
            switch (stmt)
            {
                case SelectStatement:
                    {
                        var (cols, rows) = Query(stmt, parameters, false);
                        if (Notify != null) Subscribe(stmt);
                        w.ColMetadata(cols);
                        foreach (var row in rows) w.Row(cols, row);
                        w.Done(0x11, 0xC1, rows.Count, done);
                        return;
                    }
                case CreateTableStatement create:
                    Exec(db, CreateTable(create));
                    break;
                case CreateFunctionStatement f:
                    {
                        string name = f.Name.BaseIdentifier.Value;
                        string ps = string.Join(",", f.Parameters.Select(p => p.VariableName.Value));
                        var last = f.StatementList.Statements.Last();
                        if (last is BeginEndBlockStatement block) last = block.StatementList.Statements.Last();
                        // Only the expression of the last RETURN is kept and any statements before
                        // it are dropped, whereas SQL Server runs the whole function body.
                        string body = Text(((ReturnStatement)last).Expression);
                        Exec(db, "INSERT OR REPLACE INTO __routines VALUES (@n, @p, @b)", ("@n", name), ("@p", ps), ("@b", body));
                        RegisterFunction(db, name, ps, body);
                        break;
                    }
                case CreateProcedureStatement p:
                    Exec(db, "INSERT OR REPLACE INTO __routines VALUES (@n, NULL, @b)", ("@n", p.ProcedureReference.Name.BaseIdentifier.Value), ("@b", Text(p.StatementList)));
                    break;
                case ExecuteStatement e:
                    {
                        var proc = (e.ExecuteSpecification.ExecutableEntity as ExecutableProcedureReference)?.ProcedureReference?.ProcedureReference?.Name;
                        string name = proc?.BaseIdentifier.Value ?? "";
                        var args = (e.ExecuteSpecification.ExecutableEntity as ExecutableProcedureReference)?.Parameters.Select(a => Text(a.ParameterValue).Trim('\'')).ToList() ?? [];
                        if (!ExecuteCatalog(name, args))
                        {
                            if (Scalar(db, "SELECT BODY FROM __routines WHERE NAME = @n AND PARAMS IS NULL", ("@n", name)) is not string body)
                                throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
                            // The EXEC arguments are not bound to the procedure's parameters; its
                            // body sees the caller's parameters instead.
                            foreach (var inner in Parse(body).Batches.SelectMany(b => b.Statements)) Execute(inner, parameters, w, done);
                        }
                        break;
                    }
                case IfStatement or CreateQueueStatement or CreateServiceStatement or DropServiceStatement or DropQueueStatement or DropProcedureStatement
                    or BeginDialogStatement or BeginConversationTimerStatement or EndConversationStatement or ReceiveStatement
                    or BeginTransactionStatement or CommitTransactionStatement or RollbackTransactionStatement or WaitForStatement:
                    if (ExecuteBroker(stmt, parameters, w, done)) return;
                    break;
                case BeginEndBlockStatement block:
                    foreach (var inner in block.StatementList.Statements) Execute(inner, parameters, w, done);
                    return;
                // SET options, NOCOUNT among them, have no effect here, so row counts are still
                // sent.
                case SetOnOffStatement or PredicateSetStatement or SetCommandStatement:
                    break;
                default:
                    if (!ExecuteCatalog(stmt, parameters))
                    {
                        using var cmd = Command(Translate(stmt), parameters);
                        int count = cmd.ExecuteNonQuery();
                        int curcmd = stmt switch { InsertStatement => 0xC3, DeleteStatement => 0xC4, UpdateStatement => 0xC5, _ => 0 };
                        if (curcmd != 0 && count > 0) Changed(stmt);
                        w.Done(curcmd == 0 ? 0x01 : 0x11, curcmd, curcmd == 0 ? 0 : count, done);
                        return;
                    }
                    break;
            }
            w.Done(0x01, 0, 0, done);
        }

        private SqliteCommand Command(string sql, Dictionary<string, object> parameters)
        {
            var cmd = new SqliteCommand(sql, db);
            if (parameters != null)
                foreach (var (name, value) in parameters)
                    if (sql.Contains(name, StringComparison.OrdinalIgnoreCase))
                        cmd.Parameters.AddWithValue(name, value switch
                        {
                            Guid g => g.ToString(),
                            bool b => b ? 1 : 0,
                            DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                            decimal m => (double)m,
                            _ => value
                        });
            return cmd;
        }

        /// <summary>
        /// A SELECT: its columns typed as SQL Server types them, and its rows (none when schemaOnly).
        /// </summary>
        private (List<Column>, List<object[]>) Query(TSqlStatement stmt, Dictionary<string, object> parameters, bool schemaOnly)
        {
            using var cmd = Command(Translate(stmt), parameters);
            using var reader = cmd.ExecuteReader();
            var schema = reader.GetSchemaTable();
            var hints = (stmt as SelectStatement)?.QueryExpression is QuerySpecification q && !q.SelectElements.Any(e => e is SelectStarExpression)
                ? q.SelectElements.Select(e => e is SelectScalarExpression se ? TypeOf(se.Expression) : null).ToList() : null;
            var rows = new List<object[]>();
            while (!schemaOnly && reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
            var cols = new List<Column>();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                var info = schema.Rows[i];
                var c = new Column { Name = reader.GetName(i) };
                if (info["BaseColumnName"] is string baseColumn && info["BaseTableName"] is string table && table != "")
                {
                    string decl = (info["DataTypeName"] as string ?? "").ToUpperInvariant();
                    (c.Type, c.Scale) = MapType(decl);
                    c.BaseTable = table;
                    c.BaseColumn = baseColumn;
                    c.Key = info["IsKey"] is true;
                    c.Identity = info["IsAutoIncrement"] is true;
                    c.Nullable = info["AllowDBNull"] is not false && !c.Key;
                    c.Writable = !c.Identity;
                    // An identity column is always reported as int, whereas SQL Server reports its
                    // declared type, such as bigint.
                    if (c.Identity) c.Type = "int";
                }
                else if (hints != null && i < hints.Count && hints[i] != null) (c.Type, c.Scale) = hints[i].Value;
                else (c.Type, c.Scale) = ByValues(rows.Select(r => r[i]));
                if (c.Type == "decimal" && c.Scale < 0) c.Scale = rows.Select(r => r[i] is DBNull ? 0 : Convert.ToDecimal(r[i]).Scale).DefaultIfEmpty(0).Max();
                cols.Add(c);
            }
            foreach (var row in rows)
                for (int i = 0; i < row.Length; i++) row[i] = Value(row[i], cols[i].Type);
            return (cols, rows);
        }

        private static object Value(object v, string type)
        {
            if (v is DBNull) return v;
            return type switch
            {
                "datetime" => v is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture) : DateTime.FromOADate(Convert.ToDouble(v)),
                "uniqueidentifier" => v is byte[] b ? new Guid(b) : Guid.Parse(v.ToString()),
                "bit" => v is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToInt64(v) != 0,
                "nvarchar" => v is byte[] ? v : Convert.ToString(v, CultureInfo.InvariantCulture),
                _ => v
            };
        }

        private static (string, int) MapType(string decl)
        {
            var m = Regex.Match(decl, @"^\s*(\w+)\s*(?:\(\s*\d+\s*(?:,\s*(\d+))?\))?");
            int scale = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : -1;
            return m.Groups[1].Value switch
            {
                "BIT" => ("bit", 0),
                "TINYINT" => ("tinyint", 0),
                "SMALLINT" => ("smallint", 0),
                "INT" or "INTEGER" => ("int", 0),
                "BIGINT" => ("bigint", 0),
                "DECIMAL" or "NUMERIC" => ("decimal", scale < 0 ? 0 : scale),
                "MONEY" or "SMALLMONEY" => ("decimal", 4),
                "FLOAT" or "REAL" => ("float", 0),
                "DATETIME" or "DATE" or "DATETIME2" or "SMALLDATETIME" => ("datetime", 0),
                "UNIQUEIDENTIFIER" => ("uniqueidentifier", 0),
                "VARBINARY" or "BINARY" or "IMAGE" => ("varbinary", 0),
                _ => ("nvarchar", 0)
            };
        }

        private static (string, int) ByValues(IEnumerable<object> values)
        {
            var kinds = values.Where(v => v is not DBNull).Select(v => v.GetType()).Distinct().ToList();
            if (kinds.Count == 1 && kinds[0] == typeof(long))
                return values.All(v => v is DBNull || (long)v is >= int.MinValue and <= int.MaxValue) ? ("int", 0) : ("bigint", 0);
            if (kinds.Count > 0 && kinds.All(k => k == typeof(long) || k == typeof(double))) return ("float", 0);
            if (kinds.Count == 1 && kinds[0] == typeof(byte[])) return ("varbinary", 0);
            return ("nvarchar", 0);
        }

        /// <summary>
        /// The type of an expression that is not a table column, or null to take it from the values.
        /// </summary>
        private (string, int)? TypeOf(ScalarExpression e)
        {
            switch (e)
            {
                case ParenthesisExpression p: return TypeOf(p.Expression);
                case ConvertCall c: return MapType(Text(c.DataType).ToUpperInvariant());
                case CastCall c: return MapType(Text(c.DataType).ToUpperInvariant());
                case IntegerLiteral: return ("int", 0);
                case NumericLiteral n: return ("decimal", n.Value.Contains('.') ? n.Value.Length - n.Value.IndexOf('.') - 1 : 0);
                case StringLiteral: return ("nvarchar", 0);
                // IIF takes the type of its THEN branch only, whereas SQL Server chooses by the
                // type precedence of both branches.
                case IIfCall i: return TypeOf(i.ThenExpression);
                case FunctionCall f:
                    switch (f.FunctionName.Value.ToUpperInvariant())
                    {
                        case "COUNT": return ("int", 0);
                        case "COUNT_BIG": return ("bigint", 0);
                        case "GETDATE": return ("datetime", 0);
                        case "SCOPE_IDENTITY": return ("decimal", 0);
                        case "ISNULL": case "SUM": case "MAX": case "MIN": return TypeOf(f.Parameters[0]);
                    }
                    return null;
                // Calls without parentheses, CURRENT_TIMESTAMP among them, are typed nvarchar; SQL
                // Server types CURRENT_TIMESTAMP as datetime.
                case ParameterlessCall: return ("nvarchar", 0);
                case ColumnReferenceExpression c when c.MultiPartIdentifier != null:
                    // A bare column is typed from any table in the file that has a column of that
                    // name, whichever table the query actually reads.
                    return Scalar(db, "SELECT p.type FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' AND p.name = @c COLLATE NOCASE LIMIT 1",
                        ("@c", c.MultiPartIdentifier.Identifiers.Last().Value)) is string decl ? MapType(decl.ToUpperInvariant()) : null;
            }
            return null;
        }

        private static string Text(TSqlFragment f)
        {
            var sb = new StringBuilder();
            for (int i = f.FirstTokenIndex; i <= f.LastTokenIndex; i++) sb.Append(f.ScriptTokenStream[i].Text);
            return sb.ToString();
        }
    }
}
