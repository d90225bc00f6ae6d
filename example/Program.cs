// PridaRen example: a database made from sql/schema.sql on the SQL Server stand-in, a few rows, and an
// action list that exports a query to a text file and a report to a PDF.
using System.Data;
using System.Text.RegularExpressions;
using PridaRen;

string server = "127.0.0.1," + (Environment.GetEnvironmentVariable("PRIDAREN_SQL_PORT") ?? "14330");
string database = "EXEMPLE" + DateTime.Now.ToString("HHmmss");
var pold = new PolyData(server, database, "dbo", "pw", false);
foreach (var batch in Regex.Split(File.ReadAllText("sql/schema.sql"), @"^GO\s*$", RegexOptions.Multiline))
    if (batch.Trim() != "") pold.ExecuteQuery(batch);
General.Pold = pold;

pold.ExecuteQuery("INSERT TIERS(DESIGNATION, SMTP) SELECT 'Dupont', 'Paris' UNION ALL SELECT 'Martin', 'Lyon'");
pold.ExecuteQuery("INSERT POLYREPORT(ID, XML) SELECT 'clients', '<sql>SELECT DESIGNATION, SMTP FROM TIERS</sql>"
    + "<object LEFT=\"40\" TOP=\"60\" WIDTH=\"400\" HEIGHT=\"24\" SIZE=\"16\" BACKCOLOR=\"LightGray\" VALUE=\"Client : {DESIGNATION}\" />"
    + "<object LEFT=\"40\" TOP=\"100\" SIZE=\"12\" FORECOLOR=\"0.0.128\" VALUE=\"Ville : {SMTP}\" />'");

string output = Path.GetFullPath("example-output");
Directory.CreateDirectory(output);
string csv = Path.Combine(output, "clients.csv");
// One row per action; PARAMETERS is one row of TablesDefinition.GetQueryParams / GetPolyReportParams.
var list = TablesDefinition.GetActionListDt();
list.Rows.Add("Requête", "", string.Join(General.SepPgColumn, "Clients", "SELECT DESIGNATION, SMTP FROM TIERS", "", "fichier texte", csv, "utf8", true, false, ";"));
list.Rows.Add("PolyReport", "", string.Join(General.SepPgColumn, "clients", "", "", "", "Export PDF", "", "", "", "", "", "", "", "", "Clients"));
var xml = new StringWriter();
list.WriteXml(xml);

var actions = new Actions(pold);
actions.ProgressChanged += (message, percent) => Console.WriteLine($"{message} ({percent} %)");
Environment.CurrentDirectory = output;
actions.Action(General.GetXmlElementFromString($"<action>{xml.ToString().Replace("DocumentElement", "actionlist")}</action>"), []);

Console.WriteLine($"{csv}:{Environment.NewLine}{File.ReadAllText(csv)}");
foreach (var pdf in Directory.GetFiles(output, "*.pdf")) Console.WriteLine($"{pdf}: {new FileInfo(pdf).Length} bytes");
