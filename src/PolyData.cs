/*
 * Wraps access to one SQL Server database, or to an HTTP query service when ApiUrl is set, for
 * reading scalars and tables, running commands and saving edited DataRows back. A constructor or
 * Init hands a connection string to Build, which records server, database, authentication mode and
 * the current user and groups. GetDataQuery can attach the schema of a main table to a result
 * under the "TableMain" extended property, and SaveDataRow and GetPrimaryWhere depend on it to
 * build INSERT, UPDATE and DELETE statements. SQL failures pass through SQLError, which can ask
 * the caller's loop to retry after a pause, and otherwise through OnWarning, which raises the
 * Warning event only when the caller asked for warnings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

// ReSharper disable once CheckNamespace
namespace PridaRen;

/// <summary>
/// Signature of the SqlNotification event, raised by OnDependencyChange when a query notification
/// reports an insert.
/// </summary>
public delegate void SQLNotification();

/// <summary>
/// Holds one connection's settings plus the state shared by its query methods, so one instance
/// serves one database or one API endpoint.
/// </summary>
public class PolyData
{
    /// <summary>
    /// Stays empty until Build receives a non-empty string; every direct SQL call opens a new
    /// connection from it.
    /// </summary>
    public string ConnectionString;
    /// <summary>
    /// Upper-cased data source parsed from the connection string by Build.
    /// </summary>
    public string? Server;
    public string? Database;
    /// <summary>
    /// Result of SELECT USER, or empty when that query fails; UserAndGroups, UpdateDataBase and
    /// GetConfig rely on it.
    /// </summary>
    public string? Username;
    /// <summary>
    /// True when the connection string asks for Windows authentication, as detected in Build.
    /// </summary>
    public bool WinCnx;
    /// <summary>
    /// Set to true by Build when the server name starts with one of this machine's IP addresses; it
    /// is never set back to false there.
    /// </summary>
    public bool IpIsServer;
    /// <summary>
    /// When not null, GetDataQuery always posts to this URL, and GetDataScalar does so too when
    /// ApiKey is also set.
    /// </summary>
    public string? ApiUrl;
    public string? ApiKey;
    /// <summary>
    /// Milliseconds; PostWs divides it by 1000 to get whole seconds.
    /// </summary>
    public int ApiTimeOut;
    /// <summary>
    /// Text read from TIERS for the current user; UserAndGroups splits it on commas, pipes or
    /// semicolons.
    /// </summary>
    public string? Groups;
    /// <summary>
    /// Message of the last SqlException handled by SQLError; SaveDataRow handles its own SQL errors
    /// and leaves it unchanged.
    /// </summary>
    public string LastError;
    /// <summary>
    /// Retry counter shared by GetDataScalar, ExecuteQuery and SaveDataRow; each resets it to 0
    /// just before its own retry loop.
    /// </summary>
    private int nbRetry;

    #region Constructors

    /// <summary>
    /// Leaves the instance unconnected; Init must run before any direct SQL call.
    /// </summary>
    public PolyData()
    {
        ConnectionString = "";
        LastError = "";
    }
    /// <summary>
    /// API mode: ConnectionString stays empty, so the user and group lookups in SetUserAndGroup
    /// succeed only through the API path of GetDataScalar.
    /// </summary>
    public PolyData(string apiurl, string apikey, int timeout)
    {
        ConnectionString = "";
        LastError = "";
        ApiUrl = apiurl;
        ApiKey = apikey;
        ApiTimeOut = timeout;

        SetUserAndGroup();
    }

    /// <summary>
    /// Builds the connection string from its parts through Init.
    /// </summary>
    public PolyData(string server, string database, string userName, string password, bool wincnx)
    {
        ConnectionString = "";
        LastError = "";
        Init(server, database, userName, password, wincnx);
    }

    /// <summary>
    /// An empty string makes Build return at once, leaving the instance unconnected.
    /// </summary>
    public PolyData(string connectionString)
    {
        ConnectionString = "";
        LastError = "";
        Build(connectionString);
    }
    #endregion

    #region public functions
    /// <summary>
    /// Composes a connection string and passes it to Build. For example server "SRV", database
    /// "DB", user "sa", password "" and no Windows login give "data source=SRV;initial
    /// catalog=DB;persist security info=True;Encrypt=False;user id=sa;workstation
    /// id=&lt;machine&gt;;packet size=4096", with no password part.
    /// </summary>
    public void Init(string server, string database, string userName, string password, bool windowsConnexion)
    {
        Build((windowsConnexion ? "Integrated Security=SSPI;" : "") + "data source=" + server +
              ";initial catalog=" + database +
              ";persist security info=True;" +
              "Encrypt=False;" +
              "user id=" + userName + 
              ";workstation id=" + Environment.MachineName + 
              ";packet size=4096" +
              (password == "" ? "" : ";password=" + password));
    }

    /// <summary>
    /// Stores the connection string and derives the other connection fields from it; the order
    /// matters because SetUserAndGroup already queries through ConnectionString.
    /// </summary>
    private void Build(string connectionString)
    {
        if (connectionString == "") return;
        ConnectionString = connectionString;
        // The SqlConnection is only used to parse DataSource and Database and is never opened.
        var cn = new SqlConnection(ConnectionString + ";Command Timeout = 5");
        Server = cn.DataSource.ToUpper();
        Database = cn.Database.ToUpper();
        cn.Close();
        // Spaces are removed first so "Integrated Security = SSPI" still matches; both tests
        // always run because of the non-short-circuit |, and the trusted_connection test needs a
        // trailing semicolon.
        WinCnx = (ConnectionString.Replace(" ", "").Contains("integratedsecurity=sspi", StringComparison.OrdinalIgnoreCase) |
                  ConnectionString.Replace(" ", "").Contains("trusted_connection=true;", StringComparison.OrdinalIgnoreCase));
        SetUserAndGroup();
        if (Database.StartsWith("SQPX_")) TestKey();

        var localIPs = Dns.GetHostEntry(Dns.GetHostName());
        foreach (var localIP in localIPs.AddressList.Where(localIP => Server.StartsWith(localIP.ToString())))
        {
            IpIsServer = true;
            break;
        }
    }

    /// <summary>
    /// The user query runs with warnings on, no exception and a 5-second timeout; when it yields
    /// nothing, Groups keeps its previous value.
    /// </summary>
    private void SetUserAndGroup()
    {
        Username = (string?)GetDataScalar("SELECT USER", true, false, 5) ?? "";
        if (Username == "") return;
        Groups = (string?)GetDataScalar("SELECT GROUPE_UTILISATEUR FROM TIERS WHERE UTILISATEUR_SEQUOIA = 1 AND DESIGNATION = USER") ?? "";
    }

    private static void TestKey()
    {
    }

    /// <summary>
    /// Returns "" when the service broker is off, "ok" once the subscription is registered, or the
    /// exception message. SqlDependency.Start must come before the dependency is created, and the
    /// dependency must be attached before the command executes, because that execution registers
    /// the subscription.
    /// </summary>
    public string StartNotification()
    {
        if (!SQLNotificationIsActive()) return "";
        try
        {
            SqlDependency.Start(ConnectionString);
            using var myConnection = new SqlConnection(ConnectionString);
            using var myCommand = new SqlCommand("SELECT MESSAGE FROM dbo.MESSAGE", myConnection);
            myConnection.Open();
            var dependency = new SqlDependency(myCommand);
            dependency.OnChange += OnDependencyChange;
            myCommand.ExecuteNonQuery();
            return "ok";
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    /// <summary>
    /// A query notification fires only once, so the handler detaches itself and calls
    /// StartNotification to subscribe again; only Insert notifications raise SqlNotification.
    /// </summary>
    private void OnDependencyChange(object sender, SqlNotificationEventArgs e)
    {
        if (e.Info == SqlNotificationInfo.Insert) SqlNotification?.Invoke();
        ((SqlDependency)sender).OnChange -= OnDependencyChange;
        StartNotification();
    }

    /// <summary>
    /// Outcomes reported by SaveDataRow.
    /// </summary>
    public enum SaveResponse
    {
        UnChanged,
        SQLError,
        StopEvt,
        DrNothing,
        NoTableMain,
        Detached,
        NoPrimaryKey,
        Ok
    }

    /// <summary>
    /// Returns the first column of the first row, null for a database NULL, and "" on a null query
    /// or on failure unless throwException is set. A timeout of 0 leaves the command without a time
    /// limit.
    /// </summary>
    public object? GetDataScalar(string sql, bool warning = false, bool throwException = false, int timeout = 0)
    {
        // A null query gives "", not null.
        if (sql == null) return "";

        // Api and scalar
        if (ApiUrl != null)
        {
            // The request fields are built whenever ApiUrl is set, but they are sent only when
            // ApiKey is also set; otherwise the call falls through to SQL.
            var param = new Dictionary<string, string>
            {
                { "key", ApiKey ?? "" },
                { "query", sql },
                { "scalar", "true" },
                { "outputformat", "xml" }
            };
            if (ApiKey != null) return Http.GetDataScalarFromLandevikApi(ApiUrl!, ApiKey, param, ApiTimeOut);
        }

        // One connection and command serve every retry; each branch closes the connection before
        // leaving or retrying.
        var cn = new SqlConnection(ConnectionString);
        var cmd = new SqlCommand(sql, cn) {CommandTimeout = timeout};
        nbRetry = 0;
        while (true)
        {
            try
            {
                cn.Open();
                var result = cmd.ExecuteScalar();
                cn.Close();
                // DBNull becomes null so callers' ?? defaults apply.
                return result == DBNull.Value ? null : result;
            }
            catch (SqlException e)
            {
                cn.Close();
                // SQLError has already slept one second before it answers "retry"; five retries
                // allow up to six attempts.
                if (SQLError(e, sql, warning) == "retry" && nbRetry < 5)
                {
                    nbRetry++;
                    continue;
                }

                break;
            }
            catch (Exception e)
            {
                cn.Close();
                OnWarning(e.Message, sql, warning);
                break;
            }
        }

        // A message-less exception; CompileFunction catches it to fall back to the original text.
        if (throwException) throw new Exception();
        return "";
    }

    /// <summary>
    /// Fills a DataTable from a query. When _dt is given, schema work is skipped and rows are added
    /// to it; structureOnly returns the prepared empty table, getTableMain returns only the schema,
    /// and nothingIfZero turns an empty result into null.
    /// </summary>
    public DataTable? GetDataQuery(string sql, string tableMain = "", bool warning = false, bool structureOnly = false,
        bool nothingIfZero = false, DataTable? _dt = null, int timeOut = 240, bool getTableMain = false, bool throwException = false)
    {
        // An empty query returns the passed table unchanged, which may be null.
        if (sql == "") return _dt;

        // API mode blocks on PostWs and reads its XML into a table; a "__ERR" column or unreadable
        // text, such as an "ERR:" reply, yields null.
        if (ApiUrl != null)
        {
            var rep = PostWs(sql).Result;
            if (rep == null) return null;
            try
            {
                var table = new DataTable();
                table.ReadXml(new StringReader(rep));
                return table.Columns.Contains("__ERR") ? null : table;
            }
            catch
            {
                return null;
            }
        }

        // The retry count is kept here, as the main table's own query below runs through this
        // method too.
        var retry = 0;
        while (true)
        {
            try
            {
                // Guards against a caller passing null explicitly.
                tableMain ??= "";
                var dt = _dt ?? new DataTable(tableMain);
                var cn = new SqlConnection(ConnectionString);
                var sqlda = new SqlDataAdapter(new SqlCommand(sql, cn) {CommandTimeout = timeOut});
                if (_dt == null)
                {
                    // The schema is read only when a main table, a structure-only result or a
                    // main-table schema is wanted.
                    if (tableMain != "" | structureOnly | getTableMain)
                    {
                        sqlda.FillSchema(dt, SchemaType.Mapped);
                        // This early return serves the recursive main-table lookup below.
                        if (getTableMain) return dt;
                    }

                    if (tableMain != "")
                    {
                        // Recursive call that returns the full schema of the main table, including
                        // its primary key and identity column, which SaveDataRow and
                        // GetPrimaryWhere later read from the "TableMain" property.
                        var dtmain = GetDataQuery($"SELECT * FROM [{tableMain}]", "", false, false, false, null, 240,
                            true);
                        if (dtmain != null)
                        {
                            dt.ExtendedProperties.Add("TableMain", dtmain);
                            // Query columns absent from the main table, such as joined or computed
                            // ones, accept nulls so new rows aren't refused.
                            foreach (DataColumn dc in dt.Columns)
                                if (!dtmain.Columns.Contains(dc.ColumnName))
                                    dc.AllowDBNull = true;
                            // When the query's own schema has no key, one is copied from the main
                            // table's key; a key column missing from the query is replaced by a
                            // new DataColumn, and any failure adding the constraint is only
                            // reported as a warning.
                            if (dt.PrimaryKey.Length == 0)
                                try
                                {
                                    var pk = new List<DataColumn>();
                                    foreach (var x in dtmain.PrimaryKey) pk.Add(dt.Columns[x.ColumnName] ?? new DataColumn());
                                    dt.Constraints.Add(new UniqueConstraint(pk.ToArray(), true));
                                }
                                catch (Exception ex)
                                {
                                    OnWarning(ex.Message, sql, warning);
                                }
                        }
                    }
                    else
                    {
                        // Without a main table all constraints are dropped and all columns allow
                        // nulls, so any result shape can be filled.
                        dt.PrimaryKey = null;
                        dt.Constraints.Clear();
                        foreach (DataColumn dc in dt.Columns) dc.AllowDBNull = true;
                    }

                    if (structureOnly) return dt;
                }

                sqlda.Fill(dt);
                // A single column with this name prefix has its rows joined into one row, so rows
                // "<a/>" and "<b/>" become one row "<a/><b/>".
                if (dt.Columns.Count == 1 && dt.Columns[0].ColumnName.StartsWith("XML_F52E2B61"))
                {
                    string t = "";
                    foreach (DataRow x in dt.Rows) t += x[0]?.ToString();
                    dt.Rows.Clear();
                    dt.Rows.Add(new object[] { t });
                }

                // Columns named polydata_... are turned into running totals after the fill.
                FillPolyDataCumul(dt);
                if (nothingIfZero && (dt.Rows.Count == 0)) return null;
                return dt;
            }
            catch (SqlException ex)
            {
                // Only SqlExceptions are retried or rethrown; any other exception produces a
                // warning and a null result.
                if (SQLError(ex, sql, warning) == "retry" && retry < 5)
                {
                    retry++;
                    continue;
                }

                if (throwException) throw new Exception(ex.Message);
                break;
            }
            catch (Exception ex)
            {
                OnWarning(ex.Message, sql, warning);
                break;
            }
        }

        return null;
    }

    /// <summary>
    /// Writes one edited row to the table held in its table's "TableMain" property: a deleted row
    /// becomes a DELETE (or a move to the trash for ET_GLOBAL), an added row an INSERT and any
    /// other row an UPDATE of changed columns. Success calls AcceptChanges; failure usually calls
    /// RejectChanges.
    /// </summary>
    public SaveResponse SaveDataRow(DataRow dr, bool warning = false, string fieldUpdate = "")
    {
        if (dr == null) return SaveResponse.DrNothing;
        if (dr.RowState == DataRowState.Detached) return SaveResponse.Detached;
        var dt = dr.Table;
        if (dt == null) return SaveResponse.DrNothing;
        // A table named "TableStructure" is refused before any property lookup.
        if (dt.TableName == "TableStructure") return SaveResponse.NoTableMain;
        if (dt.ExtendedProperties["TableMain"] is not DataTable dtMain)
        {
            OnWarning("Vous Tentez de sauvegardez un Datarow sans indication de Table Principale", "", warning);
            return SaveResponse.NoTableMain;
        }

        if (dr.RowState == DataRowState.Deleted)
        {
            // For ET_GLOBAL rows not already trashed, deletion becomes a move to the trash when
            // the flux type doesn't set STOP_CORBEILLE, no line of the document has a predecessor
            // or is the predecessor of another line, and no document has a REF_DEPART equal to
            // this one's REF_INTERNE.
            if (dtMain.TableName == "ET_GLOBAL" && dt.Columns.Contains("TYPE") && dtMain.Columns.Contains("TYPE") && dtMain.Columns.Contains("TYPE_CORBEILLE") && $"{dr["TYPE", DataRowVersion.Original]}" != "Corbeille")
            {
                var fluxType = (string?)General.Isnull(dr["TYPE", DataRowVersion.Original], "") ?? "";
                if (!(bool)(GetDataScalar($"SELECT ISNULL(STOP_CORBEILLE, 0) FROM FLUX_TYPE WHERE FLUX_TYPE = '{fluxType.Replace("'", "''")}'") ?? false))
                    if ((int)(GetDataScalar($"SELECT COUNT(*) FROM ET_GLOBAL E INNER JOIN LG_GLOBALE L ON E.ID = L.ID_ET INNER JOIN LG_GLOBALE LL ON L.PREDECESSEUR = LL.ID WHERE E.ID = '{dr["ID", DataRowVersion.Original].ToString()!.Replace("'", "''")}'") ?? 0) == 0)
                        if ((int)(GetDataScalar($"SELECT COUNT(*) FROM ET_GLOBAL E INNER JOIN LG_GLOBALE L ON E.ID = L.ID_ET INNER JOIN LG_GLOBALE LL ON L.ID = LL.PREDECESSEUR WHERE E.ID = '{dr["ID", DataRowVersion.Original].ToString()!.Replace("'", "''")}'") ?? 0) == 0)
                            if ((int)(GetDataScalar($"SELECT COUNT(*) FROM ET_GLOBAL E INNER JOIN ET_GLOBAL EE ON E.REF_INTERNE = EE.REF_DEPART WHERE E.ID = '{dr["ID", DataRowVersion.Original].ToString()!.Replace("'", "''")}'") ?? 0) == 0)
                            {
                                // Corbeille
                                dr.RejectChanges();
                                // RejectChanges has restored the row, so its current values are
                                // readable again. Older trashed copies whose REF_INTERNE ends with
                                // this one are renamed with a leading "_", then this row is
                                // trashed keeping its former type in TYPE_CORBEILLE.
                                ExecuteQuery($"UPDATE ET_GLOBAL SET REF_INTERNE = '_' + REF_INTERNE WHERE REF_INTERNE LIKE '%{dr["REF_INTERNE"].ToString()!.Replace("'", "''")}' AND TYPE = 'Corbeille'");
                                ExecuteQuery($"UPDATE ET_GLOBAL SET TYPE = 'Corbeille', REF_INTERNE = '_' + REF_INTERNE, TYPE_CORBEILLE = '{$"{dr["TYPE"]}".Replace("'", "''")}' WHERE ID = '{dr["ID"].ToString()!.Replace("'", "''")}'");
                                dr["TYPE"] = "Corbeille";
                                dr["REF_INTERNE"] = $"_{dr["REF_INTERNE"]}";
                                OnWarning("Votre document a été mis dans la corbeille, menu Historique.", "", false);
                                return SaveResponse.Ok;
                            }
            }

            // Default function
            var whereClause = GetPrimaryWhere(dr);
            // An empty clause means no primary key could be found for the row.
            if (whereClause == "") return SaveResponse.NoPrimaryKey;
            // ExecuteQuery signals failure with -2; the deleted row is then restored.
            if (ExecuteQuery("DELETE " + dtMain.TableName + " " + whereClause, warning) == -2)
            {
                dr.RejectChanges();
                return SaveResponse.SQLError;
            }

            // AcceptChanges on a deleted row removes it from its table.
            dr.AcceptChanges();
            return SaveResponse.Ok;
        }

        // strSql1 collects the INSERT column list; strSql2 starts the value list as "SELECT " for
        // an INSERT ... SELECT, or the "UPDATE ... SET " list otherwise.
        var strSql1 = "INSERT " + dtMain.TableName + "(";
        var strSql2 = dr.RowState != DataRowState.Added ? "UPDATE " + dtMain.TableName + " SET " : "SELECT ";
        var identityColumn = "";
        var cn = new SqlConnection(ConnectionString);
        // A timeout of 0 leaves the save without a time limit.
        var cmd = new SqlCommand {Connection = cn, CommandTimeout = 0};
        foreach (DataColumn dc in dtMain.Columns)
        {
            // The identity column is noted before it is skipped, so its new value can be read back
            // after the insert.
            if (dc.AutoIncrement) identityColumn = dc.ColumnName;
            // Identity, read-only and columns missing from the query table are never written.
            if (dc is not { AutoIncrement: false, ReadOnly: false } || !dt.Columns.Contains(dc.ColumnName)) continue;
            if (dr.RowState == DataRowState.Added)
            {
                strSql1 = strSql1 + "[" + dc.ColumnName + "],";
                // A null in a new row becomes GETDATE() for DATE_CREATION, USER for CREATEUR and
                // NULL otherwise.
                if (dr[dc.ColumnName] == DBNull.Value)
                {
                    if (dc.ColumnName == "DATE_CREATION") strSql2 += "GETDATE()" + ",";
                    else if (dc.ColumnName == "CREATEUR") strSql2 += "USER" + ",";
                    else strSql2 += "NULL,";
                }
                else
                {
                    // Non-null values are sent as parameters named after their columns instead of
                    // being written into the text.
                    var cmdParam = new SqlParameter("@" + dc.ColumnName, General.GetSQLType(dr, dc));
                    cmd.Parameters.Add(cmdParam);
                    strSql2 = strSql2 + "@" + dc.ColumnName + ",";
                }
            }
            else if (dc.ColumnName == "DATE_MODIFICATION") strSql2 = strSql2 + "[" + dc.ColumnName + "]=GETDATE()" + ",";
            else if (dc.ColumnName == "CREATEUR_MODIFICATION") strSql2 = strSql2 + "[" + dc.ColumnName + "]=USER,";
            else if (General.Isnull(dr[dc.ColumnName, DataRowVersion.Current], "")!.ToString() != General.Isnull(dr[dc.ColumnName, DataRowVersion.Original], "")!.ToString()
                     || General.IsBytesChanged(dc, dr) || dc.ColumnName == fieldUpdate || fieldUpdate == "*")
            {
                strSql2 = strSql2 + "[" + dc.ColumnName + "]=";
                if (dr[dc.ColumnName] == DBNull.Value) strSql2 += "NULL,";
                else
                {
                    var cmdParam = new SqlParameter("@" + dc.ColumnName, General.GetSQLType(dr, dc));
                    cmd.Parameters.Add(cmdParam);
                    strSql2 = strSql2 + "@" + dc.ColumnName + ",";
                }
            }
        }

        string cmdSql;
        // Trailing commas are cut off; an insert of A and null B gives "INSERT T([A],[B])SELECT
        // @A,NULL", plus " SELECT SCOPE_IDENTITY()" when an identity column exists.
        if (dr.RowState == DataRowState.Added)
            cmdSql = strSql1[..(strSql1.Length - 1)] + ")" + strSql2[..(strSql2.Length - 1)] + (identityColumn != "" ? " SELECT SCOPE_IDENTITY()" : "");
        else
        {
            var whereClause = GetPrimaryWhere(dr);
            // Without a key the update can't be targeted, so the row's edits are discarded.
            if (whereClause == "")
            {
                dr.RejectChanges();
                return SaveResponse.NoPrimaryKey;
            }

            cmdSql = strSql2[..(strSql2.Length - 1)] + whereClause;
        }

        cmd.CommandText = cmdSql;
        nbRetry = 0;
        while (true)
        {
            try
            {
                cn.Open();
                // ExecuteScalar returns the new identity for inserts; for updates the value is
                // ignored.
                var identity = cmd.ExecuteScalar();
                cn.Close();
                // The new identity is copied back into the row. The column must briefly be
                // writable to accept the value. SCOPE_IDENTITY, read in the insert's own batch,
                // gives the identity generated by this insert alone.
                if (identityColumn != "" && dr.RowState == DataRowState.Added && dr.Table.Columns.Contains(identityColumn))
                {
                    var col = dr.Table.Columns[identityColumn];
                    if (col != null)
                    {
                        col.AutoIncrement = false;
                        col.ReadOnly = false;
                        dr[col.ColumnName] = identity;
                        col.AutoIncrement = true;
                        col.ReadOnly = true;
                    }
                }

                dr.AcceptChanges();
                return SaveResponse.Ok;
            }
            catch (SqlException sqlerr)
            {
                cn.Close();
                // A fixed trigger-abort sentence is stripped so only the trigger's own message
                // remains.
                string errMsg = sqlerr.Message.Replace("La transaction s'est terminée dans le déclencheur. Le traitement a été abandonné.", "");
                // These two error numbers are retried here up to five times with a one-second
                // pause, without going through SQLError.
                if (sqlerr.Number == 3609 | sqlerr.Number == 1205)
                    if (nbRetry < 5)
                    {
                        nbRetry++;
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }

                // After its retries, error 3609 gets a fixed message telling the user to try again
                // later.
                if (sqlerr.Number == 3609) errMsg = "L'enregistrement ne peut-être validé sur la base de données. Veuillez retenter ulterieurement";
                dr.RejectChanges();
                if (warning) OnWarning(errMsg, "", true);
                return SaveResponse.SQLError;
            }
            catch (Exception e)
            {
                cn.Close();
                dr.RejectChanges();
                if (warning) OnWarning(e.Message, "", true);
                return SaveResponse.SQLError;
            }
        }
    }

    /// <summary>
    /// Returns the affected row count, 0 for a null query and -2 after a failure; callers tell an
    /// unmatched statement (0) from an error (-2) this way.
    /// </summary>
    public int ExecuteQuery(string sql, bool warning = false, int timeOut = 0)
    {
        if (sql == null) return 0;
        var cn = new SqlConnection(ConnectionString);
        var cmd = new SqlCommand(sql, cn) {CommandTimeout = timeOut};
        nbRetry = 0;
        while (true)
        {
            try
            {
                cn.Open();
                var ret = cmd.ExecuteNonQuery();
                cn.Close();
                return ret;
            }
            catch (SqlException e)
            {
                cn.Close();
                if (SQLError(e, sql, warning) == "retry" && nbRetry < 5)
                {
                    nbRetry++;
                    continue;
                }

                break;
            }
            catch (Exception e)
            {
                cn.Close();
                OnWarning(e.Message, sql, warning);
                break;
            }
        }

        return -2;
    }

    /// <summary>
    /// A missing or empty stored value is treated the same: the default is inserted and returned.
    /// </summary>
    public string GetParameter(string parameter, string defaultValue)
    {
        var retVal = (string?)GetDataScalar("SELECT VALEUR FROM SYS_PARAMETRE WHERE SYS_PARAMETRE='" + parameter.Replace("'", "''") + "'") ?? "";
        if (retVal == "")
        {
            ExecuteQuery($"INSERT SYS_PARAMETRE(SYS_PARAMETRE, VALEUR) SELECT '{parameter.Replace("'", "''")}','{defaultValue.Replace("'", "''")}'");
            return defaultValue;
        }

        return retVal;
    }

    /// <summary>
    /// Updates first and inserts only when no row matched; a failed update returns -2, which
    /// doesn't trigger the insert.
    /// </summary>
    public void SetParameter(string parameter, string value)
    {
        if (ExecuteQuery($"UPDATE SYS_PARAMETRE SET VALEUR = '{value.Replace("'", "''")}' WHERE SYS_PARAMETRE='{parameter.Replace("'", "''")}'") == 0)
            ExecuteQuery($"INSERT SYS_PARAMETRE(SYS_PARAMETRE, VALEUR) SELECT '{parameter.Replace("'", "''")}', VALEUR = '{value.Replace("'", "''")}'");
    }

    /// <summary>
    /// Values are kept per database user, matched through SQL's USER.
    /// </summary>
    public string GetConfig(string id)
    {
        return (string?)GetDataScalar("SELECT VALEUR FROM POLYCONFIG3 WHERE UTILISATEUR = USER AND PARAMETRE = '" + id.Replace("'", "''") + "'") ?? "";
    }

    /// <summary>
    /// Delete-then-insert replaces the value; an empty or null value only removes it.
    /// </summary>
    public void SetConfig(string id, string value)
    {
        ExecuteQuery("DELETE POLYCONFIG3 WHERE PARAMETRE = '" + id.Replace("'", "''") + "' AND UTILISATEUR = USER");
        if (value == "" || value == null) return;
        ExecuteQuery($"INSERT POLYCONFIG3(PARAMETRE, VALEUR) SELECT '{id.Replace("'", "''")}','{value.Replace("'", "''")}'");
    }

    /// <summary>
    /// Turns each column whose name starts with "polydata_", in any case, into a running total;
    /// ReadOnly is lifted during the fill and set again afterwards.
    /// </summary>
    private void FillPolyDataCumul(DataTable dt)
    {
        foreach (DataColumn dc in dt.Columns)
        {
            var s = dc.ColumnName.ToLower();
            if (!s.StartsWith("polydata_")) continue;
            dc.ReadOnly = false;
            s = s[9..];
            // The name after "polydata_" is parsed here. For "polydata_cumul_MONTANT", s is
            // "cumul_montant", the source is "montant", the total goes into the column itself and the
            // sum runs from the first row down.
            // Any other seven-character prefix is skipped the same way, and the sum runs from the
            // last row up.
            FillPolyDataCumul(dt, s[((s.StartsWith("cumul_") ? 6 : 7))..], dc.ColumnName, !s.StartsWith("cumul_"));
            dc.ReadOnly = true;
        }
    }

    /// <summary>
    /// The source column must exist and be numeric. The total starts from the target column's value
    /// in the first row, so a null there starts at 0, and an empty table makes the first-row read
    /// throw into the catch. With source values 10, 20, 30 the top-down order gives 10, 30, 60 and
    /// the bottom-up order gives 60, 50, 30.
    /// </summary>
    private void FillPolyDataCumul(DataTable dt, string originField, string field, bool zOrder)
    {
        if (!dt.Columns.Contains(originField)) return;
        if (!(DataColumnIsNumeric(dt.Columns[originField]!)
              & DataColumnIsNumeric(dt.Columns[originField]!))) return;
        try
        {
            decimal cumul = Convert.ToDecimal(General.Isnull(dt.Rows[0][field], 0));
            if (zOrder)
                for (int i = dt.Rows.Count - 1; i >= 0; i--)
                {
                    // The Original version is read; after a fill that accepted its rows it equals
                    // the current value.
                    cumul += Convert.ToDecimal(General.Isnull(dt.Rows[i][originField, DataRowVersion.Original], 0));
                    dt.Rows[i][field] = cumul;
                }
            else
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    cumul += Convert.ToDecimal(General.Isnull(dt.Rows[i][originField, DataRowVersion.Original], 0));
                    dt.Rows[i][field] = cumul;
                }
        }
        catch (Exception e)
        {
            // Warnings are off here, so the failure is dropped silently.
            OnWarning(e.Message, "", false);
        }
    }

    /// <summary>
    /// True only for the seven listed types, so unsigned types and SByte count as non-numeric; null
    /// gives false.
    /// </summary>
    public static bool DataColumnIsNumeric(DataColumn dc)
    {
        if (dc == null) return false;
        var numericTypes = new[] { typeof(Single), typeof(Double), typeof(Decimal),
            typeof(Byte), typeof(Int16), typeof(Int32), typeof(Int64)};
        return numericTypes.Contains(dc.DataType);
    }

    /// <summary>
    /// Records the message, then answers "retry" after a one-second sleep for errors 3609 and 1205;
    /// any other error is passed to OnWarning and answered with "".
    /// </summary>
    private string SQLError(SqlException ex, string sql, bool warning = false)
    {
        LastError = ex.Message;
        if (ex.Number == 3609 | ex.Number == 1205)
        {
            System.Threading.Thread.Sleep(1000);
            return "retry";
        }

        OnWarning(ex.Message, sql, warning);
        return "";
    }

    /// <summary>
    /// Builds " WHERE [K1]... AND [K2]..." from the main table's key, appending
    /// General.ProtoTypedata's text after each bracketed name. Added rows use current values and
    /// other rows original ones, so an edited key still finds the stored row.
    /// </summary>
    public string GetPrimaryWhere(DataRow dr)
    {
        if (dr == null) return "";
        try
        {
            if (dr.Table.ExtendedProperties["TableMain"] is not DataTable dt) return "";
            var whereClause = " WHERE ";
            foreach (DataColumn dc in dt.PrimaryKey)
                whereClause = whereClause + "[" + dc.ColumnName + "]" + General.ProtoTypedata(dc, dr[dc.ColumnName, dr.RowState == DataRowState.Added ? DataRowVersion.Current : DataRowVersion.Original], false) + " AND ";
            // No key columns leaves only " WHERE ", which is reported as "".
            if (whereClause == " WHERE ") return "";
            // Drops the trailing " AND ".
            return whereClause[..^5];
        }
        catch (Exception ex)
        {
            // Usually raised when a key column is absent from the row's table, hence the hint to
            // include it in the query.
            OnWarning(ex.Message + ". Pensez à mettre la colonne de clé primaire dans votre requête", "", true);
            return "";
        }
    }

    /// <summary>
    /// The Warning event is raised only when the caller asked for warnings; otherwise the message
    /// is dropped.
    /// </summary>
    private void OnWarning(string msg, string sql, bool warning)
    {
        if (warning) Warning?.Invoke(this, new PolyDataWarning(msg, "Erreur sql", sql));
    }

    /// <summary>
    /// Runs nine grant statements for the user; quotes are doubled inside string literals and "]"
    /// is doubled inside bracketed names. Each statement runs on its own with warnings off, so one
    /// failure doesn't stop the rest.
    /// </summary>
    public void AuthorizationForUser(string user)
    {
        ExecuteQuery("EXEC sp_addrolemember 'db_datareader', '" + user.Replace("'", "''") + "'");
        ExecuteQuery("EXEC sp_addrolemember 'db_datawriter', '" + user.Replace("'", "''") + "'");
        ExecuteQuery("ALTER AUTHORIZATION ON SCHEMA::[db_owner] TO [" + user.Replace("]", "]]") + "]");
        ExecuteQuery("ALTER ROLE [db_owner] ADD MEMBER [" + user.Replace("]", "]]") + "]");
        ExecuteQuery("GRANT SUBSCRIBE QUERY NOTIFICATIONS TO [" + user.Replace("]", "]]") + "]");
        ExecuteQuery("GRANT RECEIVE ON QueryNotificationErrorsQueue TO [" + user.Replace("]", "]]") + "]");
        ExecuteQuery("GRANT CREATE SERVICE TO [" + user.Replace("]", "]]") + "]");
        ExecuteQuery("GRANT CREATE QUEUE TO [" + user.Replace("]", "]]") + "]");
        ExecuteQuery("GRANT CREATE PROCEDURE TO [" + user.Replace("]", "]]") + "]");
    }

    /// <summary>
    /// Builds a quoted list for an SQL IN clause: user "bob" with groups "A,B" gives
    /// "'bob','A','B'". A separator kind is replaced only when its first occurrence isn't at index
    /// 0.
    /// </summary>
    public string UserAndGroups()
    {
        var grp = Groups ?? "";
        if (grp != "")
        {
            grp = grp.Replace("'", "''");
            if (grp.IndexOf(',') > 0) grp = grp.Replace(",", "','");
            if (grp.IndexOf('|') > 0) grp = grp.Replace("|", "','");
            if (grp.IndexOf(';') > 0) grp = grp.Replace(";", "','");
        }

        return "'" + (Username ?? "").Replace("'", "''") + "'" + (grp != "" ? ",'" + grp + "'" : "");
    }

    public DateTime GetDate()
    {
        // Server time, or local time when the query returns anything other than a DateTime, such
        // as "" on failure.
        return GetDataScalar("SELECT GETDATE()") as DateTime? ?? DateTime.Now;
    }

    /// <summary>
    /// Takes the text after "password=" at the start of a semicolon-separated part;
    /// "a;password=abc" gives "abc", while a part with a space before the key is not matched.
    /// </summary>
    public string PassWord()
    {
        var parameters = (ConnectionString ?? "").Split(";");
        foreach (var param in parameters)
            if (param.StartsWith("password=", StringComparison.CurrentCultureIgnoreCase))
                return param[9..];
        return "";
    }

    public bool SQLNotificationIsActive()
    {
        // Reads the broker flag for the current database; a failure returns "", which isn't a
        // bool, so the result is false.
        return GetDataScalar("SELECT IS_BROKER_ENABLED FROM SYS.DATABASES WHERE NAME = '" + Database?.Replace("'", "''") + "'") as bool? ?? false;
    }

    /// <summary>
    /// Runs query.sql from the current directory batch by batch, only for dbo. The file's last
    /// write time, stored as text in the per-user config "Update_Query", makes each version run
    /// once, and it is stored before the batches run, so a failing batch isn't retried on the next
    /// call.
    /// </summary>
    public void UpdateDataBase()
    {
        var file = "query.sql";
        var sep = Environment.NewLine + "GO" + Environment.NewLine;
        if (Username != "dbo" || !File.Exists(file)) return;
        var v = new FileInfo(file).LastWriteTime.ToString();
        if (GetConfig("Update_Query") == v) return;
        SetConfig("Update_Query", v);
        // A separator is added at the end, so a final batch without its own GO runs too.
        var sqlScript = File.ReadAllText(file) + sep;

        // Each chunk before a separator runs as its own batch. The loop stops when no separator is
        // left or one sits at index 0, and Sys_Security runs after the loop.
        while (sqlScript.IndexOf(sep, StringComparison.Ordinal) > 0)
        {
            ExecuteQuery(sqlScript[..sqlScript.IndexOf(sep, StringComparison.Ordinal)]);
            // The separator itself is skipped: NewLine + "GO" + NewLine.
            sqlScript = sqlScript[(sqlScript.IndexOf(sep, StringComparison.Ordinal) + sep.Length)..];
        }

        // Runs once after all batches, even when none ran.
        ExecuteQuery("EXEC Sys_Security");
    }

    /// <summary>
    /// Normalized forms, lower-case without spaces or quotes, that CompileFunction treats as true;
    /// also used to convert SQL results when a bool is wanted. "false=false" is in both lists, and
    /// this one is checked first, so it gives true.
    /// </summary>
    private readonly List<string> TrueCond = new()
    {
        "true",
        "oui",
        "vrai",
        "true=true",
        "false=false",
        "1",
        "not0",
        "not'0'",
        "notfalse",
        "not'false'"
    };
    /// <summary>
    /// Normalized forms that CompileFunction treats as false when TrueCond didn't match.
    /// </summary>
    private readonly List<string> FalseCond = new()
    {
        "false",
        "non",
        "faux",
        "false=false",
        "true=false",
        "false=true",
        "0",
        "not1",
        "not'1'",
        "nottrue",
        "not'true'"
    };

    public event EventHandler<PolyDataWarning>? Warning;
    public event SQLNotification? SqlNotification;

    /// <summary>
    /// Evaluates an expression text. Null and empty inputs, numbers other than 0 and 1, known true
    /// or false words and "a=b" with equal sides are answered locally; otherwise a cached result
    /// from General.CompilResult is used, or the text is run as SQL and its result cached under the
    /// original text.
    /// </summary>
    public object? CompileFunction(string? function, bool boolResult = false)
    {
        bool CompareEgality(string fl)
        {
            var t = fl.Split('=');
            return t.Length == 2 && t[0].Trim() == t[1].Trim();
        }
        if (function == null)
            return !boolResult ? "" : false;
        if (function == "")
            return !boolResult ? "" : false;
        // Such numbers come back as the original string, not as a number.
        if (General.IsNumeric(function) && function != "0" && function != "1") return function;

        var fl = function.ToLower().Replace(" ", "").Replace("'", "");
        if (TrueCond.Contains(fl)) return true;
        if (FalseCond.Contains(fl)) return false;
        // Equal sides, as in "abc = abc", give true; unequal sides don't give false but go on to
        // the cache and SQL.
        if (CompareEgality(fl)) return true;
        // The cache is keyed on the original text, so differences in case or spacing are cached
        // separately.
        if (General.CompilResult.TryGetValue(function, out var val))
            return val;

        var func = function;
        // An expression that is not already a SELECT or an EXEC is wrapped. For example, "x=1" with
        // boolResult becomes "SELECT CONVERT(Bit, IIF(x=1, 1, 0))", and an iif or case expression
        // becomes "SELECT (...)".
        if (!fl.StartsWith("select") && !fl.StartsWith("exec"))
            func = fl.StartsWith("iif") || fl.StartsWith("case")
                ? "SELECT (" + func + ")"
                : boolResult
                    ? "SELECT CONVERT(Bit, IIF(" + func + ", 1, 0))"
                    : "SELECT (" + func + ")";
        object? fResult;
        try
        {
            // throwException makes a failed query land in the catch, which keeps the original text
            // as the result.
            fResult = GetDataScalar(func, warning: false, throwException: true);
        }
        catch
        {
            fResult = function;
        }

        // A NULL result becomes false or "" depending on the mode.
        fResult ??= boolResult ? false : "";

        if (boolResult)
            fResult = TrueCond.Contains($"{fResult}".Replace(" ", "").Replace("'", "").ToLower());

        General.CompilResult.Add(function, fResult);
        return fResult;
    }

    /// <summary>
    /// Envoi une requête en post par http vers l'api de LANDEVIK
    /// </summary>
    private async Task<string> PostWs(string sql, bool scalar = false)
    {
        try
        {
            // The millisecond setting becomes whole seconds, so 30000 gives 30 s; a value under
            // 1000 gives a zero timeout, which HttpClient rejects, and the catch turns that into
            // an "ERR:" reply.
            using var http = new HttpClient { Timeout = new TimeSpan(0, 0, ApiTimeOut / 1000) };
            var data = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "key", ApiKey ?? "" },
                { "query", sql },
                { "scalar", scalar.ToString().ToLower() },
                { "outputformat", "xml" }
            });
            using var response = await http.PostAsync(ApiUrl, data).ConfigureAwait(false);
            // A non-success status yields "ERR:" text instead of XML, which GetDataQuery can't
            // read and turns into null.
            return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : "ERR:Erreur de communication";
        }
        catch (Exception e)
        {
            return "ERR:" + e.Message;
        }
    }

    #endregion
}
