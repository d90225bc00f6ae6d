/*
 * Keeps per-user settings in an in-memory XML document: nested elements are addressed by
 * slash-separated paths, and each element stores its setting in a value attribute.
 * SetConfigElement creates the document with a Config root on first use, encodes and lowercases
 * the path through GetPathXml, and walks or builds the element chain with CreateXmlElement.
 * GetConfigElement reads the same encoded path back and falls back to a caller-given default.
 * SaveConfig stores the whole document as one database row per user, inserting it or updating it.
 * The two import methods load XML files into tables, and each is guarded by a stored marker so it
 * runs once per version or per file timestamp.
 */
using System.Data;
using System.Xml;

namespace PridaRen
{
    public static class ConfigApplication
    {

        /// <summary>
        /// Shared by every method here and null until Config is assigned or SetConfigElement first
        /// writes a value; GetConfigElement and SaveConfig treat null as nothing stored.
        /// </summary>
        private static XmlDocument config;
        public static XmlDocument Config { get => config; set => config = value; }



        /// <summary>
        /// Descends from xml one path segment at a time, reusing the first matching child for each
        /// segment and appending a new element where none exists, so repeated calls with the same
        /// path reach the same element. Empty segments from leading, trailing or doubled slashes
        /// are skipped. For "a/b" under an empty root it appends a, then appends b under a, and
        /// returns b. A null xml gives null.
        /// </summary>
        public static XmlElement CreateXmlElement(string path, XmlElement xml)
        {
            XmlElement childNode;
            foreach (string element in path.Split('/'))
            {
                if (element != "")
                {
                    // The segment is evaluated as an XPath relative to the current element;
                    // SetConfigElement passes names already encoded by GetPathXml, so each segment
                    // is a plain child name.
                    childNode = xml?.SelectSingleNode(element) as XmlElement;
                    if (childNode == null)
                    {
                        xml = xml?.AppendChild(xml.OwnerDocument.CreateElement(element)) as XmlElement;
                    }
                    else
                    {
                        xml = childNode;
                    }
                }
            }
            return xml;
        }

        /// <summary>
        /// Returns emptyvalue when no document exists, when the path ends with a slash, when the
        /// element is missing, or when the lookup throws.
        /// </summary>
        public static string GetConfigElement(string path, string emptyvalue)
        {
            if (config == null)
                return emptyvalue;

            else if (path.EndsWith('/'))
                return emptyvalue;
            else
            {
                // Encoding and lowercasing match SetConfigElement, so keys compare without regard
                // to case: "Grid/Width" and "grid/width" read the same element.
                path = GetPathXml(path);
                XmlElement childnode = null;
                try
                {
                    // The first child of the document is taken as the root; an XPath the parser
                    // rejects throws, and the empty catch turns that into the default.
                    childnode = config?.ChildNodes[0]?.SelectSingleNode(path) as XmlElement;
                }
                catch { }
                if (childnode == null)
                {
                    return emptyvalue;
                }
                else
                {
                    // An element that exists without a value attribute yields an empty string, not
                    // emptyvalue.
                    return childnode.GetAttribute("value");
                }
            }
        }



        /// <summary>
        /// Encodes each slash-separated segment with XmlConvert.EncodeName so characters not
        /// allowed in XML names become escape sequences, then rejoins the segments and lowercases
        /// the result. For "Grid/Column Width" it builds "Grid/Column_x0020_Width/", drops the
        /// trailing slash and returns "grid/column_x0020_width".
        /// </summary>
        public static string GetPathXml(string path)
        {
            string p = "";
            foreach (var v in path.Split("/"))
            {
                p += XmlConvert.EncodeName(v) + "/";
            }
            // Every loop pass appends exactly one slash, so the range removes only the final one.
            return p[..^1].ToLower();
        }

        /// <summary>
        /// Writes the document markup into the XML column of one row keyed by the current username
        /// and the fixed parameter General. It does nothing without a document, without
        /// General.Pold, or when the username is empty. Single quotes in the username and the
        /// markup are doubled so they stay inside the SQL string literals.
        /// </summary>
        public static void SaveConfig()
        {
            if (config == null || General.Pold == null)
                return;
            var user = General.Pold.Username;
            if (user == "")
                return;
            var userSql = user?.Replace("'", "''");

            string sql = $"SELECT UTILISATEUR FROM POLYCONFIG3 WHERE UTILISATEUR = '{userSql}' AND PARAMETRE = 'General'";

            // A null scalar is taken to mean no row exists yet, so the row is inserted; otherwise
            // the existing row is overwritten.
            if (General.Pold.GetDataScalar(sql, false) == null)
            {
                sql = $"INSERT POLYCONFIG3(UTILISATEUR, PARAMETRE, XML) SELECT '{userSql}','General','{config.InnerXml.Replace("'", "''")}'";
            }
            else
            {
                sql = $"UPDATE POLYCONFIG3 SET XML = '{config.InnerXml.Replace("'", "''")}' WHERE UTILISATEUR = '{userSql}' AND PARAMETRE = 'General'";
            }
            General.Pold.ExecuteQuery(sql, false);

        }


        /// <summary>
        /// Returns without storing anything when General.Pold is null. Otherwise it builds the path
        /// below the Config root and sets the value attribute, replacing any earlier value. Nothing
        /// reaches the database until SaveConfig runs.
        /// </summary>
        public static void SetConfigElement(string path, string value)
        {
            if (General.Pold == null)
                return;

            path = GetPathXml(path);
            if (config == null)
            {
                config = new XmlDocument();
                config.AppendChild(config.CreateElement("Config"));
            }
            if (config?.ChildNodes[0] is XmlElement xml)
            {
                xml = CreateXmlElement(path, xml);
                xml?.SetAttribute("value", value);
            }
        }



