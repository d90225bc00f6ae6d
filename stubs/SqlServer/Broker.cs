// Stand-in for SQL Server: the part of Service Broker and query notifications that SqlDependency uses.
// A SELECT sent with a query notification header subscribes to the tables it reads; the first insert,
// update or delete in one of them sends the subscription's notification to its service's queue, where a
// WAITFOR(RECEIVE ...) picks it up. A subscription fires once.
using System.Collections.Concurrent;
using System.Security;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    public partial class Session
    {
        private static readonly object gate = new();
        private static readonly List<(string Database, HashSet<string> Tables, string Id, string Service)> subscriptions = new();
        private static readonly ConcurrentDictionary<string, BlockingCollection<string>> queues = new(StringComparer.OrdinalIgnoreCase);

        public (string Id, string Service)? Notify;
        private readonly Dictionary<string, object> variables = new(StringComparer.OrdinalIgnoreCase);

        private class Tables : TSqlFragmentVisitor
        {
            public readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase);
            public override void Visit(NamedTableReference t) => Names.Add(t.SchemaObject.BaseIdentifier.Value);
        }

        private void Subscribe(TSqlStatement stmt)
        {
            var tables = new Tables();
            stmt.Accept(tables);
            lock (gate) subscriptions.Add((Database, tables.Names, Notify.Value.Id, Notify.Value.Service));
        }

        private void Changed(TSqlStatement stmt)
        {
            var (target, info) = stmt switch
            {
                InsertStatement i => (i.InsertSpecification.Target, "insert"),
                UpdateStatement u => (u.UpdateSpecification.Target, "update"),
                DeleteStatement d => (d.DeleteSpecification.Target, "delete"),
                _ => (null, null)
            };
            if (target is not NamedTableReference table) return;
            lock (gate)
                foreach (var sub in subscriptions.Where(s => s.Database.Equals(Database, StringComparison.OrdinalIgnoreCase) && s.Tables.Contains(table.SchemaObject.BaseIdentifier.Value)).ToList())
                {
                    subscriptions.Remove(sub);
                    // The message carries a fixed database_id and sid, whereas SQL Server puts in
                    // the database's id and the subscriber's sid.
                    queues.GetOrAdd(sub.Service, _ => new()).Add(
                        "<qn:QueryNotification xmlns:qn=\"http://schemas.microsoft.com/SQL/Notifications/QueryNotification\" id=\"1\" type=\"change\" source=\"data\" " +
                        $"info=\"{info}\" database_id=\"5\" sid=\"0x01\"><qn:Message>{SecurityElement.Escape(SecurityElement.Escape(sub.Id))}</qn:Message></qn:QueryNotification>");
                }
        }

        private bool ExecuteBroker(TSqlStatement stmt, Dictionary<string, object> parameters, TdsWriter w, byte done)
        {
            switch (stmt)
            {
                case IfStatement i:
                    var branch = Convert.ToInt64(Scalar(db, $"SELECT CASE WHEN {Translate(i.Predicate)} THEN 1 ELSE 0 END")) == 1 ? i.ThenStatement : i.ElseStatement;
                    if (branch != null) Execute(branch, parameters, w, done);
                    return true;
                case CreateQueueStatement q:
                    Exec(db, "INSERT INTO sys_service_queues VALUES (@n)", ("@n", q.Name.BaseIdentifier.Value));
                    break;
                case CreateServiceStatement c:
                    Exec(db, "INSERT INTO sys_services VALUES (@n)", ("@n", c.Name.Value));
                    break;
                case DropServiceStatement d:
                    Exec(db, "DELETE FROM sys_services WHERE name = @n", ("@n", d.Name.Value));
                    break;
                case DropQueueStatement d:
                    Exec(db, "DELETE FROM sys_service_queues WHERE name = @n", ("@n", d.Name.BaseIdentifier.Value));
                    break;
                case DropProcedureStatement d:
                    foreach (var o in d.Objects) Exec(db, "DELETE FROM __routines WHERE NAME = @n", ("@n", o.BaseIdentifier.Value));
                    break;
                case BeginDialogStatement b:
                    // Only a new handle is stored in the variable; no conversation is created,
                    // unlike SQL Server.
                    variables[b.Handle.Name] = Guid.NewGuid();
                    break;
                case WaitForStatement { Statement: ReceiveStatement r } wait:
                    {
                        // The client's own command timeout is 30 s: an empty answer after at most 15 s lets it ask again.
                        int timeout = Math.Min(15000, Convert.ToInt32(wait.Timeout is VariableReference v ? parameters[v.Name] : Scalar(db, "SELECT " + Translate(wait.Timeout))));
                        var cols = new List<Column> { new() { Name = "message_type_name" }, new() { Name = "conversation_handle", Type = "uniqueidentifier" }, new() { Name = "message_body", Type = "xml" } };
                        w.ColMetadata(cols);
                        int count = 0;
                        if (queues.GetOrAdd(r.Queue.BaseIdentifier.Value, _ => new()).TryTake(out var body, timeout))
                        {
                            // At most one message is returned, whatever TOP asks for, and each one
                            // gets a fresh conversation handle rather than the handle of the
                            // conversation it came on.
                            w.Row(cols, ["http://schemas.microsoft.com/SQL/Notifications/QueryNotification", Guid.NewGuid(), body]);
                            count = 1;
                        }
                        w.Done(0x11, 0xC1, count, done);
                        return true;
                    }
            }
            // Other statements routed here, such as END CONVERSATION, a conversation timer or a
            // transaction statement, are not carried out, and the caller only writes a DONE token
            // for them.
            return false;
        }
    }
}
