/*
 * Tests the Http helpers and PolyData's API mode against two servers: an HttpListener started by
 * the test on a free loopback port, and the data service whose URL comes from the environment. The
 * listener answers by path and records each request's method, path, Authorization header, content
 * type and body, so the test can check what the helpers sent. The data service is used to return
 * query results and to render a QR code. The last test merges rows from an XML file placed in the
 * updates folder into FLUX_TYPE.
 */
using System.Data;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.SqlClient;
using PridaRen;
using Xunit;

namespace PridaRen.Tests
{
    public class HttpTests
    {
        /// <summary>
        /// The context of a thread that waits on a call: what is posted to it does not run.
        /// </summary>
        private class WaitingContext : SynchronizationContext
        {
            /// <summary>
            /// Posted callbacks are dropped, so any continuation that tries to come back to this
            /// context never runs, and a call that waits for one would hang.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) { }
        }

        private static readonly string DataService = Environment.GetEnvironmentVariable("PRIDAREN_DATASERVICE_URL") ?? "http://127.0.0.1:5080";

        [Fact]
        public void HttpCallsToALocalServer()
        {
            // Port 0 lets the system choose a free port. The probe is stopped at once so the
            // HttpListener prefix can reuse that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            using var listener = new HttpListener { Prefixes = { url } };
            listener.Start();
            var seen = new List<string>();
            // The server loop is not awaited and stops serving once the listener is disposed at
            // the end of the test.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var ctx = await listener.GetContextAsync();
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    // The log is locked because the server task writes to it while the test thread
                    // reads it.
                    lock (seen) seen.Add($"{ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath} {ctx.Request.Headers["Authorization"]} {ctx.Request.ContentType} {body}");
                    byte[] reply = ctx.Request.Url.AbsolutePath switch
                    {
                        "/octets" => [1, 2, 3],
                        "/texte" => Encoding.UTF8.GetBytes("bonjour"),
                        "/post" => Encoding.UTF8.GetBytes(body.Contains("refus") ? "refusé" : "reçu " + body),
                        _ => []
                    };
                    // /absent and any body containing refus get status 400 for the error paths,
                    // and the refus reply still carries a body.
                    ctx.Response.StatusCode = ctx.Request.Url.AbsolutePath == "/absent" || body.Contains("refus") ? 400 : 200;
                    ctx.Response.OutputStream.Write(reply);
                    ctx.Response.Close();
                }
            });

            Assert.Equal(new byte[] { 1, 2, 3 }, Http.GetByteFromAPI(url + "octets"));
            // A 400 answer makes both GET helpers return null.
            Assert.Null(Http.GetByteFromAPI(url + "absent"));
            Assert.Equal("bonjour", Http.GetStringFromAPI(url + "texte", "jeton"));
            Assert.Null(Http.GetStringFromAPI(url + "absent", "jeton"));
            Assert.Equal("reçu {\"a\":1}", Http.HttpPost(url + "post", "{\"a\":1}", "jeton"));
            // HttpPost is expected to return the reply body even when the status is 400.
            Assert.Equal("refusé", Http.HttpPost(url + "post", "{\"refus\":1}", "jeton"));
            // Depuis un fil dont le contexte de synchronisation attend, comme celui d'un écran.
            string posted = null;
            // Inside this thread HttpPost must finish within the ten-second Join. That can only
            // happen if it never waits on a continuation posted back to the thread's context.
            var screen = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WaitingContext());
                posted = Http.HttpPost(url + "post", "{\"b\":2}", "jeton");
            }) { IsBackground = true };
            screen.Start();
            Assert.True(screen.Join(10000));
            Assert.Equal("reçu {\"b\":2}", posted);
            Assert.Equal("bonjour", new StreamReader(Http.HttpGetStream(url + "texte").Result).ReadToEnd());
            // The token goes out with the Authorization scheme Sq. A GET carries no content type
            // and no body, which gives the two trailing spaces.
            Assert.Contains("GET /texte Sq jeton  ", seen);
            Assert.Contains("POST /post Sq jeton application/json; charset=utf-8 {\"a\":1}", seen);

            string file = Path.Combine(Path.GetTempPath(), "pridaren-" + Guid.NewGuid());
            // A failed download is expected to leave no file behind.
            Http.DownloadFile(url + "absent", file);
            Assert.False(File.Exists(file));
            Http.DownloadFile(url + "octets", file);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));
        }

        [Fact]
        public void DataServiceAnswersInApiMode()
        {
            string cs = Environment.GetEnvironmentVariable("PRIDAREN_DATASERVICE_CS");
            // The schema is built in the database named by the service's connection string, so the
            // service finds the two inserted rows.
            var db = Db.Create("dbo", new SqlConnectionStringBuilder(cs).InitialCatalog);
            db.ExecuteQuery("INSERT TIERS(DESIGNATION, SMTP_PORT) SELECT 'Dupont', 25 UNION ALL SELECT 'Martin', 587");

            var pold = new PolyData(DataService, "clé", 5000);
            Assert.Equal("dbo", pold.Username);
            var dt = pold.GetDataQuery("SELECT DESIGNATION, SMTP_PORT FROM TIERS ORDER BY DESIGNATION");
            // The rows come back through the service with their column names.
            Assert.Equal(["Dupont", "Martin"], dt.Rows.Cast<DataRow>().Select(r => r["DESIGNATION"]));
            // Column types survive the round trip: SMTP_PORT is compared as an int.
            Assert.Equal(587, dt.Rows[1]["SMTP_PORT"]);
            // A failing query gives null, and a scalar comes back as text, hence "2".
            Assert.Null(pold.GetDataQuery("SELECT * FROM INCONNUE"));
            Assert.Equal("2", pold.GetDataScalar("SELECT COUNT(*) FROM TIERS"));

            var table = Http.GetDataTableFromLandevikApi(DataService, db.ConnectionString, new() { { "query", "SELECT DESIGNATION FROM TIERS WHERE SMTP_PORT = 25" } });
            Assert.Equal("Dupont", table.Rows.Cast<DataRow>().Single()[0]);
            // An unknown column makes GetDataTableFromLandevikApi return null.
            Assert.Null(Http.GetDataTableFromLandevikApi(DataService, db.ConnectionString, new() { { "query", "SELECT NOPE FROM TIERS" } }));
            // An empty connection string and key give the ERR: communication message.
            Assert.Equal("ERR:Erreur de communication", Http.CallApi(DataService, "", new() { { "key", "" }, { "query", "SELECT 1" } }).Result);
            // A PolyData built with an empty key returns null for a query.
            Assert.Null(new PolyData(DataService, "", 5000).GetDataQuery("SELECT 1"));
        }

        [Fact]
        public void QrCodeImageOfTheGivenSize()
        {
            // The site is a URL template whose {text}, {width} and {height} are filled in. The PNG
            // must have the requested size, with a black pixel at (20,20) and a white corner
            // pixel.
            General.QRCodeSite = DataService + "/qr?text={text}&width={width}&height={height}";
            byte[] png = General.GetQrCodeBytes("https://exemple.test/facture?id=42&é", 120, 120);
            using var image = new Bitmap(new MemoryStream(png));
            Assert.Equal((120, 120), (image.Width, image.Height));
            Assert.Equal(Color.Black.ToArgb(), image.GetPixel(20, 20).ToArgb());
            Assert.Equal(Color.White.ToArgb(), image.GetPixel(1, 1).ToArgb());
            // A template pointing at a missing path gives null.
            General.QRCodeSite = DataService + "/absent?{text}";
            Assert.Null(General.GetQrCodeBytes("x", 10, 10));
        }

        [Fact]
        public void UpdateDataDownloadMergesRows()
        {
            General.Pold = Db.Create();
            // Both local rows start with STOP_CORBEILLE 0, and the file sets all three of its rows
            // to true.
            General.Pold.ExecuteQuery("INSERT FLUX_TYPE(FLUX_TYPE, STOP_CORBEILLE) SELECT 'Facture', 0 UNION ALL SELECT 'flashVente', 0");
            var ds = new DataSet();
            var flux = ds.Tables.Add("FLUX_TYPE");
            flux.Columns.Add("FLUX_TYPE");
            flux.Columns.Add("STOP_CORBEILLE", typeof(bool));
            flux.Rows.Add("Facture", true);
            flux.Rows.Add("Avoir", true);
            flux.Rows.Add("flashVente", true);
            // The file name carries General.Version with its dots turned into underscores, so a
            // version 1.2 gives UpdateDataForSequoia_1_2.xml.
            string file = Path.Combine(Environment.GetEnvironmentVariable("PRIDAREN_UPDATES_DIR"), $"UpdateDataForSequoia_{General.Version.Replace(".", "_")}.xml");
            ds.WriteXml(file, XmlWriteMode.WriteSchema);

            Db.InFolder(Db.TempDir(), () =>
            {
                ConfigApplication.DownloadXmlDataForSequoia();
                var rows = General.Pold.GetDataQuery("SELECT FLUX_TYPE, STOP_CORBEILLE FROM FLUX_TYPE ORDER BY FLUX_TYPE").Rows.Cast<DataRow>();
                // Avoir is added and Facture is updated to true, but flashVente keeps its local
                // false. The version is then recorded in the DownloadXmlDataForSequoia parameter.
                Assert.Equal([("Avoir", true), ("Facture", true), ("flashVente", false)], rows.Select(r => ((string)r[0], (bool)r[1])));
                Assert.Equal(General.Version, General.Pold.GetParameter("DownloadXmlDataForSequoia", ""));

                // With that version recorded, a second call does not add back the deleted row, so
                // two rows remain.
                General.Pold.ExecuteQuery("DELETE FLUX_TYPE WHERE FLUX_TYPE = 'Avoir'");
                ConfigApplication.DownloadXmlDataForSequoia();
                Assert.Equal(2, General.Pold.GetDataScalar("SELECT COUNT(*) FROM FLUX_TYPE"));
            });
        }
    }
}