        /// <summary>
        /// Downloads a file named after the current version with dots replaced by underscores,
        /// reads it into a DataSet, and merges each table into the database table of the same name.
        /// The work is skipped when the stored parameter already equals the version. That parameter
        /// is set only after the loop, so a failed download leaves it unchanged and the next call
        /// tries again.
        /// </summary>
        public static void DownloadXmlDataForSequoia()
        {
            if (General.Pold.Database == "SQPX_BASE")
                if (General.Pold.Server == @"devserver.example\SQL2017" || General.Pold.Server == @"192.168.10.50\SQL2017")
                    return;
            if (General.Pold.GetParameter("DownloadXmlDataForSequoia", "") == General.Version)
                return;
            // The earlier copy is removed first so that the existence check after the download
            // reflects this download only.
            string fileLocal = @".\Temp\UpdateDataForSequoia.xml";
            if (File.Exists(fileLocal))
                File.Delete(fileLocal);
            try
            {
                Http.DownloadFile($"https://sequoia-updates.example/Sequoia_Datas/UpdateDataForSequoia_{General.Version.Replace(".", "_")}.xml", fileLocal);

                if (!File.Exists(fileLocal))
                    return;
            }
            catch
            {
                return;
            }

            var dataSet = new DataSet();
            dataSet.ReadXml(fileLocal, XmlReadMode.Auto);

            foreach (DataTable dtXml in dataSet.Tables)
            {
                // Reads the destination table to obtain its primary key, which is used below; when
                // this yields null, the XML table is skipped.
                var dtSchema = General.Pold.GetDataQuery("SELECT * FROM " + dtXml.TableName, dtXml.TableName, false, true);
                if (dtSchema != null)
                {
                    dtXml.ExtendedProperties.Add("TableMain", dtSchema);
                    // Existing rows whose UTILISATEUR starts with __MODELE__ are deleted first, so
                    // rows from the file with that prefix are found missing below and inserted
                    // fresh.
                    if (dtXml.TableName == "SYS_COULEUR")
                        General.Pold.ExecuteQuery("DELETE SYS_COULEUR WHERE LEFT(UTILISATEUR,10) = '__MODELE__'", false);
                    foreach (DataRow r in dtXml.Rows)
                    {
                        // Joins the key values, each followed by a semicolon (for example
                        // "12;ABC;" for a two-column key), then selects that string back as a
                        // literal filtered by the row's key condition. Getting the same string
                        // back means the row exists; a null result becomes an empty string and
                        // fails the comparison.
                        var PrimaryString = "";
                        foreach (DataColumn c in dtSchema.PrimaryKey)
                        {
                            PrimaryString += r[c.ColumnName].ToString() + ";";
                        }
                        var strWhere = General.Pold.GetPrimaryWhere(r);
                        if (((string)(General.Pold.GetDataScalar($"SELECT '{PrimaryString.Replace("'", "''")}' FROM {dtSchema.TableName}{strWhere}", false) ?? "")).Equals(PrimaryString, StringComparison.CurrentCultureIgnoreCase))
                        {
                            // Existing rows are marked Unchanged by AcceptChanges and saved with
                            // the extra "*" argument, unless their key string starts with "flash",
                            // in which case they are left alone; missing rows are saved as loaded.
                            if (!PrimaryString.StartsWith("flash", StringComparison.CurrentCultureIgnoreCase))
                            {
                                r.AcceptChanges();
                                General.Pold.SaveDataRow(r, false, "*");
                            }
                        }
                        else
                        {
                            General.Pold.SaveDataRow(r, false);
                        }
                    }
                }
            }
            // La version n'est marquée faite qu'une fois les données appliquées.
            General.Pold.SetParameter("DownloadXmlDataForSequoia", General.Version);
        }



        /// <summary>
        /// Metter à jour les polys (depuis le fichier UpdatePolys.XML)
        /// </summary>
        public static void UpdatePolys()
        {
            // Reimports only when the file's last write time, as a string, differs from the stored
            // Update_Polymorphe value. The new time is stored before parsing, so a file that fails
            // to load is not read again until it changes.
            var fileLocal = "UpdatePolys.XML";
            if (File.Exists(fileLocal))
            {
                string id;
                string table;
                var lastWrite = new FileInfo(fileLocal).LastWriteTime.ToString();
                if (General.Pold.GetConfig("Update_Polymorphe") != lastWrite)
                {
                    General.Pold.SetConfig("Update_Polymorphe", lastWrite);
                    XmlDocument xmldoc = new();
                    xmldoc.LoadXml(File.ReadAllText(fileLocal));
                    if (xmldoc.ChildNodes[0] is XmlElement xml)
                        foreach (XmlElement xe in xml)
                        {
                            // Children with the element name tested here go to polymorphe3 and all
                            // others to polyreport. The id attribute is the table name without "3"
                            // plus "id", so polymorphe3 reads polymorpheid and polyreport reads
                            // polyreportid.
                            table = (xe.Name == "sequoia_copypolymorphes" ? "polymorphe3" : "polyreport");
                            foreach (XmlElement element in xe)
                            {
                                id = element.GetAttribute(table.Replace("3", "") + "id").Replace("'", "''");
                                // The delete and insert run as one batch, so each element's inner
                                // XML replaces any row with the same ID.
                                General.Pold.ExecuteQuery($"DELETE {table} WHERE ID = '{id}' INSERT {table}(ID, XML) SELECT '{id}','{element.InnerXml.Replace("'", "''")}'", false);
                            }
                        }
                }

            }



        }

    }
}
