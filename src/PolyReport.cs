using System.Data;
using System.Xml;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Pdf.Canvas;
using Microsoft.Data.SqlClient;

namespace PridaRen
{
    /// <summary>
    /// Holds the BottomOrigin flag for use inside this assembly.
    /// </summary>
    static class PolyReportVar
    {
        internal static bool BottomOrigin;
    }

    /// <summary>
    /// Etat PolyReport : un PDF d'une page par ligne de sa requête.
    /// La définition est le XML de la ligne de POLYREPORT (ID, XML), tel que UpdatePolys l'enregistre :
    ///   &lt;sql&gt;SELECT ...&lt;/sql&gt;
    ///   &lt;object LEFT="40" TOP="60" WIDTH="300" HEIGHT="20" FONT="Arial" SIZE="12" FORECOLOR="Black" BACKCOLOR="" VALUE="Client : {NOM}" /&gt;
    /// Positions et tailles en points sur une page A4 ; TOP compte depuis le haut de la page, ou depuis le bas
    /// quand PolyReportVar.BottomOrigin. Les {CHAMP} de VALUE sont remplacés par la ligne (General.ReplaceAcc),
    /// BACKCOLOR vide ne dessine pas de fond.
    /// </summary>
    public class PolyReport
    {
        // A4, en points
        private const float PageHeight = 842;

        private readonly string connectionString;
        private readonly string pdfName;

        public event General.Progress ProgressChanged;

        public PolyReport(string connectionString, string pdfName)
        {
            this.connectionString = connectionString;
            this.pdfName = pdfName;
        }

        /// <summary>
        /// Produit le PDF et renvoie son nom, ou "NoData" quand la requête (restreinte par filter) n'a pas de ligne.
        /// </summary>
        /// <param name="id">ID de l'état dans POLYREPORT</param>
        /// <param name="filter">Condition SQL sur les lignes de la requête</param>
        /// <param name="fusion">Fichiers PDF ajoutés après l'état, séparés par General.SepLine</param>
        public string Load(string id, string filter, string fusion)
        {
            XmlElement report = General.GetXmlElementFromString($"<polyreport>{GetReportXml(id)}</polyreport>");
            string sql = report?.SelectSingleNode("sql")?.InnerText ?? "";
            if (sql != "" && !string.IsNullOrEmpty(filter))
                sql = $"SELECT * FROM ({sql}) AS POLYREPORT WHERE {filter}";
            DataTable dt = new PolyData(connectionString).GetDataQuery(sql);
            if (dt == null || dt.Rows.Count == 0) return "NoData";

            var pdf = PDF.GetNewPDF(pdfName);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ProgressChanged?.Invoke($"Page {i + 1} / {dt.Rows.Count}", (i + 1) * 100 / dt.Rows.Count);
                var canvas = new PdfCanvas(pdf.AddNewPage());
                foreach (XmlElement obj in report.SelectNodes("object"))
                    DrawObject(canvas, obj, [dt.Rows[i]]);
                canvas.Release();
            }
            pdf.Close();

            if (!string.IsNullOrEmpty(fusion))
                PDF.MergePDFFiles(pdfName, fusion.Split(General.SepLine));
            return pdfName;
        }

        private string GetReportXml(string id)
        {
            using var cn = new SqlConnection(connectionString);
            using var cmd = new SqlCommand("SELECT XML FROM POLYREPORT WHERE ID = @ID", cn);
            cmd.Parameters.AddWithValue("@ID", id);
            cn.Open();
            return cmd.ExecuteScalar() as string ?? "";
        }

        private static void DrawObject(PdfCanvas canvas, XmlElement obj, List<DataRow> row)
        {
            float left = General.GetFloatAtt(obj, "LEFT");
            float top = General.GetFloatAtt(obj, "TOP");
            float width = General.GetFloatAtt(obj, "WIDTH");
            float height = General.GetFloatAtt(obj, "HEIGHT");
            float size = General.GetFloatAtt(obj, "SIZE");
            if (size == 0) size = 10;
            float bottom = PolyReportVar.BottomOrigin ? top : PageHeight - top - height;

            if (General.GetStringAtt(obj, "BACKCOLOR") != "")
            {
                var back = General.GetColor(General.GetStringAtt(obj, "BACKCOLOR"), "White");
                canvas.SetFillColor(new DeviceRgb(back.R, back.G, back.B)).Rectangle(left, bottom, width, height).Fill();
            }

            bool notEmpty = false;
            string text = General.ReplaceAcc(row, General.GetStringAtt(obj, "VALUE"), ref notEmpty);
            string font = General.GetStringAtt(obj, "FONT");
            var fore = General.GetColor(General.GetStringAtt(obj, "FORECOLOR"), "Black");
            canvas.SetFillColor(new DeviceRgb(fore.R, fore.G, fore.B))
                .BeginText()
                .SetFontAndSize(PdfFontFactory.CreateFont(font == "" ? "Arial" : font), size)
                .MoveText(left, bottom + height - size)
                .ShowText(text)
                .EndText();
        }
    }
}
