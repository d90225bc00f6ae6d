using System.Data;
using System.Text;
using System.Xml;

namespace PridaRen
{
    public static class XmlUtilities
    {

        /// <summary>
        /// Renvoi un élément XML (à partir d'une DataTable)
        /// </summary>
        /// <param name="dt">DataTable source</param>
        /// <param name="withSchema">Le structure du XML contiendra le schéma si TRUE</param>
        public static XmlElement GetDatatableToXml(DataTable dt, bool withSchema)
        {
            // Putting the data in a string writer
            var stringWriter = new StringWriter();
            // Without a schema the table is written as a DiffGram, which keeps row states and
            // original values. The returned root is then the diffgram element, not the table.
            dt.WriteXml(stringWriter, withSchema ? XmlWriteMode.WriteSchema : XmlWriteMode.DiffGram);
            return GetXmlElementFromString(stringWriter.ToString());
        }


        /// <summary>
        /// Alimente une Datatable à l'aide d'un XML
        /// </summary>
        /// <param name="xml">XML d'origine</param>
        /// <param name="dt">DataTable à alimenter</param>
        public static void FillDataTableWithXml(XmlElement? xml, DataTable dt)
        {
            if (xml == null)
                return;

            var readStream = new StringReader(xml.OuterXml);
            // The whole element is read into dt. Reading a DiffGram needs dt to already have a
            // matching schema.
            dt.ReadXml(readStream);
        }


        /// <summary>
        /// Renvoi un XML à partir d'une string
        /// </summary>
        /// <param name="xml">Chaine xml à convertie</param>
        public static System.Xml.Linq.XElement GetXElementFromString(string xml)
        {
            return System.Xml.Linq.XElement.Parse(xml);

        }


        /// <summary>
        /// Renvoi une string formatée d'un XML
        /// </summary>
        /// <param name="xml">XML d'origine</param>
        public static string GetXmlFormatToString(XmlDocument xml)
        {
            // A fixed file in the working directory, shared with GetXmlUnFormatToString, is
            // deleted before and after use.
            var filePath = "xmlpath.xml";
            if (File.Exists(filePath))
                File.Delete(filePath);
            var writer = new XmlTextWriter(filePath, Encoding.UTF8) { Formatting = System.Xml.Formatting.Indented };
            xml.Save(writer);
            writer.Close();
            var xmlFile = File.ReadAllText(filePath);
            // Everything up to and including the first line break is dropped; in indented output
            // the declaration sits on that first line.
            var xmlBody = xmlFile[(xmlFile.IndexOf(Environment.NewLine) + Environment.NewLine.Length)..];
            File.Delete(filePath);
            return xmlBody;
        }


        /// <summary>
        /// Renvoi une string non formatée d'un XML
        /// </summary>
        /// <param name="xml">XML d'origine</param>
        public static string GetXmlUnFormatToString(XmlDocument xml)
        {
            var filePath = "xmlpath.xml";
            if (File.Exists(filePath))
                File.Delete(filePath);
            var writer = new XmlTextWriter(filePath, Encoding.UTF8) { Formatting = System.Xml.Formatting.None };
            xml.Save(writer);
            writer.Close();
            var xmlFile = File.ReadAllText(filePath);
            // Only the text after the first "?>" is kept, which drops the declaration.
            var xmlBody = xmlFile[(xmlFile.IndexOf("?>") + 2)..];
            File.Delete(filePath);
            return xmlBody;
        }


        /// <summary>
        /// Renvoi un élément XML à partir d'une string
        /// </summary>
        /// <param name="xml">Chaine xml à convertie</param>
        private static XmlElement GetXmlElementFromString(string xml)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xml);
            return xmlDoc.DocumentElement;
        }


        public static bool SaveDataTableToXml(string sql, string fileName, bool withSchema, bool openFile, string dataSetName, string dataTableName)
        {
            var dt = General.Pold.GetDataQuery(sql);
            if (dt == null)
                return false;
            return SaveDataTableToXml(dt, fileName, withSchema, openFile, dataSetName, dataTableName);
        }

        public static bool SaveDataTableToXml(DataTable dt, string fileName, bool withSchema, bool openFile, string dataSetName, string dataTableName)
        {
            // The defaults "data" and "root" become the row element and root element names in the
            // file.
            dt.TableName = string.IsNullOrEmpty(dataTableName) ? "data" : dataTableName;
            // A DataTable can belong to only one DataSet, so the tables are cleared after writing
            // to free dt for further use.
            var ds = new DataSet(string.IsNullOrEmpty(dataSetName) ? "root" : dataSetName) { Tables = { dt } };
            string? newDir = Path.GetDirectoryName(fileName);
            // A bare file name has no directory part, and nothing is created for it.
            if (!Directory.Exists(newDir) && !string.IsNullOrEmpty(newDir))
            {
                Directory.CreateDirectory(newDir);
            }
            ds.WriteXml(fileName, withSchema ? XmlWriteMode.WriteSchema : XmlWriteMode.DiffGram);
            ds.Tables.Clear();
            if (openFile)
                General.FollowHyperlink(fileName, "");
            return true;
        }

        /// <summary>
        /// Renvoi une string XML
        /// </summary>
        /// <param name="xml">XML d'origine</param>
        public static string GetValidXml(string xml)
        {
            // Only &lt; and &gt; are unescaped; other entities stay as they are.
            return xml.Replace("&lt;", "<").Replace("&gt;", ">");
        }


        /// <summary>
        /// Renvoi un XML à partir d'une string Facture-X, qui sera enregistré à l'adresse de <paramref name="path"/>
        /// </summary>
        /// <param name="path">Chemin de destination XML (par défaut "Temp" » Temp\factur-x.xml")</param>
        public static string GetXml_FactureX(Guid id, string path)
        {
            try
            {
                XmlDocument xml = new();
                var txtfactureX = General.Pold.GetDataScalar($"SELECT dbo.Facture_X('{id}')", false)?.ToString();
                if (txtfactureX == null)
                    return "";
                // Every "&" is escaped before parsing, so text such as "A & B" loads as the
                // literal "A & B".
                txtfactureX = txtfactureX.Replace("&", "&amp;");
                if (txtfactureX == "") return "";
                xml.LoadXml(txtfactureX);
                // An empty path defaults to "Temp" relative to the working directory, giving
                // Temp\factur-x.xml. Any failure or empty result returns "".
                if (string.IsNullOrEmpty(path))
                {
                    path = "Temp";
                }
                path += @"\factur-x.xml";
                xml.Save(path);
                return path;
            }
            catch { return ""; }
        }




    }
}
