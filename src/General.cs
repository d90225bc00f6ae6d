/*
 * Static toolkit shared across the program. It holds SMTP/IMAP settings loaded through the shared
 * Pold data object, substitution of {table.column;format} tokens from DataRows, a hand-written RTF
 * tokenizer, and AES string encryption used for stored mail passwords and connection strings. It
 * also converts between DataTable, XML, bytes and strings, and has helpers for SQL typing,
 * colours, networking and files. Nearly all state is static and process-wide. InitSmtpImap reads
 * through Pold and so must run after Pold is set and before Mail.SendMail uses the settings. The
 * separator constants must match on the side that writes a string and the side that reads it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;


namespace PridaRen
{
    /// <summary>
    /// Generalités fonctions
    /// </summary>
    /// 
    public static partial class General
    {
        private static string apiUrl;

        public static event EventHandler<SQ_Message> Error;

        /// <summary>
        /// Crypt and Decrypt use the UTF-8 bytes of this string as the AES key. Its byte length
        /// must be 16, 24 or 32. Changing it makes every value encrypted earlier undecryptable.
        /// </summary>
        private const string Cryptkey = "CRYPT_KEY_PLACEHOLDER_32_CHARS__";

        /// <summary>
        /// Clef sécurité correspondant à Confiance
        /// </summary>
        public const string ConfianceKey = "<CONFIANCE_KEY>";

        /// <summary>
        /// Separateur de ligne dans la string résultat d'un datatable
        /// </summary>
        public const string SepLine = "¥";

        /// <summary>
        /// Séparateur de colonnes dans une String résultat d'un datatable
        /// </summary>
        public const string SepColumn = "Ð";

        /// <summary>
        /// Séparateur de ligne dans une string contenant le résultat d'un datatable sur une propriété
        /// </summary>
        public const string SepPgLine = "¦";

        /// <summary>
        /// Séparateur de colonne dans une String contenant le résultat d'un datatable sur une propriété
        /// </summary>
        public const string SepPgColumn = "¶";

        /// <summary>
        /// Marks a string as RTF. SendMail picks a rich-text body when the body starts with it, and
        /// RaGetValue skips quote doubling for search terms that start with it.
        /// </summary>
        public const string RTFStart = "{\\rtf1";

        /// <summary>
        /// Séparateur de paragraphe dans une RTF
        /// </summary>
        public const char RtfSepParagraph = 'Ъ';

        /// <summary>
        /// Séparateur de ligne dans une RTF
        /// </summary>
        public const string RtfSepLine = "Щ";

        /// <summary>
        /// Séparateur de caractère spécial dans une RTF
        /// </summary>
        public const string RtfSepSpecialCar = " ж";

        /// <summary>
        /// Caractère de "Tabulation" dans une RTF
        /// </summary>
        public const string RtfSepTab = "Ђ";

        /// <summary>
        /// Valeur d'une colonne SQL Quand elle est NULL
        /// </summary>
        
        public const string NullValue = "ȝNULLȝ";

        /// <summary>
        /// Elément d'une RTF
        /// </summary>
        public class RtfElement
        {
            /// <summary>
            /// Config holds the control word or structural marker ("par", "{", "}", "hyperlink", a
            /// \pict header), and Text holds the literal text collected after it. GetRTFElements
            /// drops every element whose Config and Text are both empty.
            /// </summary>
            public string Config = "";
            public string Text = "";
            public RtfElement()
            {

            }
            /// <summary>
            /// A call with no arguments binds to the parameterless constructor above, because C#
            /// overload resolution prefers it over one that relies on optional parameters.
            /// </summary>
            public RtfElement(string config = "", string text = "")
            {
                Config = config;
                Text = text;
            }
        }

        private static string version = "8.0.0.0";

        /// <summary>
        /// Version des Polyfonctions
        /// </summary>
        public static string Version { get => version; set => version = value; }

        /// <summary>
        /// Url de l'API
        /// </summary>
        public static string ApiUrl { get => apiUrl; set => apiUrl = value; }

        /// <summary>
        /// The shared data object. InitSmtpImap and the SQL overload of SaveDataTableToFile query
        /// through it, so assigning Pold changes the database they read.
        /// </summary>
        private static PolyData pold = new PolyData();

        /// <summary>
        /// classe polydata associée
        /// </summary>
        public static PolyData Pold { get => pold; set => pold = value; }
        /// <summary>
        /// Builds the mail settings in three layers: the field initialisers below, then the global
        /// parameters "Serveur SMTP", "Serveur IMAP" and their ":Port" entries, then the first
        /// TIERS row of the current user. At each layer an empty value keeps the previous one.
        /// Passwords stored in the row are passed through Decrypt. The IMAP user and password fall
        /// back to the SMTP columns of the same row. Any exception ends the method, keeping
        /// whatever was set up to that point.
        /// </summary>
        public static void InitSmtpImap()
        {
            // SmtpName starts as the connection's user name and is replaced below only by a
            // non-empty SMTP_NAME.
            SmtpName = pold.Username??"";
            try
            {
                string v = Pold.GetParameter("Serveur SMTP", "");
                smtpServer = v == "" ? smtpServer : v;
                v = Pold.GetParameter("Serveur SMTP:Port", "");
                // int.Parse throws on a non-numeric port. The catch then leaves every later
                // setting at its previous value.
                smtpPort = v == "" ? smtpPort : int.Parse(v);
                v = Pold.GetParameter("Serveur IMAP", "");
                imapServer = v == "" ? imapServer : v;
                v = Pold.GetParameter("Serveur IMAP:Port", "");
                imapPort = v == "" ? imapPort : int.Parse(v);
                string? smtpUser, smtpPwd;
                // Only Rows[0] is read. A null result or no rows keeps the parameter-level
                // settings.
                System.Data.DataTable Dt = pold.GetDataQuery("SELECT SMTP_NAME, SMTP_SIGNATURE, SMTP, SMTP_PORT, SMTP_USER, SMTP_PWD, IMAP, IMAP_PORT, IMAP_USER, IMAP_PWD FROM TIERS WHERE UTILISATEUR_SEQUOIA = 1 AND DESIGNATION = USER");
                if (Dt == null)
                {
                    return;
                }
                if (Dt.Rows.Count == 0)
                {
                    return;
                }
                v = Dt.Rows[0]["SMTP_NAME"].ToString()??"";
                smtpName = v == "" ? smtpName : v;
                v = Dt.Rows[0]["SMTP_SIGNATURE"].ToString() ?? "";
                SmtpSignature = (v == "" ? SmtpSignature : v);
                v = Dt.Rows[0]["SMTP"].ToString() ?? "";
                smtpServer = v == "" ? smtpServer : v;
                v = Dt.Rows[0]["SMTP_PORT"].ToString() ?? "";
                smtpPort = v == "" ? smtpPort : int.Parse(v);
                smtpUser = Dt.Rows[0]["SMTP_USER"].ToString() ?? "";
                smtpUsername = smtpUser == "" ? smtpUsername : smtpUser;
                smtpPwd = Dt.Rows[0]["SMTP_PWD"].ToString() ?? "";
                // When Decrypt fails and returns null, the password becomes "" rather than the
                // previous value.
                smtpPassword = smtpPwd == "" ? smtpPassword :( Decrypt(smtpPwd) ?? "");
                v = Dt.Rows[0]["IMAP"].ToString()??"";
                imapServer = v==""? imapServer:v;
                v = Dt.Rows[0]["IMAP_PORT"].ToString() ?? "";
                imapPort = v == "" ? imapPort : int.Parse(v);
                v = Dt.Rows[0]["IMAP_USER"].ToString() ?? "";
                // Falls back to the raw SMTP_USER of this row, not to the resolved smtpUsername.
                // When both columns are empty, imapUsername keeps its earlier value.
                v = v == "" ? smtpUser : v;
                imapUsername =v==""? imapUsername:v;
                v = Dt.Rows[0]["IMAP_PWD"].ToString()??"";
                // The fallback is still the encrypted SMTP_PWD from the row, so it is decrypted on
                // the next line just like IMAP_PWD.
                v= v==""?smtpPwd:v;
                imapPassword = v == "" ? imapPassword??"" : (Decrypt(v)??"");
            }
            catch
            {
                //Les parametres doivent figurer avec la valeur par défaut
            }

        }

        private static string smtpName="";
        public static string SmtpName { get => smtpName; set => smtpName = value; }
        private static string smtpSignature="";
        public static string SmtpSignature { get => smtpSignature; set => smtpSignature = value; }
         /// <summary>
         /// Default host, used until InitSmtpImap finds a parameter or a user row that overrides
         /// it.
         /// </summary>
         private static string smtpServer = "ssl0.ovh.net";

        public static string SmtpServer
        {
            get => smtpServer; set => smtpServer = value;
        }
        private static int smtpPort = 25;

        public static int SmtpPort
        {
            get => smtpPort; set => smtpPort = value;
        }
        private static string smtpUsername = "sqpx_services@mail.example";
        public static string SmtpUsername
        {
            get => smtpUsername; set => smtpUsername = value;
        }
        
        private static string smtpPassword = "<MAIL_PASSWORD>";
        public static string SmtpPassword
        {
            get => smtpPassword; set => smtpPassword = value;
        }

        private static string smtpError = "";
        public static string SmtpError
        {
            get => smtpError; set => smtpError = value;
        }

        private static string imapServer = "imap.mail.ovh.net";
        /// <summary>
        /// Imap
        /// </summary>
        public static string ImapServer
        {
            get => imapServer; set => imapServer = value;
        }
        /// <summary>
        /// Default IMAP port. SendMail connects to IMAP with SSL enabled, which suits this port.
        /// </summary>
        private static int imapPort = 993;

        public static int ImapPort
        {
            get => imapPort; set => imapPort = value;
        }
        private static string imapUsername = "sqpx_services@mail.example";
        public static string ImapUsername
        {
            get => imapUsername; set => imapUsername = value;
        }
        private static string imapPassword = "<MAIL_PASSWORD>";
        public static string ImapPassword
        {
            get => imapPassword; set => imapPassword =value; 
        }
        private static string imapError = "";
        public static string ImapError
        {
            get => imapError; set => imapError = value;
        }

        private static Dictionary<string, object> compilResult = new Dictionary<string, object>();

        /// <summary>
        /// Dictionnaire des compils
        /// </summary>
        public static Dictionary<string, object> CompilResult
        {
            get => compilResult; set => compilResult = value;
        }

        private static Dictionary<string, string> installFonts = new Dictionary<string, string>();

        /// <summary>
        /// Fonts installes
        /// </summary>
        public static Dictionary<string, string> InstallFonts
        {
            get => installFonts; set => installFonts = value;
        }

        /// <summary>
        /// URL template for GetQrCodeBytes. The placeholders {width}, {height} and {text} are
        /// replaced on each call.
        /// </summary>
        private static string qRCodeSite = "";

        public static string QRCodeSite
        {
            get => qRCodeSite; set => qRCodeSite = value;
        }

        /// <summary>
        /// Avancement d'une tache
        /// </summary>
        /// <param name="message"></param>
        /// <param name="progress"></param>
        public delegate void Progress(string message, int progress);

        /// <summary>
        /// Suivre un hyperlink
        /// </summary>
        /// <param name="hyperlink"></param>
        /// <param name="args"></param>
        public static void FollowHyperlink(string hyperlink, string args = "")
        {
            // UseShellExecute lets the OS open a URL, document or batch file with its associated
            // handler. args are passed through unchanged.
            Process.Start(new ProcessStartInfo
            {
                FileName = hyperlink,
                UseShellExecute = true,
                Arguments = args
            });
        }

        /// <summary>
        /// Source est replacé par replaceBy en cas de valeur Null
        /// </summary>
        /// <param name="source"></param>
        /// <param name="replaceBy"></param>
        /// <returns></returns>
        public static object Isnull(object source, object replaceBy)
        {
            // Treats DBNull and null alike, so database cells and plain objects can share one
            // default.
            return source is DBNull || source == null ? replaceBy : source;
        }


        /// <summary>
        /// Declenchement de GetAccEvent
        /// </summary>
        /// <param name="acc"></param>
        public delegate void StringRefEventHandler(ref string acc);


        /// <summary>
        /// Demande d'acquisition de accrochee Accolees
        /// </summary>
        public static event StringRefEventHandler GetAccEvent;

        /// <summary>
        /// Replaces each distinct top-level token between startC and endC with a value from rDatas,
        /// then returns the text. A token that contains startC is resolved from the inside first.
        /// Its resolved form then equals its search text, so the outer token changes only if a
        /// GetAccEvent handler rewrites it by ref. A plain token goes to RaGetValue, which yields
        /// "" when no row has the column. notEmptyAcc only ever moves from false to true, when some
        /// token resolves to a value other than "" or NullValue.
        /// </summary>
        public static string ReplaceAcc(List<DataRow> rDatas, string text, ref bool notEmptyAcc, bool doublecot = false, bool replacecot = false, string startC = "{", string endC = "}")
        {
            if (!text.Contains(startC))
            {
                return text;
            }

            List<string> acc = GetAcc(text, startC, endC);
            if (text.StartsWith("select ", StringComparison.InvariantCultureIgnoreCase)) replacecot = true;

            foreach (string accolade in acc)
            {
                string search = accolade;
                string replace = accolade;

                if (replace.Contains(startC))
                {
                    // The nested pass always uses "{" and "}", whatever delimiters the outer call
                    // used, and keeps the doublecot setting.
                    replace = ReplaceAcc(rDatas, replace, ref notEmptyAcc, doublecot, false, "{", "}");
                    // Writes the resolved inner values into the outer token inside text, so the
                    // later Replace looks for the rewritten token.
                    text = text.Replace(startC + search + endC, startC + replace + endC);
                    search = replace;
                }
                else
                {
                    replace = RaGetValue(replace, rDatas, doublecot);
                }
                if (!notEmptyAcc)
                {
                    notEmptyAcc = (replace != ""&& replace!=NullValue);
                }
                if (search==replace)
                {
                    GetAccEvent?.Invoke(ref replace);
                }

                // string.Replace replaces every occurrence, so a token listed once by GetAcc is
                // substituted everywhere it appears. For example, "Hi {NAME}, {NAME}" with NAME =
                // "Ann" gives "Hi Ann, Ann".
                if (search != replace)
                    text = text.Replace(startC + search + endC, replace);

            }

            return text;
        }
        /// <summary>
        /// Collects the distinct outermost tokens by tracking nesting depth. An opening delimiter
        /// raises the depth and, at depth 1, records where the token starts. A closing delimiter at
        /// depth 1 emits the text since that start and resets the depth. Example: "a {x{y}} {z}
        /// {x{y}}" yields ["x{y}", "z"]. Each character is compared to the whole delimiter, so a
        /// delimiter longer than one character never matches inside the loop.
        /// </summary>
        public static List<string> GetAcc(string value, string startC = "{", string endC = "}")
        {
            List<string> acc = new();
            if (!value.Contains(startC))
                return acc;
            // Starts at the first delimiter so that debC and i index the trimmed string.
            value = value[value.IndexOf(startC)..];
            int nbleft = 0;
            int debC = 0;
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i].ToString() == startC)
                {
                    nbleft++;
                    debC = (nbleft == 1) ? i + 1 : debC;
                }
                else if (value[i].ToString() == endC)
                {
                    if (nbleft == 1)
                    {
                        if (!acc.Contains(value[debC..i])) acc.Add(value[debC..i]);
                        nbleft = 0;
                    }
                    else
                        nbleft--;

                }

            }
            return acc;
        }
        /// <summary>
        /// Selectionne la valeur associé à un term de recherche
        /// </summary>
        /// <param name="search">term de recherche</param>
        /// <returns></returns>
        /// 
        private static string RaGetValue(string search, List<DataRow> rDatas, bool doubleCot = false)
        {
            // Only a name with exactly one dot is split into table and column. "a.b.c" has no
            // table part and looks up column "a".
            string[] aSch = search.Split(';')[0].Split('.');
            string tableName = aSch.Length == 2 ? aSch[0] : "";
            string colName = aSch.Length == 2 ? aSch[1] : aSch[0];
            string sFormat = "";
            if (search.Contains(';'))
            {
                sFormat = search.Split(";")[1];
            }
            bool plural = colName.EndsWith('$');
            string s = "";
            if (plural) colName = colName[..^1];
            foreach (DataRow cRow in rDatas)
            {
                if (cRow.Table.TableName == tableName || tableName == "")
                {
                    if (cRow.Table.Columns.Contains(colName))
                    {
                        DataColumn? col = cRow.Table.Columns[colName];
                        if (col != null)
                        {
                            string format;
                            if (cRow[colName] == DBNull.Value)
                            {
                                // A DBNull cell gives "0" for boolean and numeric columns and ""
                                // for others. The format is not applied to it.
                                format = cRow.Table.Columns[colName]?.DataType == typeof(bool) ? "0" : ColumnIsNumeric(cRow.Table.Columns[colName]) ? "0" : "";
                            }
                            else
                            {
                                format = cRow[colName].ToString() ?? "";
                                // The "N*" format strips trailing decimal zeros ("12.500" becomes
                                // "12.5") and then clears sFormat, so no numeric formatting
                                // follows.
                                if (sFormat.Equals("N*", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    format = NumberWithoutRightZero(format);
                                    sFormat = "";
                                }
                                // With a format, numbers are reparsed as double and formatted in
                                // the current culture. DateTime columns are parsed back from their
                                // string and formatted, and an empty format gives the general date
                                // pattern.
                                if (IsNumeric(format) && sFormat != "")
                                    format = double.Parse(format).ToString(sFormat);
                                else
                                if (col.DataType.ToString() == "System.DateTime") format = DateTime.Parse(format).ToString(sFormat);
                            }
                            // Doubles single quotes for SQL literals unless the search term starts
                            // with RTFStart.
                            if (doubleCot && !search.StartsWith(RTFStart))
                            {
                                format = format.Replace("'", "''");
                            }
                            if (plural)
                            {
                                s += format + "','";
                            }
                            else
                            {
                                s = format;
                                break;
                            }

                        }
                    }
                }
            }
            // Removes the trailing "','" (3 characters) left by the plural loop.
            return plural && s != "" ? s[..^3] : s;
        }
        /// <summary>
        /// Valeur numérique sans zero à droite
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string NumberWithoutRightZero(string value)
        {
            // Strings with no decimal separator are returned as they are, so "100" keeps its
            // zeros. "1.500" becomes "1.5" and "2,000" becomes "2".
            if (!value.Contains('.') && !value.Contains(','))
                return value;
            while (value.EndsWith('0'))
            {
                value = value[..^1];
            }
            if (value.EndsWith('.') || value.EndsWith(','))
                value = value[..^1];
            return value;
        }
        /// <summary>
        /// Chiffrer
        /// </summary>
        /// <returns></returns>
        public static string? Crypt(string input)
        {
            // Uses AES in ECB mode with the Cryptkey bytes and the default PKCS7 padding, and
            // returns Base64. Without an IV the result is deterministic: the same input always
            // gives the same output. Empty input comes back as it is, as it does in Decrypt.
            if (input == "") return input;
            Aes aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(Cryptkey);
            aes.Mode = CipherMode.ECB;
            ICryptoTransform crypt = aes.CreateEncryptor();

            byte[] textBytes = Encoding.UTF8.GetBytes(input);
            return Convert.ToBase64String(crypt.TransformFinalBlock(textBytes, 0, textBytes.Length));

        }
        /// <summary>
        /// Decrypter
        /// </summary>
        /// <returns></returns>
        public static string? Decrypt(string input)
        {
            // Non-Base64 input throws FormatException from Convert.FromBase64String before the try
            // block, so it reaches the caller. Ciphertext made with another key, or truncated,
            // fails in TransformFinalBlock and returns null.
            if (input == "") return input;
            Aes aes = Aes.Create();
            aes.Key = Encoding.UTF8.GetBytes(Cryptkey);
            aes.Mode = CipherMode.ECB;
            ICryptoTransform decrypt = aes.CreateDecryptor();
            byte[] cipherBytes = Convert.FromBase64String(input);
            try
            {
                return Encoding.UTF8.GetString(decrypt.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length));
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// renvoie le tableau d'octets d'un stream
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public static byte[] GetBytesFromStream(Stream stream)
        {
            // Copies from the stream's current position to its end. The stream is not rewound or
            // disposed.
            MemoryStream memoryStream = new MemoryStream();
            stream.CopyTo(memoryStream);
            return memoryStream.ToArray();
        }

        /// <summary>
        /// Obtention de l'image depuis un tableau de bytes
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static Image? GetImageFromBytes(byte[] b)
        {
            // Returns null for null input, on non-Windows platforms, or for bytes that don't
            // decode. The MemoryStream is left open because Image.FromStream needs its stream for
            // the image's lifetime.
            try
            {
                if (b == null) return null;
                MemoryStream ms = new MemoryStream(b);
                if (OperatingSystem.IsWindows())
                    return Image.FromStream(ms);                
            }
            catch { }
            return null;
        }


        /// <summary>
        /// Tableau de bytes à partir d'une chaine de caractère
        /// </summary>
        /// <param name="str"></param>
        /// <param name="separator">Valeur hexa</param>
        /// <returns></returns>
        public static byte[] ConvertStringToBytes(string str, string separator)
        {
            // Each part is hexadecimal without a prefix: "0A FF" with separator " " gives {10,
            // 255}. An empty part, for example from a trailing separator, throws FormatException.
            string[] vals = str.Split(separator);
            byte[] bytes = new byte[vals.Length];
            for (int i = 0; i < vals.Length; i++)
            {
                bytes[i] = byte.Parse(vals[i], NumberStyles.HexNumber);
            }

            return bytes;
        }
        /// <summary>
        /// An odd length drops the last digit, so "ABC" gives {0xAB}. Any non-hex pair returns an
        /// empty array.
        /// </summary>
        public static byte[] GetBytesFromHexString(string hex)
        {
            try
            {
                if (hex.Length % 2 != 0) hex = hex[..^1];
                byte[] bytes = new byte[hex.Length / 2];

                for (int i = 0; i < hex.Length; i += 2)
                {
                    bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
                }

                return bytes;
            }
            catch
            {
                return [];
            }
        }
        /// <summary>
        ///  Valeurs d'un tableau de bytes séparées par un espace
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public static string GetStringFromBytes(byte[] b)
        {
            // Writes decimal values separated by single spaces, so {10, 255} gives "10 255". The
            // final space is trimmed.
            if (b == null) return "";
            StringBuilder s = new StringBuilder();
            foreach (byte j in b)
            {
                s.Append(j);
                s.Append(' ');
            }
            return s.Length > 0 ? s.ToString()[..(s.Length - 1)] : "";
        }
        /// <summary>
        /// Obtenir texte depuis une RTF
        /// </summary>
        /// <param name="rtf"></param>
        /// <returns></returns>
        public static string GetTextFromRtf(string rtf)
        {
            // Keeps the text from the first \pard, which must exist, otherwise IndexOf returns -1
            // and the slice throws. It joins the Text of every element, including hyperlink
            // targets and tab or newline characters.
            string result;
            rtf = rtf[rtf.IndexOf("\\pard")..];
            List<RtfElement> rtfE = GetRTFElements(rtf);
            result = "";
            foreach (RtfElement el in rtfE)
            {
                if (el.Text != "")
                {
                    result += el.Text;
                }
            }
            return result;
        }
        /// <summary>
        /// 'Obtenir les éléments d'une RTF
        /// </summary>
        /// <param name="rtf"></param>
        /// <returns></returns>
        public static List<RtfElement> GetRTFElements(string rtf)
        {
            // Tokenizes RTF in three passes. First, the text up to the last '}' is rewritten so
            // that escapes, tabs and paragraph and line breaks become the single marker characters
            // of the RtfSep constants. Second, a loop over characters builds elements: '{', '}'
            // and paragraph markers add a marker element plus a fresh element that collects the
            // following text, and a backslash starts a control word gathered in Config until the
            // next space. Third, empty elements are dropped and each \pict element absorbs the
            // elements after it until its braces balance.
            List<RtfElement> elts = new();
            bool isshape = false;
            rtf = rtf[..rtf.LastIndexOf('}')];
            // "\'" becomes " ж", so each hex escape survives as ж plus two hex digits for
            // GetValidRtfLine. The leading space ends any control word in progress.
            rtf = rtf.Replace("\\'", RtfSepSpecialCar).Replace("\\tab", RtfSepTab);
            // "\pard" is replaced before "\par", and "\par\r\n\r\n" before shorter forms.
            // Otherwise "\pard" would turn into a line marker followed by "d", and double breaks
            // would leave a stray CRLF.
            rtf = rtf.Replace("\\pard", RtfSepParagraph.ToString());
            rtf = rtf.Replace("\\par\r\n\r\n", RtfSepLine);
            rtf = rtf.Replace("\\par\r\n", RtfSepLine);
            rtf = rtf.Replace("\\par", RtfSepLine);
            // Any CRLF still left, even plain line wrapping in the RTF source, also becomes a line
            // break in the output.
            rtf = rtf.Replace("\r\n", RtfSepLine);
            rtf = rtf.Replace("\\rquote", "'").Replace("\\ldblquote", "\"").Replace("\\rdblquote", "\"");
            // Removes only one trailing line marker, since the marker is a single character.
            if (rtf.EndsWith(RtfSepLine)) rtf = rtf[..^1];

            // c starts as an element that is not in elts, so any text before the first marker is
            // collected and then discarded.
            RtfElement? c = new();
            for (int i = 0; i < rtf.Length; i++)
            {
                char car = rtf[i];
                switch (car)
                {
                    case RtfSepParagraph:
                        {
                            elts.Add(new RtfElement("par", ""));
                            elts.Add(new RtfElement());
                            c = elts[^1];
                            isshape = false;
                            break;
                        }
                    // The line marker adds "\n" to the current element's text. The literal has to
                    // be a char here because RtfSepLine is declared as a string.
                    case 'Щ':
                        {
                            if (c == null)
                            {
                                elts.Add(new RtfElement("return", ""));
                                elts.Add(new RtfElement());
                                c = elts[^1];
                            }
                            else
                            {
                                c.Text += "\n";
                            }
                            isshape = false;
                            break;
                        }
                    // The tab marker adds "\t" to the current element's text. The literal mirrors
                    // the string constant RtfSepTab.
                    case 'Ђ':
                        {
                            if(c == null)
                            {
                                elts.Add(new RtfElement("tab", ""));
                                elts.Add(new RtfElement());
                                c = elts[^1];
                            }
                            else
                            {
                                c.Text += "\t";
                            }
                            isshape = false;
                            break;
                        }
                    case '{':
                        {
                            elts.Add(new RtfElement("{", ""));
                            elts.Add(new RtfElement());
                            c = elts[^1];
                            isshape = false;
                            break;
                        }
                    // A backslash inside a control word that is still open appends to the same
                    // Config, so "\b\i" becomes one element. Otherwise it starts a new element
                    // without a separate text element, so "\b Hello" becomes Config "\b" with Text
                    // "Hello".
                    case '\\':
                        {
                            if (isshape && c != null)
                            {
                                c.Config += car;
                            }
                            else
                            {
                                elts.Add(new RtfElement(car.ToString(), ""));
                                c = elts[^1];
                            }
                            isshape = true;
                            break;
                        }
                    // The space that ends a control word is consumed. Every other space is text.
                    case ' ':
                        {
                            if (isshape) { isshape = false; }
                            else
                            {
                                if (c == null) continue;
                                c.Text += car;
                            }
                            break;
                        }
                    case '}':
                        {
                            elts.Add(new RtfElement("}", ""));
                            elts.Add(new RtfElement());
                            c = elts[^1];
                            isshape = false;
                            break;
                        }
                    default:
                        {
                            if (c != null)
                            {
                                // While inside a control word, characters go to Config, except
                                // SepLine, which always goes to Text.
                                if (isshape && car.ToString() != SepLine)
                                {
                                    c.Config += car;
                                }
                                else
                                {
                                    c.Text += car;
                                }
                                // When Config becomes exactly "\pict", the picture is taken in one
                                // step. Config gets the control words up to the space after the
                                // next "pichgoal", Text gets everything from there to the next
                                // '}', and i jumps ahead past what was consumed.
                                if (c.Config == "\\pict")
                                {
                                    int pos = i + rtf[(i+1)..].IndexOf("pichgoal");
                                    pos =pos+ rtf[pos..].IndexOf(' ');
                                    c.Config += rtf[(i + 1)..pos];
                                    c.Text = rtf[(pos + 1)..];
                                    c.Text = c.Text[..c.Text.IndexOf('}')];
                                    i += c.Config.Length - 5 + c.Text.Length;
                                }
                            }
                        }
                        break;
                }
            }
            elts.RemoveAll(o => o.Config == "" && o.Text == "");

            int nbPict = -1;
            RtfElement? pic = null;

            bool isOBJDATA = false;//true si on trouve Pichgoal donc on doit chercher HEX
            foreach (RtfElement el in elts)
            {
                // For a field instruction such as HYPERLINK "page", Text keeps the characters from
                // index 11 up to the last one, which drops the quotes and leaves page. Config is
                // set to "hyperlink".
                if (el.Text.StartsWith("HYPERLINK "))
                {
                    el.Config = "hyperlink";
                    el.Text = el.Text[11..(el.Text.Length - 1)];
                }
                // Turns the " ж" escapes back into ж and decodes them through GetValidRtfLine.
                el.Text = GetValidRtfLine(el.Text.Replace(RtfSepSpecialCar, "ж"));
                if (el.Config == "\\pict")
                {
                    pic = el;
                    nbPict = 1;
                    isOBJDATA = false;
                    // Clears the element just before the picture, which is the '{' that opened its
                    // group. nbPict starts at 1 to count that brace.
                    elts[elts.IndexOf(el)-1].Config = "";
                    elts[elts.IndexOf(el) - 1].Text = "";
                }
                else if (pic != null)
                {
                    // Elements after a picture fold into it. Their control words are appended to
                    // its Config (line breaks excepted), and once "pichgoal" has been seen their
                    // text is appended as picture data. When the brace count returns to zero the
                    // picture ends. Each element absorbed this way is blanked and removed at the
                    // end.
                    pic.Config += el.Config != "return" ? el.Config : "";
                    if (isOBJDATA) pic.Text += el.Text;
                    if (el.Config == "{") nbPict++;
                    if (el.Config == "}") nbPict--;
                    if (nbPict == 0)
                    {
                        pic = null;
                        isOBJDATA = false;
                    }
                    if (!isOBJDATA)
                    {
                        if (el.Config.Contains("pichgoal"))
                        {
                            isOBJDATA = true;
                        }
                    }
                    el.Text = "";
                    el.Config = "";
                }
            }
            elts.RemoveAll(o => o.Config == "" && o.Text == "");
            return elts;
        }

        [GeneratedRegex("ж.{2}")]
        private static partial Regex Rg_RTFLine();

        /// <summary>
        /// Each ж followed by two characters is read as a hexadecimal code point and replaced by
        /// that character, so "ж41" becomes "A". Two characters that are not hex digits throw
        /// FormatException to the caller.
        /// </summary>
        private static string GetValidRtfLine(string line)
        {
            foreach (Match match in Rg_RTFLine().Matches(line))
            {
                if (match != null)
                {
                    string s = match.Value;
                    // The Windows-1252 byte 0x80 is mapped to U+20AC, the code point of the same
                    // character. Converting it directly would give a control character.
                    if (s == "ж80") s = "ж20AC";
                    line = line.Replace(match.Value, Convert.ToChar(Convert.ToInt32(s.Replace("ж", "0x"), 16)).ToString());
                }
            }
            return line;
        }
        /// <summary>
        /// Retourne les secondes de différences entre 2 datetime 
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        public static string GetDifTimeSecond(DateTime startDate, DateTime endDate)
        {
            // Formats whole seconds with four decimals in the current culture: a 1.5 s gap gives
            // "1.5000 sec." (or "1,5000 sec.").
            return ((endDate - startDate).TotalMilliseconds / 1000).ToString("0.0000") + " sec.";
        }
        /// <summary>
        /// Retourne vrai si expression est une valeur numérique
        /// </summary>
        /// <param name="expression"></param>
        /// <returns></returns>
        public static bool IsNumeric(string expression)
        {
            // Removes dots and commas and turns every 0 into 1, so the rest parses as a non-zero
            // double exactly when it has digits only (with an optional sign). "0,50" becomes "151"
            // and returns true. "" and "abc" return false.
            if (expression == null) return false;
            _ = double.TryParse(expression.Replace(".", "").Replace(",", "").Replace("0", "1"), out double cd);
            return cd != 0;
        }
        /// <summary>
        /// Booléen à partir du nom attribut du xmlelement
        /// </summary>
        /// <param name="elt"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        public static bool GetBoolAtt(XmlElement? elt, String attribute)
        {
            // A missing attribute gives "" from GetAttribute and so returns false. Only "true"
            // (any case) or "1" returns true.
            if (elt == null) return false;
            string d = elt.GetAttribute(attribute);
            return d.Equals("true", StringComparison.CurrentCultureIgnoreCase) || d == "1";
        }
        /// <summary>
        /// String de l'attribut d'un Xmlelement
        /// </summary>
        /// <param name="elt"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        public static string GetStringAtt(XmlElement? elt, string attribute)
        {
            return elt == null ? "" : elt.GetAttribute(attribute);
        }
        /// <summary>
        ///  Float depuis Xmlement
        /// </summary>
        /// <param name="elt"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        public static float GetFloatAtt(XmlElement? elt, string attribute)
        {
            // The value is checked with IsNumeric and parsed with the current culture. A missing
            // or non-numeric attribute gives 0.
            if (elt == null) return 0;
            string d = elt.GetAttribute(attribute);
            return d != "" && IsNumeric(d) ? float.Parse(d) : 0;
        }
        /// <summary>
        /// Decimal depuis Xmlement
        /// </summary>
        /// <param name="elt"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        public static decimal GetDecimalAtt(XmlElement? elt, string attribute)
        {
            // Same rules as GetFloatAtt, returning decimal.
            if (elt == null) return 0;
            string d = elt.GetAttribute(attribute);
            return d != "" && IsNumeric(d) ? decimal.Parse(d) : 0;
        }

        /// <summary>
        /// Couleur Depuis un nom de couleur
        /// </summary>
        /// <param name="colorname"></param>
        /// <param name="defaultColor"></param>
        /// <returns></returns>
        public static Color GetColor(string colorname, string defaultColor)
        {
            // Accepts an integer ARGB value, an "r.g.b" or "r,g,b" triple, or a known colour name,
            // tried in that order. Only the text before a ';' is used, and an empty name falls
            // back to defaultColor. For example, "255,0,0" gives FromArgb(255, 0, 0). An integer
            // takes alpha from its top byte, so 16711680 gives R = 255 with alpha 0. A parse
            // failure returns the named defaultColor. An unknown name does not throw, and FromName
            // returns all components 0.
            try
            {
                if (colorname == "") colorname = defaultColor;
                if (colorname.Contains(';')) colorname = colorname.Split(";")[0];
                if (int.TryParse(colorname, out int argb))
                {
                    return Color.FromArgb(argb);
                }
                else
                {
                    colorname = colorname.Replace(",", ".");
                    if (colorname.Contains('.'))
                    {
                        string[] rgb = colorname.Split(".");
                        return Color.FromArgb(int.Parse(rgb[0]), int.Parse(rgb[1]), int.Parse(rgb[2]));
                    }
                    return Color.FromName(colorname);
                }
            }
            catch
            {
                return Color.FromName(defaultColor);
            }
        }
        /// <summary>
        /// Retourne les couleurs Rgb depuis un nom ou une couleur Integer
        /// </summary>
        /// <param name="colorname"></param>
        /// <param name="defaultColor">Si Colorname est vide</param>
        /// <returns></returns>
        public static int[] GetRgbColor(string colorname, string defaultColor)
        {
            // Alpha is dropped: only R, G and B are returned, in that order.
            Color c = GetColor(colorname, defaultColor);
            return [c.R, c.G, c.B];
        }
        /// <summary>
        /// Bytes d'un QR Code
        /// </summary>
        /// <param name="text"></param>
        /// <param name="w"></param>
        /// <param name="h"></param>
        /// <returns></returns>
        public static byte[]? GetQrCodeBytes(string text, float w, float h)
        {
            // The width and height are formatted in the current culture and the text is
            // URL-encoded before being put into QRCodeSite. A failed download returns null.
            try
            {
                return Http.GetByteFromAPI(QRCodeSite.Replace("{width}", w.ToString()).Replace("{height}", h.ToString()).Replace("{text}", WebUtility.UrlEncode(text)));
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// La condition indique un succès
        /// </summary>
        /// <param name="cond">Condition</param>
        /// <returns></returns>
        public static bool IsTrue(string? cond)
        {
            // Upper-cases cond and looks it up as a whole quote-delimited entry, so "vrai", "Yes"
            // and "not false" match but "RUE" does not. Null or "" returns false.
            if ((cond ?? "") != "")
            {
                const string trues = "'TRUE'NOT FALSE'1'NOT 0'VRAI'NOT FAUX'YES'NOT NO'";
                return trues.Contains("'" + cond?.ToUpper() + "'");
            }
            return false;
        }
        /// <summary>
        /// La condition indique un échec
        /// </summary>
        /// <param name="cond">Condition</param>
        /// <returns></returns>
        public static bool IsFalse(string? cond)
        {
            // Same lookup against the false words. "NULL" is also treated as false.
            if ((cond ?? "") != "")
            {
                const string falses = "''FALSE'NOT TRUE'0'NOT 1'FAUX'NOT VRAI'NO'NOT YES'NULL'";
                return falses.Contains("'" + cond?.ToUpper() + "'");
            }
            return false;
        }
        /// <summary>
        /// Retourne vrai si Cond=-1, QUIT, EXIT, SORTIE
        /// </summary>
        /// <param name="cond"></param>
        /// <returns></returns>
        public static bool IsQuit(string? cond)
        {
            // Matches "-1", "QUIT", "EXIT" or "SORTIE" in any case.
            if ((cond ?? "") != "")
            {
                const string quits = "''-1'QUIT'EXIT'SORTIE'";
                return quits.Contains("'" + cond?.ToUpper() + "'");
            }
            return false;
        }
        /// <summary>
        /// Inner Text valide
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string GetValidInnerText(string? text)
        {
            // "&amp;" is decoded last, so "&amp;lt;" gives "&lt;" rather than "<".
            return text == null ? "" : text.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&amp;", "&");
        }

        /// <summary>
        /// Verifier si c'est un nom de champ
        /// </summary>
        public static bool IsFieldName(string value)
        {
            // True only for one brace pair around the whole value: "{A}" is true, "{A}{B}" and
            // "A}" are false.
            return value.StartsWith('{') && value.EndsWith('}') && !value[1..].Contains('{') && !value[..^1].Contains('}');
        }

        /// <summary>
        /// Retourne vrai si le contenu d'un tableau d'octets a changé
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="dr"></param>
        /// <returns></returns>
        public static bool IsBytesChanged(DataColumn dc, DataRow dr)
        {
            // Compares the Current and Original versions of a byte-array cell. Other column types
            // always return false. The same array instance counts as unchanged, a change between
            // DBNull and a value counts as changed, and otherwise lengths and then bytes are
            // compared. A row without an Original version, such as a newly added one, throws.
            if (dc.DataType.ToString() != "System.Byte[]") return false;
            object newValue = dr[dc.ColumnName, DataRowVersion.Current];
            object oldValue = dr[dc.ColumnName, DataRowVersion.Original];
            if (newValue == oldValue) return false;
            if ((newValue == DBNull.Value && oldValue != DBNull.Value) || (newValue != DBNull.Value && oldValue == DBNull.Value)) return true;
            byte[]? newBytes = (byte[])newValue;
            byte[]? oldBytes = (byte[])oldValue;
            if (newBytes == null || oldBytes == null) return true;
            if (newBytes.Length != oldBytes.Length) return true;
            if (newBytes.Length > oldBytes.Length)
            {
                for (int i = 0; i < newBytes.Length; i++)
                {
                    if (newBytes[i] != oldBytes[i]) return true;
                }
            }
            else
            {
                for (int i = 0; i < oldBytes.Length; i++)
                {
                    if (newBytes[i] != oldBytes[i]) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sql Type de la dataColumn dc de la dataRow dr
        /// null si erreur
        /// </summary>
        /// <param name="dr"></param>
        /// <param name="dc"></param>
        /// <returns></returns>
        public static object GetSQLType(DataRow dr, DataColumn dc)
        {
            // Wraps a cell in the System.Data.SqlTypes struct that matches the column's DataType
            // name. A null or DBNull value, an unreadable column or an unlisted type gives an
            // SqlNullValueException instance, which is returned, not thrown. Columns marked with
            // the "aes-256" or "aes-256*" extended property are encrypted with Crypt first, which
            // casts the value to string, so the marker fits only string columns.
            object? oData;
            string? sData;
            try
            {
                oData = dr[dc.ColumnName] == DBNull.Value ? null : dr[dc.ColumnName];
            }
            catch
            {
                oData = null;
            }
            if (oData == null) return new SqlNullValueException();
            sData = (dc.ExtendedProperties.Contains("aes-256") || dc.ExtendedProperties.Contains("aes-256*")) ? Crypt((string)oData) : null;
            switch (dc.DataType.ToString())
            {
                case "System.String":
                    return new SqlString(sData == null ? (string)oData : sData);
                case "System.Boolean":
                    return new SqlBoolean((bool)oData);
                case "System.Byte":
                    return new SqlByte((byte)oData);
                case "System.Byte[]":
                    return new SqlBinary((Byte[])oData);
                case "System.Short":
                    return new SqlInt16((Int16)oData);
                case "System.Int16":
                    return new SqlInt16((Int16)oData);
                case "System.Int32":
                    return new SqlInt32((Int32)oData);
                case "System.Int64":
                    return new SqlInt64((Int64)oData);
                case "System.Single":
                    return new SqlSingle((float)oData);
                case "System.Double":
                    return new SqlDouble((double)oData);
                case "System.Decimal":
                    return new SqlDecimal((decimal)oData);
                case "System.DateTime":
                    return new SqlDateTime((DateTime)oData);
                case "System.Guid":
                    return GetGuid(oData);
                default:
                    return new SqlNullValueException();
            }
        }
        /// <summary>
        /// Guid de sql
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public static SqlGuid GetGuid(object o)
        {
            // Unboxes a Guid and otherwise parses the value as a Guid string. A value that is
            // neither throws from the catch.
            if (o == null) return SqlGuid.Null;
            try
            {
                return new SqlGuid((Guid)o);
            }
            catch
            {
                return new SqlGuid((string)o);
            }
        }
        /// <summary>
        /// DataTable en SQL en fonction du type de data
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static object ProtoTypedata(DataColumn dc, object data, bool withLike = false)
        {
            // Returns the right-hand side of an SQL comparison. Boolean, Byte and SByte values
            // print as " = True" or " = 5", and DBNull becomes False. Numeric types use invariant
            // culture (1.5 gives " = 1.5" on any locale). Byte arrays come back unchanged.
            // Everything else becomes a quoted literal with single quotes doubled (O'Brien gives "
            // = 'O''Brien'"), or LIKE 'x%' when withLike is set. Without a column, only the quoted
            // value is returned, with no operator.
            if (dc == null) return $"'{$"{data}".Replace("'", "''")}'";
            string sType = dc.DataType.ToString();
            if (sType == "System.Boolean" | sType == "System.Byte" | sType == "System.SByte")
                return $" = {Isnull(data ?? false, false)}";
            else
                if (sType == "System.Int16" | sType == "System.Int32" | sType == "System.Int64" | sType == "System.Single" | sType == "System.Double" | sType == "System.UInt16" | sType == "System.UInt32" | sType == "System.UInt64" | sType == "System.Decimal")
                return $" = {Convert.ToString(data, CultureInfo.InvariantCulture)}";
            else
                if (sType == "System.Byte[]")
                return data;
            else
                return $"{(withLike ? "LIKE " : " = ")}'{((data != DBNull.Value) ? data.ToString() ?? "" : "").Replace("'", "''") }{(withLike ? "%" : "")}'";
        }
        /// <summary>
        /// Retourne vrai si la requete débute par un SELECT
        /// </summary>
        /// <param name="sql">requete</param>
        /// <returns></returns>
        public static bool SQLIsSelect(string sql)
        {
            try
            {
                sql = sql.Replace("\r\n", "\n");
                while (sql.StartsWith("--"))
                {
                    if (sql.IndexOf('\n') > 0)
                    {
                        sql = sql[(sql.IndexOf('\n') + 1)..];
                    }
                    else
                    {
                        return false;
                    }
                }
                return sql.Replace("\r,", "").Replace("\n", " ").Replace("\r\n", " ").Replace("(", "").Trim().StartsWith("select ", StringComparison.CurrentCultureIgnoreCase);
            }
            catch
            {
                return true;
            }
        }
        /// <summary>
        /// Sauvegarde la base de donnée et la restaure sous le nom de la base suivi de _COPIE
        /// </summary>
        /// <param name="server"></param>
        /// <param name="database"></param>
        public static string CopyBaseSQL(string server, string database, string password)
        {
            // Connects as sa, backs the database up to SAVE.BAK in the "Répertoire Sauvegarde"
            // parameter folder, then restores it as <database>_COPIE with its data and log files
            // placed next to the backup. ExecuteQuery returning -2 is treated as failure. The
            // RESTORE names fixed logical file names, so it succeeds only for databases whose
            // files use them. The result is always a message string: success text, a fixed error
            // or an exception message.
            try
            {
                DateTime now = DateTime.Now;
                PolyData pDb = new(server, database, "sa", password, false);
                string repsave = pDb.GetParameter("Répertoire Sauvegarde", "") + "\\SAVE.BAK";
                // An empty parameter leaves exactly "\SAVE.BAK", which means no folder is
                // configured.
                if (repsave == "\\SAVE.BAK") return "Répertoire de Sauvegarde non déterminé.";
                // Doubles ']' so the name stays inside the bracket quoting of the BACKUP and
                // RESTORE statements.
                string dbName = database.Replace("]", "]]");
                if (pDb.ExecuteQuery($"BACKUP DATABASE [{dbName}] TO DISK = '{repsave.Replace("'", "''")}' WITH NOFORMAT, INIT,  NAME = N'SQPX', SKIP, NOREWIND, NOUNLOAD, CONTINUE_AFTER_ERROR") == -2) return "Erreur de Sauvegarde";

                string repadd = repsave.Replace("SAVE.BAK", database + "_COPIE");

                if (pDb.ExecuteQuery($"RESTORE DATABASE [{dbName}_COPIE] FILE = N'SEQUOIA_PX' FROM  DISK = N'{repsave.Replace("'", "''")}' WITH  FILE = 1, MOVE N'SEQUOIA_PX' TO N'{repadd.Replace("'", "''")}.MDF',  MOVE N'SEQUOIA_PX_log' TO N'{repadd.Replace("'", "''")}.LDF',  NOUNLOAD,  REPLACE") == -2) return "Erreur dans la restauration";
                TimeSpan t = DateTime.Now - now;
                return $"Traitement réussi avec succès en {(int)t.TotalSeconds} secondes.\r\nVous pouvez vous reconnecter sous la base {database}_COPIE";
            }
            catch (System.Exception e)
            {
                return e.Message;
            }
        }
        /// <summary>
        /// Retourne vrai si Adresse est pingable en moins de 1000 ms
        /// </summary>
        /// <param name="adresseIP"></param>
        /// <returns></returns>
        public static bool Ping(string adresseIP)
        {
            using Ping pingSender = new();
            // Waits at most 1000 ms for the reply. Only PingException is caught, so other errors
            // such as a null address reach the caller.
            try
            {
                return pingSender.Send(adresseIP, 1000).Status == IPStatus.Success;
            }
            catch (PingException)
            {
                return false;
            }
        }
        /// <summary>
        /// Retourne vrai si l'adresse est connectée
        /// </summary>
        /// <returns></returns>
        public static bool AdressePortIsOpen(string address, int port)
        {
            // A completed Connect means the port accepts connections. ReceiveTimeout and
            // SendTimeout don't limit Connect, so an unreachable host waits for the system connect
            // timeout.
            try
            {
                using TcpClient c = new() { ReceiveTimeout = 500, SendTimeout = 500 };
                c.Connect(address, port);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Retourne vrai si la colonne est numérique
        /// </summary>
        /// <param name="dc"></param>
        /// <returns></returns>
        public static bool ColumnIsNumeric(DataColumn? dc)
        {
            // The "System.Int" prefix covers Int16, Int32 and Int64, while unsigned types and Byte
            // are not counted. Single, Double and Decimal are added by type.
            if (dc == null) return false;
            return dc.DataType.ToString().StartsWith("System.Int") || dc.DataType == typeof(short) || dc.DataType == typeof(float) || dc.DataType == typeof(double) || dc.DataType == typeof(float) || dc.DataType == typeof(decimal);
        }
        /// <summary>
        /// Cree le répertoire Temp
        /// </summary>
        public static void CreateTemp()
        {
            // Relative to the process's current directory, so the folder is made next to it, in
            // its parent.
            if (!Directory.Exists("..\\temp"))
            {
                Directory.CreateDirectory("..\\temp");
            }
        }

        /// <summary>
        /// XMlElement depuis un Xelement
        /// </summary>
        /// <param name="elt"></param>
        /// <returns></returns>
        public static XmlElement? GetXmlElementFromXElement(XElement elt)
        {
            // Goes through the string form, so the result belongs to a new XmlDocument and not to
            // any existing one.
            return GetXmlElementFromString(elt.ToString());
        }
        
        /// <summary>
        /// XmlElement depuis une chaine de caracteres
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static XmlElement? GetXmlElementFromString(string xml)
        {
            // Null or malformed XML returns null. The element's owner is a fresh XmlDocument.
            if (xml == null) return null;
            XmlDocument doc = new();
            try
            {
                doc.LoadXml(xml);
                return doc.DocumentElement;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// suppression des accents
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string RemoveDiacritics(string text)
        {
            // Decomposes to FormD, drops the combining marks and recomposes, so "é" becomes "e".
            // Characters without a decomposition, such as "ø", are kept.
            string formD = text.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();

            foreach (char ch in formD)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(ch);
                }
            }

            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Load datatable from string
        /// </summary>
        /// <param name="Dt"></param>
        /// <param name="Datas"></param>
        /// <param name="SepLine"></param>
        /// <param name="SepColumn"></param>
        public static void LoadDatatableWithStringValue(DataTable Dt, string? Datas, string SepLine = SepPgLine, string SepColumn = SepPgColumn)
        {
            // Each SepLine-separated line that contains SepColumn becomes one new row, filled by
            // position. Empty fields and fields beyond the column count are skipped, and a value
            // that fails conversion is left unset without notice. Byte[] columns expect the
            // ConvertStringToBytes format of hex values separated by spaces. A line with a single
            // field has no SepColumn and is skipped.
            if (Datas == null) return;
            string[] lines = Datas.Split(SepLine);
            foreach (string r in lines)
            {
                if (r.Contains(SepColumn))
                {
                    DataRow dr = Dt.NewRow();
                    string[] col = r.Split(SepColumn);
                    for (int i = 0; i < col.Length; i++)
                        if (!string.IsNullOrEmpty(col[i]) && dr.Table.Columns.Count - 1 >= i)
                        {
                            try
                            {
                                if (dr.Table.Columns[i].DataType == typeof(Byte[]))
                                {
                                    if (!Convert.IsDBNull(col[i]))
                                        dr[i] = ConvertStringToBytes(col[i], " ");
                                    else
                                        continue;
                                }
                                else
                                    dr[i] = col[i];
                            }
                            catch { }
                        }
                    Dt.Rows.Add(dr);
                }
            }
        }
        /// <summary>
        /// Runs the query through Pold. A null result makes the overload below do nothing.
        /// </summary>
        public static void SaveDataTableToFile(string sql, string filename, bool append = false, bool withHeader = false, string separator = ";", bool openFile = false, string? encoding = null)
        {
            if (Pold != null)
            {
                SaveDataTableToFile(Pold.GetDataQuery(sql), filename, append, withHeader, separator, openFile, encoding);
            }
        }
        /// <summary>
        /// Save DataTable to File (append or not) 
        /// Ecrit le dataTable dans un fichier, s'il y a Header le premier line est remplie avec le Nom des colonnes
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="filename"></param>
        /// <param name="append">true:added to file if exists</param>
        /// <param name="withHeader">true: write first line in file with Header</param>
        public static void SaveDataTableToFile(DataTable? dt, string filename, bool append = false, bool withHeader = false, string separator = ";", bool openFile = false, string? encoding = null)
        {
            // Picks the encoding by name, creates the target folder, then overwrites the file
            // unless append is set and the file exists. A filename without a folder gives "" here,
            // which Directory.CreateDirectory rejects.
            if (dt == null) return;
            Encoding enc = GetEncodingFromString(encoding ?? "");
            TestDirectory(Path.GetDirectoryName(filename) ?? "");
            string s = GetStringFromDataTable(dt, withHeader, separator);
            if (append && File.Exists(filename)) File.AppendAllText(filename, s, enc);
            else File.WriteAllText(filename, s, enc);
            if (openFile) FollowHyperlink(filename);
        }
        /// <summary>
        /// Writes one line per row, each ending with Environment.NewLine, with the header line of
        /// column names first when requested. "vbtab" selects a tab separator. Values are written
        /// as they are, with no quoting, and DBNull becomes "".
        /// </summary>
        public static string GetStringFromDataTable(DataTable? dt, bool withHeader = false, string separator = ";")
        {
            StringBuilder sbData = new();

            if (separator.Equals("vbtab", StringComparison.CurrentCultureIgnoreCase)) separator = "\t";

            if (withHeader)
            {
                foreach (DataColumn column in dt.Columns)
                    sbData.Append(column.ColumnName + separator);
                // Removes only the separator added after the last column of the line.
                if (sbData.Length > 0 && separator.Length > 0)
                    sbData.Remove(sbData.Length - separator.Length, separator.Length);
                sbData.Append(Environment.NewLine);
            }

            foreach (DataRow row in dt.Rows)
            {
                foreach (DataColumn column in dt.Columns)
                    sbData.Append(Isnull(row[column.ColumnName], "").ToString() + separator);
                if (sbData.Length > 0 && separator.Length > 0)
                    sbData.Remove(sbData.Length - separator.Length, separator.Length);
                sbData.Append(Environment.NewLine);
            }
            return sbData.ToString();
        }
        public static void TestDirectory(string path)
        {
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        }
        /// <summary>
        /// Encoding depuis un string
        /// </summary>
        /// <param name="encoding"></param>
        /// <returns></returns>
        private static Encoding GetEncodingFromString(string encoding)
        {
            // Matching ignores case. Empty or unknown names, including "default", fall back to
            // ISO-8859-1.
            return encoding.ToLower() switch
            {
                "ascii" => Encoding.ASCII,
                "default" => Encoding.GetEncoding("ISO-8859-1"),
                "defaut" => Encoding.GetEncoding("ISO-8859-1"),
                "unicode" => Encoding.Unicode,
                "utf32" => Encoding.UTF32,
                "utf8" => Encoding.UTF8,
                "bigendianunicode" => Encoding.BigEndianUnicode,
                _ => Encoding.GetEncoding("ISO-8859-1"),
            };
        }

        [GeneratedRegex("{")]
        private static partial Regex Rg_CountAcc();
    }


}
