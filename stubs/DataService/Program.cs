// Stand-in for the maker's HTTP data service, which can't be had: a POST of the form fields key, query,
// scalar and outputformat runs the query on the one database of PRIDAREN_DATASERVICE_CS and answers the
// table as XML with its schema, the scalar as text, or on an SQL error a table with an __ERR column.
// It also serves QR codes (GET /qr?text=&width=&height=, PNG) and the files of PRIDAREN_UPDATES_DIR
// under /Sequoia_Datas/. Bound to 127.0.0.1 with --urls.
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using Microsoft.Data.SqlClient;
using QRCoder;

var app = WebApplication.CreateBuilder(args).Build();
string connectionString = Environment.GetEnvironmentVariable("PRIDAREN_DATASERVICE_CS");
string updates = Environment.GetEnvironmentVariable("PRIDAREN_UPDATES_DIR") ?? "updates";

app.MapPost("/", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    // The real service finds the caller's database from the key; without one the call is refused.
    if (string.IsNullOrEmpty(form["key"])) return Results.StatusCode(401);
    try
    {
        using var cn = new SqlConnection(connectionString);
        if (form["scalar"] == "true")
        {
            cn.Open();
            object value = new SqlCommand(form["query"], cn).ExecuteScalar();
            return Results.Text(value is null or DBNull ? "" : Convert.ToString(value, CultureInfo.InvariantCulture));
        }
        var table = new DataTable("Table");
        new SqlDataAdapter(form["query"].ToString(), cn).Fill(table);
        return Xml(table);
    }
    catch (SqlException e)
    {
        var table = new DataTable("Table") { Columns = { "__ERR" } };
        table.Rows.Add(e.Message);
        return Xml(table);
    }
});

app.MapGet("/qr", (string text, float width, float height) =>
{
    var modules = new QRCodeGenerator().CreateQrCode(text, QRCodeGenerator.ECCLevel.M).ModuleMatrix;
    using var bitmap = new Bitmap((int)width, (int)height);
    using (var g = Graphics.FromImage(bitmap))
    {
        g.Clear(Color.White);
        float w = width / modules.Count, h = height / modules.Count;
        for (int y = 0; y < modules.Count; y++)
            for (int x = 0; x < modules.Count; x++)
                if (modules[y][x]) g.FillRectangle(Brushes.Black, x * w, y * h, w, h);
    }
    var png = new MemoryStream();
    bitmap.Save(png, ImageFormat.Png);
    return Results.File(png.ToArray(), "image/png");
});

app.MapGet("/Sequoia_Datas/{file}", (string file) =>
{
    string path = Path.Combine(updates, Path.GetFileName(file));
    return File.Exists(path) ? Results.File(Path.GetFullPath(path), "text/xml") : Results.NotFound();
});

app.Run();

static IResult Xml(DataTable table)
{
    var writer = new StringWriter();
    table.WriteXml(writer, XmlWriteMode.WriteSchema);
    return Results.Text(writer.ToString(), "text/xml");
}
