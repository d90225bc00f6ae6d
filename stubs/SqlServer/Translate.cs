// Stand-in for SQL Server: rewrites a T-SQL statement where SQLite reads it differently (names, literals,
// concatenation, aliases, TOP, CONVERT, built-in functions, CREATE TABLE), and keeps what SQL Server's
// catalog statements record (roles, permissions, backup and restore).
using System.Text;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    public partial class Session
    {
        /// <summary>
        /// Fragments rendered in another form: token range start, end and the text that replaces it.
        /// </summary>
        private class Rewrites : TSqlFragmentVisitor
        {
            public readonly Dictionary<int, (int End, Func<string> Text)> Replace = new();
            public readonly Dictionary<int, Func<string>> Suffix = new();
            public readonly Func<TSqlFragment, string> Render;

            public Rewrites() => Render = f => Session.Render(f.ScriptTokenStream, f.FirstTokenIndex, f.LastTokenIndex, this);

            /// <summary>
            /// The style argument of CONVERT is dropped, so no date or number format style takes
            /// effect, unlike SQL Server, which formats the value by that style.
            /// </summary>
            public override void Visit(ConvertCall c) => Replace[c.FirstTokenIndex] = (c.LastTokenIndex, () => $"CAST({Render(c.Parameter)} AS {Text(c.DataType).Replace("(MAX)", "", StringComparison.OrdinalIgnoreCase)})");
            public override void Visit(CastCall c) => Replace[c.FirstTokenIndex] = (c.LastTokenIndex, () => $"CAST({Render(c.Parameter)} AS {Text(c.DataType).Replace("(MAX)", "", StringComparison.OrdinalIgnoreCase)})");

            public override void Visit(SelectScalarExpression e)
            {
                // NAME = expr
                if (e.ColumnName != null && e.ColumnName.FirstTokenIndex >= 0 && e.ColumnName.FirstTokenIndex < e.Expression.FirstTokenIndex)
                    Replace[e.FirstTokenIndex] = (e.LastTokenIndex, () => $"{Render(e.Expression)} AS \"{e.ColumnName.Value}\"");
            }

            public override void Visit(QuerySpecification q)
            {
                if (q.TopRowFilter == null) return;
                // PERCENT and WITH TIES are lost, so TOP 10 PERCENT becomes LIMIT 10, whereas SQL
                // Server returns that share of the rows.
                Replace[q.TopRowFilter.FirstTokenIndex] = (q.TopRowFilter.LastTokenIndex, () => "");
                Suffix[q.LastTokenIndex] = () => $" LIMIT {Render(q.TopRowFilter.Expression)}";
            }
        }

        private string Translate(TSqlFragment stmt)
        {
            var rewrites = new Rewrites();
            stmt.Accept(rewrites);
            return rewrites.Render(stmt).TrimEnd().TrimEnd(';');
        }

        private static string Render(IList<TSqlParserToken> tokens, int first, int last, Rewrites rewrites)
        {
            var sb = new StringBuilder();
            TSqlParserToken Next(int i, int step)
            {
                for (i += step; i >= 0 && i < tokens.Count; i += step)
                    if (tokens[i].TokenType is not (TSqlTokenType.WhiteSpace or TSqlTokenType.SingleLineComment or TSqlTokenType.MultilineComment)) return tokens[i];
                return null;
            }
            bool IsString(TSqlParserToken t) => t?.TokenType is TSqlTokenType.AsciiStringLiteral or TSqlTokenType.UnicodeStringLiteral;

            for (int i = first; i <= last; i++)
            {
                if (rewrites.Replace.TryGetValue(i, out var r))
                {
                    sb.Append(r.Text());
                    if (rewrites.Suffix.TryGetValue(r.End, out var sx)) sb.Append(sx());
                    i = r.End;
                    continue;
                }
                var t = tokens[i];
                var next = Next(i, 1);
                string text = t.Text;
                switch (t.TokenType)
                {
                    case TSqlTokenType.QuotedIdentifier when text.StartsWith('['):
                        text = "\"" + text[1..^1].Replace("]]", "]").Replace("\"", "\"\"") + "\"";
                        break;
                    case TSqlTokenType.UnicodeStringLiteral:
                        text = text[1..];
                        break;
                    case TSqlTokenType.User:
                        text = "USER_NAME()";
                        break;
                    case TSqlTokenType.Plus when IsString(Next(i, -1)) || IsString(next):
                        text = "||";
                        break;
                    case TSqlTokenType.Insert when next?.TokenType != TSqlTokenType.Into:
                        text = "INSERT INTO";
                        break;
                    case TSqlTokenType.Delete when next?.TokenType != TSqlTokenType.From:
                        text = "DELETE FROM";
                        break;
                    case TSqlTokenType.Left when next?.TokenType == TSqlTokenType.LeftParenthesis:
                        text = "PR_LEFT";
                        break;
                    case TSqlTokenType.Identifier or TSqlTokenType.QuotedIdentifier when next?.TokenType == TSqlTokenType.Dot:
                        {
                            string name = text.Trim('[', ']', '"');
                            if (name.Equals("dbo", StringComparison.OrdinalIgnoreCase))
                            {
                                text = "";
                                i = tokens.IndexOf(next);
                            }
                            else if (name.Equals("sys", StringComparison.OrdinalIgnoreCase))
                            {
                                text = "sys_";
                                i = tokens.IndexOf(next);
                            }
                            break;
                        }
                    case TSqlTokenType.Identifier when text.Equals("ISNULL", StringComparison.OrdinalIgnoreCase) && next?.TokenType == TSqlTokenType.LeftParenthesis:
                        text = "IFNULL";
                        break;
                }
                sb.Append(text);
                if (rewrites.Suffix.TryGetValue(i, out var suffix)) sb.Append(suffix());
            }
            return sb.ToString();
        }

        private string CreateTable(CreateTableStatement create)
        {
            var rewrites = new Rewrites();
            var parts = new List<string>();
            foreach (var cd in create.Definition.ColumnDefinitions)
            {
                string name = $"\"{cd.ColumnIdentifier.Value}\"";
                if (cd.IdentityOptions != null)
                {
                    // Any IDENTITY seed and increment are ignored and numbering follows SQLite's
                    // AUTOINCREMENT, whereas SQL Server starts at the seed and steps by the
                    // increment.
                    parts.Add($"{name} INTEGER PRIMARY KEY AUTOINCREMENT");
                    continue;
                }
                string type = Text(cd.DataType).Replace("(MAX)", "", StringComparison.OrdinalIgnoreCase);
                var sb = new StringBuilder($"{name} {type}");
                foreach (var c in cd.Constraints)
                {
                    if (c is NullableConstraintDefinition { Nullable: false }) sb.Append(" NOT NULL");
                    if (c is UniqueConstraintDefinition u) sb.Append(u.IsPrimaryKey ? " PRIMARY KEY" : " UNIQUE");
                }
                string upper = type.ToUpperInvariant();
                if (upper.Contains("CHAR") || upper.Contains("TEXT") || upper.Contains("UNIQUEIDENTIFIER")) sb.Append(" COLLATE NOCASE");
                if (cd.DefaultConstraint != null) sb.Append($" DEFAULT ({rewrites.Render(cd.DefaultConstraint.Expression)})");
                parts.Add(sb.ToString());
            }
            foreach (var u in create.Definition.TableConstraints.OfType<UniqueConstraintDefinition>())
                parts.Add($"{(u.IsPrimaryKey ? "PRIMARY KEY" : "UNIQUE")} ({string.Join(", ", u.Columns.Select(c => $"\"{c.Column.MultiPartIdentifier.Identifiers.Last().Value}\""))})");
            return $"CREATE TABLE \"{create.SchemaObjectName.BaseIdentifier.Value}\" ({string.Join(", ", parts)})";
        }

        /// <summary>
        /// Role members and permissions as sys.database_role_members and sys.database_permissions show
        /// them; a backup is a copy of the database file, a restore makes a database from one.
        /// </summary>
        private bool ExecuteCatalog(string procedure, List<string> args)
        {
            if (!procedure.Equals("sp_addrolemember", StringComparison.OrdinalIgnoreCase)) return false;
            Exec(db, "INSERT INTO sys_database_role_members VALUES (@r, @m)", ("@r", args[0]), ("@m", args[1]));
            return true;
        }

        private bool ExecuteCatalog(TSqlStatement stmt, Dictionary<string, object> parameters)
        {
            switch (stmt)
            {
                case AlterRoleStatement { Action: AddMemberAlterRoleAction add } role:
                    return ExecuteCatalog("sp_addrolemember", [role.Name.Value, add.Member.Value]);
                case AlterAuthorizationStatement a:
                    // The change of owner is only recorded as an AUTHORIZATION row, whereas SQL
                    // Server makes the principal the owner of the object.
                    Exec(db, "INSERT INTO sys_database_permissions VALUES ('AUTHORIZATION', @g, @o)", ("@g", a.PrincipalName.Value), ("@o", Text(a.SecurityTargetObject)));
                    return true;
                case GrantStatement g:
                    foreach (var p in g.Permissions)
                        foreach (var who in g.Principals)
                            Exec(db, "INSERT INTO sys_database_permissions VALUES (@p, @g, @o)", ("@p", string.Join(" ", p.Identifiers.Select(x => x.Value)).ToUpperInvariant()),
                                ("@g", who.Identifier.Value), ("@o", g.SecurityTargetObject == null ? "" : Text(g.SecurityTargetObject)));
                    return true;
                case BackupDatabaseStatement b:
                    {
                        // Only the first backup device is written, and it gets a plain copy of the
                        // database file, whereas SQL Server stripes a backup set across every
                        // listed device.
                        string file = Literal(b.Devices[0].PhysicalDevice);
                        File.Delete(file);
                        Exec(db, "VACUUM INTO @f", ("@f", file));
                        return true;
                    }
                case AlterDatabaseSetStatement a when Text(a).Contains("_BROKER", StringComparison.OrdinalIgnoreCase):
                    {
                        // A marker file stands in for Service Broker, which SQL Server enables or
                        // disables on the database itself.
                        string marker = Path.Combine(Program.DataFolder, a.DatabaseName.Value.ToLowerInvariant() + ".broker");
                        if (Text(a).Contains("DISABLE_BROKER", StringComparison.OrdinalIgnoreCase)) File.Delete(marker);
                        else File.WriteAllText(marker, "");
                        return true;
                    }
                case RestoreStatement r:
                    File.Copy(Literal(r.Devices[0].PhysicalDevice), Path.Combine(Program.DataFolder, r.DatabaseName.Value.ToLowerInvariant() + ".db"), true);
                    return true;
            }
            return false;
        }

        private static string Literal(ValueExpression v) => v is StringLiteral s ? s.Value : Text(v);
    }
}
