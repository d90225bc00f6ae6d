/*
 * Runs a list of configured actions read from an XML element. Each active row's condition is
 * evaluated through Pold, and a matching row either runs a SQL query or generates a PolyReport
 * document. A query result can be mailed, saved as a text file or saved as an XML file. A report
 * can be printed or mailed, optionally once per row of a dispatch query. Image writes image bytes
 * stored in a table out to disk and then clears them in the database. Errors are routed to
 * WriteError, which records them only when the instance was built with calnemex_service set to
 * true.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Xml;
using System.Drawing;
using System.Drawing.Imaging;
using Path = System.IO.Path;

namespace PridaRen
{
    public class Actions
    {
        /// <summary>
        /// Shared by every method: it evaluates expressions, runs queries, and supplies the
        /// connection string to each PolyReport.
        /// </summary>
        private readonly PolyData Pold;
        /// <summary>
        /// Gates WriteError. When false, caught errors are dropped without any record.
        /// </summary>
        private readonly bool calnemex_service;

        public Actions(PolyData pold, bool calnemex_service = false)
        {
            Pold = pold;
            this.calnemex_service = calnemex_service;
        }

        /// <summary>
        /// Attached to each PolyReport created in LoadPolyReport, so handlers subscribed before a
        /// run receive report progress.
        /// </summary>
        public event General.Progress ProgressChanged = null;

        /// <summary>
        /// ReplaceDatas is used only by the polyreport action, to fill brace placeholders.
        /// </summary>
        public void Action(XmlElement elt, List<DataRow> ReplaceDatas)
        {
            // Exécute les actions programmées
            try
            {
                // dt starts with only its schema. Without an actionlist child it has no rows, so
                // nothing runs.
                DataTable dt = TablesDefinition.GetActionListDt();
                if (elt.SelectSingleNode("actionlist") is XmlElement n)
                {
                    XmlUtilities.FillDataTableWithXml(n, dt);
                }

                foreach (DataRow dr in dt.Rows)
                {
                    // A null INACTIF counts as false, so the row stays active.
                    if (!(bool)General.Isnull(dr["INACTIF"], false))
                    {
                        // The CONDITION expression is evaluated by Pold. An empty result counts as
                        // true, so a row without a condition always runs.
                        string s = Pold.CompileFunction(dr["CONDITION"].ToString() ?? "").ToString() ?? "";
                        // A condition that is neither true nor empty is skipped, unless it is a
                        // quit value; that stops the loop, and the remaining rows never run.
                        if (General.IsTrue(s) || s == "")
                        {
                            // ACTION is matched in lower case, and unknown actions are ignored.
                            switch ($"{dr["ACTION"]}".ToLower())
                            {
                                case "requête": ActionQuery(dr); break;
                                case "polyreport": ActionPolyReport(dr, ReplaceDatas); break;
                            }
                        }
                        else if (General.IsQuit(s)) break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Both action methods catch their own errors. An exception reaching here comes
                // from loading the list or evaluating a condition, and it ends the remaining rows.
                WriteError(Pold, ex.Message);
            }
        }

        private void ActionQuery(DataRow dr)
        {
            try
            {
                // PARAMETERS is a serialized parameter row. It must load into exactly one row, or
                // nothing happens.
                if ($"{dr["PARAMETERS"]}" == "") return;
                DataTable dtp = TablesDefinition.GetQueryParams();
                General.LoadDatatableWithStringValue(dtp, dr["PARAMETERS"].ToString() ?? "");
                if (dtp.Rows.Count == 1)
                {
                    DataRow drp = dtp.Rows[0];
                    string sql = drp["SQL"].ToString() ?? "";
                    string Type = (drp["TYPE"].ToString() ?? "").ToLower();
                    // FILENAME is evaluated as an expression, and an empty result falls back to a
                    // fixed default name.
                    string fileName = Pold.CompileFunction(drp["FILENAME"].ToString()).ToString() ?? "";
                    if (fileName == "") fileName = "\\Requête Séquoia.csv";

                    DataTable dt = Pold.GetDataQuery(sql);
                    if (dt == null) return;

                    switch (Type)
                    {
                        case "envoyer par mail":
                            // When MAIL_DISPATCH is true, the whole result is saved to one file
                            // and sent as one attachment, using the mail fields of the parameter
                            // row. Otherwise each result row becomes its own mail.
                            if ((bool)General.Isnull(drp["MAIL_DISPATCH"], false))
                            {
                                General.SaveDataTableToFile(dt, fileName, (bool)General.Isnull(drp["FILE_APPEND"], false), (bool)General.Isnull(drp["FILE_HEADER"], false), drp["FILE_SEPARATOR"].ToString() ?? "", false, drp["FILE_ENCODING"].ToString());
                                QuerySendMail(drp, [fileName]);
                                break;
                            }
                            // Mail fields are taken by position: 0 to, 1 cc, 2 cci, 3 subject, 4
                            // body. A query returning three columns, for example, logs this error
                            // and sends nothing.
                            if (dt.Columns.Count < 5)
                            {
                                WriteError(Pold, "Le paramétrage de votre requête doit comporter au moins 5 Colonnes");
                                return;
                            }
                            dt.Columns[0].ColumnName = "MAIL_AD";
                            dt.Columns[1].ColumnName = "MAIL_CC";
                            dt.Columns[2].ColumnName = "MAIL_CCI";
                            dt.Columns[3].ColumnName = "MAIL_SUBJECT";
                            dt.Columns[4].ColumnName = "MAIL_BODY";
                            // MAIL_DIRECTSEND is copied from the parameters onto every row before
                            // that row is sent.
                            dt.Columns.Add("MAIL_DIRECTSEND", typeof(bool));
                            foreach (DataRow drq in dt.Rows)
                            {
                                drq["MAIL_DIRECTSEND"] = drp["MAIL_DIRECTSEND"];
                                // Per-row mails carry no attachment.
                                QuerySendMail(drq, []);
                            }
                            break;
                        case "fichier texte":
                            General.SaveDataTableToFile(dt, fileName, (bool)General.Isnull(drp["FILE_APPEND"], false), (bool)General.Isnull(drp["FILE_HEADER"], false), drp["FILE_SEPARATOR"].ToString() ?? ";", false, drp["FILE_ENCODING"].ToString() ?? "");
                            // The text file is mailed only if at least one recipient field is set.
                            // The subject and body come from the parameter row.
                            if ($"{drp["MAIL_AD"]}" != "" || $"{drp["MAIL_CC"]}" != "" || $"{drp["MAIL_CCI"]}" != "")
                            {
                                QuerySendMail(drp, [fileName]);
                            }
                            break;
                        case "fichier xml":
                            // XML output is written but never mailed.
                            XmlUtilities.SaveDataTableToXml(dt, fileName, (bool)General.Isnull(drp["FILE_WITHSCHEMA"], false), false, drp["FILE_ROOTXML"].ToString() ?? "", drp["FILE_CHILDXML"].ToString() ?? "");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteError(Pold, "ActionQuery-" + ex.Message);
            }
        }

        /// <summary>
        /// Returns the report results joined with "\r", and each dispatched row adds a trailing
        /// "\r". On an exception it appends "ERR:" and the message, so callers can detect the
        /// failure in the returned text.
        /// </summary>
        public string ActionPolyReport(DataRow dr, List<DataRow> ReplaceDatas)
        {
            string Filenames = "";

            try
            {
                if (dr == null || Pold == null || $"{dr["PARAMETERS"]}" == "") return "";

                DataTable dtp = TablesDefinition.GetPolyReportParams();
                // Only the first SepLine segment of PARAMETERS is loaded.
                string[] Params = $"{dr["PARAMETERS"]}".Split(General.SepLine);
                General.LoadDatatableWithStringValue(dtp, Params[0]);
                // This single row is reused and overwritten for every dispatch row. FILTER and
                // PDFNAME are therefore saved first, so each row starts from the original values.
                DataRow drp = dtp.Rows[0];

                string Filter = $"{drp["FILTER"]}";
                string PdfName = $"{drp["PDFNAME"]}";
                // DISPATCH holds a query, and each row of its result produces one report.
                if ($"{drp["DISPATCH"]}" != "")
                {
                    DataTable dt = Pold.GetDataQuery($"{drp["DISPATCH"]}", "", false, false, false);
                    if (dt == null) return "";
                    // For export types, column 1 is the PDF name. Otherwise column 1 is the
                    // recipient and column 4 is the PDF name.
                    bool IsExport = $"{drp["TYPE"]}".StartsWith("export", StringComparison.InvariantCultureIgnoreCase);
                    int NbCol = dt.Columns.Count;
                    foreach (DataRow dispatchRow in dt.Rows)
                    {
                        if (IsExport)
                            drp["PDFNAME"] = dispatchRow[1];
                        else
                        {
                            drp["EMAIL"] = dispatchRow[1];
                            // A missing or empty fifth column keeps the PDF name from the parameters
                            // instead of blanking it.
                            drp["PDFNAME"] = NbCol < 5 || $"{dispatchRow[4]}" == "" ? PdfName : dispatchRow[4];
                        }
                        // Optional columns are read by position: 2 subject, 3 body, 5 cc, 6 cci, 7
                        // sender, 8 PDF copy, 9 attachments, 10 fusion. Absent columns keep the
                        // parameter values.
                        if (NbCol > 2) drp["SUBJECT"] = dispatchRow[2];
                        if (NbCol > 3) drp["BODY"] = dispatchRow[3];
                        if (NbCol > 5) drp["CC"] = dispatchRow[5];
                        if (NbCol > 6) drp["CCI"] = dispatchRow[6];
                        if (NbCol > 7) drp["MAILFROM"] = dispatchRow[7];
                        if (NbCol > 8) drp["COPY_PDF"] = dispatchRow[8];
                        if (NbCol > 9) drp["ATTACH"] = dispatchRow[9];
                        if (NbCol > 10) drp["FUSION"] = dispatchRow[10];

                        // {dispatch} is replaced case-insensitively with column 0, with quotes
                        // doubled. For example, O'Brien becomes O''Brien inside the filter.
                        drp["FILTER"] = Filter.Replace("{dispatch}", $"{dispatchRow[0]}".Replace("'", "''"), StringComparison.InvariantCultureIgnoreCase);
                        // An empty PDF name gets a unique temp name, so one report does not
                        // overwrite another.
                        if ($"{drp["PDFNAME"]}" == "") drp["PDFNAME"] = $"temp\\{Guid.NewGuid()}";
                        Filenames += LoadPolyReport(drp) + "\r";
                        Debug.Print($"{drp["PDFNAME"]}");
                    }
                }
                else
                {
                    // badvalue is filled by ReplaceAcc but not read afterwards.
                    bool badvalue = false;
                    // Brace placeholders are filled from ReplaceDatas, and the result is then
                    // evaluated by Pold.
                    drp["FILTER"] = Pold.CompileFunction(General.ReplaceAcc(ReplaceDatas, Filter, ref badvalue, false, false, "{", "}"));
                    drp["PDFNAME"] = GetFileNamePolyReport(Pold.CompileFunction(General.ReplaceAcc(ReplaceDatas, $"{drp["PDFNAME"]}", ref badvalue, false, false, "{", "}")).ToString() ?? "");
                    drp["EMAIL"] = Pold.CompileFunction(General.ReplaceAcc(ReplaceDatas, $"{drp["EMAIL"]}", ref badvalue, false, false, "{", "}"));
                    drp["SUBJECT"] = Pold.CompileFunction(General.ReplaceAcc(ReplaceDatas, $"{drp["SUBJECT"]}", ref badvalue, false, false, "{", "}"));
                    drp["BODY"] = Pold.CompileFunction(General.ReplaceAcc(ReplaceDatas, $"{drp["BODY"]}", ref badvalue, false, false, "{", "}"));
                    drp["CC"] = Pold.CompileFunction(General.ReplaceAcc(ReplaceDatas, $"{drp["CC"]}", ref badvalue, false, false, "{", "}"));
                    drp["CCI"] = Pold.CompileFunction(General.ReplaceAcc(ReplaceDatas, $"{drp["CCI"]}", ref badvalue, false, false, "{", "}"));
                    drp["MAILFROM"] = Pold.CompileFunction(General.ReplaceAcc(ReplaceDatas, $"{drp["MAILFROM"]}", ref badvalue, false, false, "{", "}"));
                    drp["COPY_PDF"] = Pold.CompileFunction(General.ReplaceAcc(ReplaceDatas, $"{drp["COPY_PDF"]}", ref badvalue, false, false, "{", "}"));
                    // ATTACH and FUSION get placeholder substitution only, without evaluation.
                    drp["ATTACH"] = General.ReplaceAcc(ReplaceDatas, $"{drp["ATTACH"]}", ref badvalue, false, false, "{", "}");
                    drp["FUSION"] = General.ReplaceAcc(ReplaceDatas, $"{drp["FUSION"]}", ref badvalue, false, false, "{", "}");
                    Debug.Print($"{drp["PDFNAME"]}");
                    Filenames = LoadPolyReport(drp);
                }
            }
            catch (Exception ex)
            {
                WriteError(Pold, "ActionPolyReport:" + ex.Message);
                Filenames += "ERR:" + ex.Message;
            }

            return Filenames;
        }

        /// <summary>
        /// The first two characters are kept unchanged, so a drive prefix keeps its colon, and
        /// reserved characters after them become "-". Backslashes are kept, so folders survive. A
        /// name with no folder goes under a relative temp folder, and .pdf is added if missing. For
        /// example, "Facture:12" becomes "temp\Facture-12.pdf", which GetFullPath resolves against
        /// the current directory.
        /// </summary>
        private static string GetFileNamePolyReport(string filename)
        {
            if (filename == "") return @"temp\Document.pdf";
            filename = filename[..2] + (filename[2..])
                .Replace("/", "-").Replace("\"", "-").Replace(":", "-")
                .Replace("*", "-").Replace("?", "-").Replace("<", "-")
                .Replace(">", "-").Replace("|", "-");
            if (!filename.Contains(@"\")) filename = @"temp\" + filename;
            if (!filename.ToLower().EndsWith(".pdf")) filename += ".pdf";
            return System.IO.Path.GetFullPath(filename);
        }

        /// <summary>
        /// Returns "NoData", the mail result for mail types, or the full path of the generated PDF
        /// for all other types.
        /// </summary>
        private string LoadPolyReport(DataRow drp)
        {
            // Charge l'état
            PolyReport PolyreportPdf = new(Pold.ConnectionString, $"{drp["PDFNAME"]}");
            PolyreportPdf.ProgressChanged += ProgressChanged;
            string PDFFileName = PolyreportPdf.Load($"{drp["ID"]}", $"{drp["FILTER"]}", $"{drp["FUSION"]}");
            // The "NoData" marker from Load is passed through unchanged, so it appears in
            // ActionPolyReport's result list.
            if (PDFFileName == "NoData") return "NoData";

            switch ($"{drp["TYPE"]}".ToLower())
            {
                // "imprimer" does nothing after Load and returns the path, the same as any
                // unlisted type.
                case "imprimer":
                    break;
                case "envoi par mail":
                    // The first attachment is the PDFNAME from the row, not the name returned by
                    // Load.
                    string[] Attachment = [$"{drp["PDFNAME"]}"];
                    // Pièce-jointe
                    if ($"{drp["ATTACH"]}" != "")
                    {
                        // Extra attachments are separated by SepLine.
                        foreach (string s in $"{drp["ATTACH"]}".Split(General.SepLine))
                        {
                            Attachment = [.. Attachment, s];
                        }
                    }
                    return Mail.SendMail($"{drp["EMAIL"]}", $"{drp["SUBJECT"]}", $"{drp["BODY"]}", Attachment, $"{drp["CC"]}", $"{drp["CCI"]}", General.IsTrue($"{drp["ACCUSE_RECEPTION_MAIL"]}"), General.IsTrue($"{drp["ACCUSE_LECTURE_MAIL"]}"), $"{drp["IMPORTANCE_MAIL"]}");
            }
            return Path.GetFullPath(PDFFileName);
        }

        /// <summary>
        /// Writes each row that has both image bytes and a file name to disk. Each row has its own
        /// catch, so one failure does not stop the others.
        /// </summary>
        public void Image()
        {
            DataTable dt = Pold.GetDataQuery("SELECT * FROM Image_Traitement_Table_Image");
            if (dt is null) return;

            // Récupère les images si le fichier n'existe pas déjà
            foreach (DataRow dr in dt.Rows)
            {
                if (!Convert.IsDBNull(dr["IMAGE"]) && !Convert.IsDBNull(dr["NOM_FICHIER"]))
                {
                    string Filename = dr["NOM_FICHIER"].ToString() ?? "";
                    if (Filename != "")
                    {
                        string filename_ext = "";
                        try
                        {
                            // The folder is everything before the last backslash. A name without
                            // one makes this range throw, and the catch logs it and skips the row.
                            string folder = Filename[..Filename.LastIndexOf('\\')];
                            Filename = Filename[(Filename.LastIndexOf('\\') + 1)..]
                                .Replace("\\", " ").Replace("/", " ").Replace(":", " ")
                                .Replace("?", " ").Replace("*", " ").Replace("<", " ")
                                .Replace(">", " ").Replace("|", " ");
                            // The extension is lowercased, and a name without a dot gets ".jpg".
                            if (Filename.Contains('.'))
                            {
                                filename_ext = Filename[Filename.LastIndexOf('.')..].ToLower();
                                Filename = Filename[..Filename.LastIndexOf('.')];
                            }
                            else
                            {
                                filename_ext = ".jpg";
                            }
                            Filename = folder + @"\" + Filename;
                            using System.Drawing.Image image = General.GetImageFromBytes((byte[])dr["IMAGE"]);
                            if (image != null)
                            {
                                if (!Directory.Exists(folder))
                                {
                                    Directory.CreateDirectory(folder);
                                }
                                // Existing files are never overwritten. If "photo.png" exists, the
                                // name tries "photo (1).png", then "photo (2).png", and so on.
                                int x = 1;
                                string tName = Filename;
                                while (File.Exists(tName + filename_ext))
                                {
                                    tName = Filename + " (" + x + ")";
                                    x++;
                                }
                                // Only .bmp, .png and .tif pick their own format. Anything else,
                                // including .gif, is encoded as JPEG but keeps its own extension.
                                ImageFormat imageFormat = filename_ext switch
                                {
                                    ".bmp" => ImageFormat.Bmp,
                                    ".png" => ImageFormat.Png,
                                    ".tif" => ImageFormat.Tiff,
                                    _ => ImageFormat.Jpeg,
                                };
                                image.Save(tName + filename_ext, imageFormat);
                                // The stored bytes are cleared only after the file is confirmed on
                                // disk, so a failed save keeps the image in the database. The
                                // linked path is the saved file's.
                                if (File.Exists(tName + filename_ext))
                                    Pold.ExecuteQuery($"UPDATE IMAGE SET IMAGE = NULL, DOCUMENT_LIE = '{(tName + filename_ext).Replace("'", "''")}' WHERE ID = '{$"{dr["ID"]}".Replace("'", "''")}'");
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteError(Pold, "Copie Image : " + ex.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// dr is either the query parameter row or a result row whose columns were renamed to the
        /// MAIL_ names read here. Any result other than "OK" is logged.
        /// </summary>
        private void QuerySendMail(DataRow dr, string[] attachments)
        {
            string MailErrors = Mail.SendMail($"{dr["MAIL_AD"]}", $"{dr["MAIL_SUBJECT"]}", $"{dr["MAIL_BODY"]}", attachments, $"{dr["MAIL_CC"]}", $"{dr["MAIL_CCI"]}");

            if (MailErrors != "OK") WriteError(Pold, MailErrors);
        }

        /// <summary>
        /// Acts only when calnemex_service is true. It then inserts the message into the journal
        /// table and appends it as one line to a log file in the user's ApplicationData folder. A
        /// null pold skips the insert, but the file is still written.
        /// </summary>
        public void WriteError(PolyData pold, string msg)
        {
            if (calnemex_service)
            {
                pold?.ExecuteQuery("INSERT SYS_JOURNAL_EVT (NOM_CHAMP, ANCIENNE_VALEUR) SELECT 'CALNEMEX_Services', '" + msg.Replace("'", "''") + "'");
                string logfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CALNEMEX_Services.log");
                if (!File.Exists(logfile))
                {
                    File.WriteAllText(logfile, "");
                }
                File.AppendAllText(logfile, msg + "\n");
            }
        }
    }
}
