/*
 * Builds empty DataTable schemas: every method creates and returns a new table with a fixed name
 * and column list, so each caller owns its own instance and no state is shared between calls. Most
 * methods use a collection initializer on the read-only Columns property, which calls Columns.Add
 * once per entry. A bare string adds a string column and a {name, type} pair adds a typed column.
 * Only the three table-structure methods set a primary key. Several methods reuse a table name,
 * which matters if their tables are added to one DataSet.
 */
using System;
using System.Data;

namespace PridaRen
{
    /// <summary>
    /// Description résumée de TablesDefinition.
    /// </summary>
    public static class TablesDefinition
    {
        /// <summary>
        /// Column order fixes each column's index, which ItemArray and numeric indexers follow.
        /// ACTION through __DynamicOrder and ID hold strings, and INACTIF is the only bool. Like
        /// every typed column here, INACTIF starts as DBNull, not false, on a new row.
        /// </summary>
        public static DataTable GetActionListDt()
        {
            return new DataTable("actionlist")
            {
                Columns = {
                     "ACTION",
                     "CONDITION",
                     "PARAMETERS",
                     "__DynamicOrder",
                    { "INACTIF", typeof(bool) },
                     "ID"
                } };
        }
        /// <summary>
        /// ID is a Guid, the seven columns LUNDI to DIMANCHE are bool, FREQUENCE is an int and the
        /// last three are DateTime. A value that cannot convert is rejected: storing "abc" in
        /// FREQUENCE makes the row throw ArgumentException.
        /// </summary>
        public static DataTable GetProgAction()
        {
            return new DataTable("ProgAction")
            {
                Columns = {
                    { "ID", typeof(Guid) },
                    { "LUNDI", typeof(bool) },
                    { "MARDI", typeof(bool) },
                    { "MERCREDI", typeof(bool) },
                    { "JEUDI", typeof(bool) },
                    { "VENDREDI", typeof(bool) },
                    { "SAMEDI", typeof(bool) },
                    { "DIMANCHE", typeof(bool) },
                    "TYPE_FREQUENCE",
                    { "FREQUENCE", typeof(int) },
                    { "HEURE", typeof(DateTime) },
                    { "DATE_APPLICATION", typeof(DateTime) },
                    { "DATE_EXPIRATION", typeof(DateTime) },
                } };
        }
        /// <summary>
        /// Every column of GetMailParams also appears here with the same type, so values can be
        /// matched between the two tables by column name. The MAIL_ columns are not contiguous,
        /// with MAIL_DISPATCH, SECONDPANEL and others sitting between them.
        /// </summary>
        public static DataTable GetQueryParams()
        {
            return new DataTable("query")
            {
                Columns = {
                     "TITLE","SQL",
                    { "PARALLEL", typeof(bool) },
                     "TYPE",
                     "FILENAME",
                     "FILE_ENCODING",
                    { "FILE_HEADER", typeof(bool) },
                    { "FILE_APPEND", typeof(bool) },
                     "FILE_SEPARATOR",
                     "FILE_ROOTXML",
                     "FILE_CHILDXML",
                    { "FILE_WITHSCHEMA", typeof(bool) },
                    { "FILE_OPEN", typeof(bool) },
                    { "MAIL_DIRECTSEND", typeof(bool) },
                    { "MAIL_DISPATCH", typeof(bool) },
                     "MAIL_AD",
                     "MAIL_CC",
                     "MAIL_CCI",
                     "MAIL_SUBJECT",
                     "MAIL_BODY",
                    { "SECONDPANEL", typeof(bool) },
                    { "TEXTBRUT", typeof(bool) },
                     "MAIL_FROM",
                     "DOC",
                    { "SANS_TOTAL", typeof(bool) },
                     "TC_COLONNES",
                     "TC_VALEURS",
                    { "TC_TOTAL_LIGNE", typeof(bool) },
                    { "HAUTEUR_LIGNE", typeof(int) },
                    { "ACCUSE_RECEPTION_MAIL", typeof(bool) },
                    { "ACCUSE_LECTURE_MAIL", typeof(bool) },
                     "IMPORTANCE_MAIL",
                } };
        }
        /// <summary>
        /// ICON stores a byte[] and ID a Guid. HIDDEN and DEMARRAGE_AUTO stay strings, although
        /// CONFIRM and SUBMENU beside them are bool.
        /// </summary>
        public static DataTable GetActionParams()
        {
            return new DataTable("actionparams")
            {
                Columns = {
                     "TITLE","HELP",
                    { "CONFIRM", typeof(bool) },
                     "HIDDEN",
                     "SHORTCUT",
                    { "ICON", typeof(byte[]) },
                     "BACKCOLOR", "FORECOLOR",
                    { "SUBMENU", typeof(bool) },
                     "DEMARRAGE_AUTO",
                    { "ID", typeof(Guid) }
                } };
        }
        /// <summary>
        /// Same table name, columns, order and types as GetActionListDt. A schema change made to
        /// one has to be repeated in the other to keep tables from both compatible.
        /// </summary>
        public static DataTable GetActionListDatatable()
        {
            return new DataTable("actionlist")
            {
                Columns = {
                     "ACTION","CONDITION","PARAMETERS","__DynamicOrder",
                    { "INACTIF", typeof(bool) },
                     "ID"
                } };
        }
        /// <summary>
        /// Four leading string columns, then eleven typed ones of which REFRESH_FREQUENCY is the
        /// only int. Unset flags read back as DBNull, so (bool)row["READONLY"] on a fresh row
        /// throws InvalidCastException.
        /// </summary>
        public static DataTable GetPolymorpheParams()
        {
            return new DataTable("polymorpheparams")
            {
                Columns = {
                     "POLYMORPHEID","FILTER","LINK","DYNAMICFILTER",
                    { "READONLY", typeof(bool) },
                    { "INSERTFORBIDDEN", typeof(bool) },
                    { "DELETEFORBIDDEN", typeof(bool) },
                    { "FILTERHIDDEN", typeof(bool) },
                    { "VIEWTOTALBAR", typeof(bool) },
                    { "SECONDPANEL", typeof(bool) },
                    { "NO3D", typeof(bool) },
                    { "NOTCASCADELOCK", typeof(bool) },
                    { "REFRESH_FREQUENCY", typeof(int) },
                    { "EXPORTFORBIDDEN", typeof(bool) },
                    { "INSERT_WITHOUT_ORDER", typeof(bool) }
                } };
        }
        /// <summary>
        /// DISPATCH is bool here, while GetPolyReportParams keeps its own DISPATCH as a string.
        /// </summary>
        public static DataTable GetReportLinks()
        {
            return new DataTable("reportlinks")
            {
                Columns = {
                     "PARAMETER","VALUE",
                    { "DISPATCH", typeof(bool) }
                } };
        }
        /// <summary>
        /// Of the 28 columns, only ASSCOPY, DIRECTSEND, SECONDPANEL and the two ACCUSE_ columns are
        /// bool and PRINTER_SETTINGS is byte[]; COPY, TRACE and the rest are strings. Its mail
        /// columns (EMAIL, CC, SUBJECT, MAILFROM) do not share names with the MAIL_ columns of
        /// GetMailParams.
        /// </summary>
        public static DataTable GetPolyReportParams()
        {
            return new DataTable("polyreportparams")
            {
                Columns = {
                     "ID","FILTER","DISPATCH","IMP","TYPE","COPY",
                    { "ASSCOPY", typeof(bool) },
                     "TRACE","IMG","DOC","EMAIL","CC","CCI","PDFNAME","SUBJECT","BODY",
                    { "DIRECTSEND", typeof(bool) },
                     "MAILFROM",
                    { "SECONDPANEL", typeof(bool) },
                     "TRACE_ENVOI","COPY_PDF",
                    { "PRINTER_SETTINGS", typeof(byte[]) },
                    { "ACCUSE_RECEPTION_MAIL", typeof(bool) },
                    { "ACCUSE_LECTURE_MAIL", typeof(bool) },
                     "IMPORTANCE_MAIL","PARAMETRE","FUSION","ATTACH"
                } };
        }
        /// <summary>
        /// Positions differ from GetQueryParams even though the names match. MAIL_AD is column 1
        /// here but column 15 there, so copying a row through ItemArray would misalign values.
        /// </summary>
        public static DataTable GetMailParams()
        {
            return new DataTable("mail")
            {
                Columns = {
                    { "MAIL_DIRECTSEND", typeof(bool) },
                     "MAIL_AD","MAIL_CC","MAIL_CCI","MAIL_SUBJECT","MAIL_BODY",
                    { "TEXTBRUT", typeof(bool) },
                     "MAIL_FROM","DOC",
                    { "ACCUSE_RECEPTION_MAIL", typeof(bool) },
                    { "ACCUSE_LECTURE_MAIL", typeof(bool) },
                     "IMPORTANCE_MAIL",
                } };
        }
        /// <summary>
        /// Unlike GetMailParams this table has no MAIL_FROM, TEXTBRUT or DOC column. NOT_OPEN and
        /// PARALLEL are additional bool flags.
        /// </summary>
        public static DataTable GetXlsFusionParams()
        {
            return new DataTable("xlsfusion")
            {
                Columns = {
                     "FILENAME","DESTINATION",
                    { "NOT_OPEN", typeof(bool) },
                    { "PARALLEL", typeof(bool) },
                    { "MAIL_DIRECTSEND", typeof(bool) },
                    { "MAIL_DISPATCH", typeof(bool) },
                     "MAIL_AD","MAIL_CC","MAIL_CCI","MAIL_SUBJECT","MAIL_BODY",
                    { "ACCUSE_RECEPTION_MAIL", typeof(bool) },
                    { "ACCUSE_LECTURE_MAIL", typeof(bool) },
                     "IMPORTANCE_MAIL"
                } };
        }
        /// <summary>
        /// Three string columns with no key or format constraint, so any text and duplicate rows
        /// are accepted.
        /// </summary>
        public static DataTable GetXlsFusionLinks()
        {
            return new DataTable("xlsfusionlinks")
            {
                Columns = {
                     "SHEET","CELL","QUERY"
                } };
        }
        /// <summary>
        /// XML holds XmlElement objects rather than text. ORDRE is an int, so DefaultView.Sort =
        /// "ORDRE" orders 2 before 10, where a string column would put "10" first. __BackColor__All
        /// is a string, while __ReadOnly__SELECTED and __IsImage are bool.
        /// </summary>
        public static DataTable GetFieldSearch()
        {
            return new DataTable("fieldsearch")
            {
                Columns = {
                     "FIELD","TITLE",
                    { "SELECTED", typeof(bool) },
                    { "XML", typeof(System.Xml.XmlElement) },
                     "POLYMORPHE_ID",
                     "__BackColor__All",
                    { "__ReadOnly__SELECTED", typeof(bool) },
                    { "ORDRE", typeof(int) },
                    { "__IsImage", typeof(bool) }
                    } };
            }
        /// <summary>
        /// All three columns are strings, so a VALUE of any kind is stored as text and readers have
        /// to convert it.
        /// </summary>
        public static DataTable GetActionStandard()
        {
            return new DataTable("actionstandard")
            {
                Columns = {
                     "PARAMETER","TYPE","VALUE"
                } };
        }
        /// <summary>
        /// Has no string column: ELT and RACCOURCI hold XmlElement objects, ORDER is an int, and
        /// HIDDEN and SELECTED are bool.
        /// </summary>
        public static DataTable GetMenu()
        {
            return new DataTable("menu")
            {
                Columns = {
                    { "ELT", typeof(System.Xml.XmlElement) },
                    { "ORDER", typeof(int) },
                    { "HIDDEN", typeof(bool) },
                    { "SELECTED", typeof(bool) },
                    { "RACCOURCI", typeof(System.Xml.XmlElement) }
                } };
        }
        public static DataTable GetComplexFilter()
        {
            return new DataTable("filter")
            {
                Columns = {
                     "ANDOR","CONDITION","VALUE"
                } };
        }
        /// <summary>
        /// Twenty-seven untyped columns, so every value is stored as text and starts as DBNull on a
        /// new row.
        /// </summary>
        public static DataTable GetParamColor()
        {
            return new DataTable("paramcolor")
            {
                Columns = {
                     "DefaultFontTitleColumn",
                     "DefaultFontCreateModeTitle",
                     "DefaultFontCreateModeSubTitle",
                     "DefaultFontReadOnlyCell",
                     "DefaultFontGroup",
                     "DefaultFontHeader",
                     "CellFontHeader",
                     "DefaultFont3D",
                     "DefaultToolTipTitle",
                     "DefaultToolTipHelp",
                     "DefaultUnderlineColor",
                     "DefaultForeColorAction",
                     "BackColorComboPolyList",
                     "DefaultBackColorAction",
                     "DefaultBackColorTitleColumn",
                     "DefaultBackColorFixedCell",
                     "DefaultBackColorFilterBar",
                     "CellDefaultBackColor",
                     "CellReadOnlyBackColor",
                     "CellSelectedBackColor",
                     "CellSelectedHeaderBackColor",
                     "TpDefaultBackColor",
                     "HeaderSelector",
                     "HeaderColor1",
                     "HeaderColor2",
                     "DefaultColorArboView",
                     "DefaultColorArboViewExpand"
                } };
        }
        /// <summary>
        /// PRIMARYKEY is only a bool column and sets no DataTable.PrimaryKey, so duplicate rows are
        /// accepted. __ReadOnly__DESTINATION is a string here, while the __ReadOnly__All columns
        /// elsewhere are bool.
        /// </summary>
        public static DataTable GetPasteData()
        {
            return new DataTable("pastedata")
            {
                Columns = {
                     "COLUMN","VALUE","DESTINATION",
                    { "PRIMARYKEY", typeof(bool) },
                     "FIELD",
                     "__ReadOnly__DESTINATION"
                }
            };
        }
        public static DataTable GetScDemand()
        {
            return new DataTable("scdemand")
            {
                Columns = {
                     "PSEUDO","CATEGORIE",
                     "__BackColor__All",
                    { "SELECTED", typeof(bool) }
                }
            };
        }
        /// <summary>
        /// PRINTER_SETTINGS has the same name and byte[] type as in GetPolyReportParams.
        /// </summary>
        public static DataTable GetPrintsUser()
        {
            return new DataTable("printsuser")
            {
                Columns = {
                     "UTILISATEUR","IMP",
                    { "PRINTER_SETTINGS", typeof(byte[]) }
                }
            };
        }
        /// <summary>
        /// Named "userlist" like GetUserProperty, so adding both tables to one DataSet throws
        /// DuplicateNameException. INACTIF is a string here but bool in the actionlist tables.
        /// </summary>
        public static DataTable GetMenuVisibility()
        {
            return new DataTable("userlist")
            {
                Columns = {
                     "UTILISATEUR","TYPE","INACTIF",
                    { "NON_VISIBLE", typeof(bool) },
                    { "INVERSE", typeof(bool) },
                     "__BackColor__UTILISATEUR","GROUPE"
                }
            };
        }
        /// <summary>
        /// The first seven columns match GetMenuVisibility in name, order and type, so indexes 0 to
        /// 6 line up. LECTURE_SEULE and TOUJOURS_ACTIF (bool) and VALEUR_DEFAUT (string) follow.
        /// </summary>
        public static DataTable GetUserProperty()
        {
            return new DataTable("userlist")
            {
                Columns = {
                     "UTILISATEUR","TYPE","INACTIF",
                    { "NON_VISIBLE", typeof(bool) },
                    { "INVERSE", typeof(bool) },
                     "__BackColor__UTILISATEUR","GROUPE",
                    { "LECTURE_SEULE", typeof(bool) },
                    { "TOUJOURS_ACTIF", typeof(bool) },
                     "VALEUR_DEFAUT",
                }
            };
        }
        /// <summary>
        /// Thirteen columns, all strings except the bool "3D". TITRE_POLICE and
        /// TITRE_POLICE_COULEUR are text, not the Font and Color types GetPolyReportObject uses.
        /// </summary>
        public static DataTable GetGraph()
        {
            return new DataTable("graph")
            {
                Columns = {
                   "TITRE",
                   "SQL",
                   "TITRE_X",
                   "TITRE_Y",
                   "TYPE_GRAPHIQUE",
                   "TITRE_POLICE",
                   "TITRE_X_POLICE",
                   "TITRE_Y_POLICE",
                   "TITRE_POLICE_COULEUR",
                   "TITRE_X_POLICE_COULEUR",
                   "TITRE_Y_POLICE_COULEUR",
                  { "3D", typeof(bool) },
                   "PALETTE"
                }
            };
        }
        /// <summary>
        /// TITRE is a bool here but a string in GetGraph, so a column name alone does not give its
        /// type.
        /// </summary>
        public static DataTable GetGraphSeries()
        {
            return new DataTable("graphseries")
            {
                Columns = {
                   "COLONNE",
                   "VALEUR",
                   "COULEUR",
                  { "TITRE", typeof(bool) },
                  { "INFO", typeof(bool) },
                  { "ELT", typeof(System.Xml.XmlElement) },
                }
            };
        }
        public static DataTable GetPivot()
        {
            return new DataTable("pivot")
            {
                Columns = {
                     "CHAMP","DESCRIPTION","SOURCE"
                }
            };
        }
        /// <summary>
        /// A single string column with no key, so repeated CHAMP values are accepted.
        /// </summary>
        public static DataTable GetPivotDef()
        {
            return new DataTable("pivotdef")
            {
                Columns = {
                     "CHAMP"
                }
            };
        }
        /// <summary>
        /// FREQUENCE is an int, so Compute("Sum(FREQUENCE)", "") adds numbers; the same aggregate
        /// on a string column throws.
        /// </summary>
        public static DataTable GetStatReports()
        {
            return new DataTable("statreports")
            {
                Columns = {
                    "FICHIER",
                    { "FREQUENCE", typeof(int) }
                }
            };
        }
        public static DataTable GetStatQueryWord()
        {
            return new DataTable("statqueryword")
            {
                Columns = {
                     "WORD",
                     { "NB", typeof(int) }
                }
            };
        }
        /// <summary>
        /// __LEN is a short (Int16) and accepts values up to 32767. Storing 40000 fails conversion
        /// and throws ArgumentException.
        /// </summary>
        public static DataTable GetSQLWordList()
        {
            return new DataTable("sqlwordlist")
            {
                Columns = {
                     "WORD",
                     "__ForeColor__All",
                   { "__LEN", typeof(short) }
                }
            };
        }
        /// <summary>
        /// Thirteen string columns; even TAILLE_TAB and TAILLE_MARGE are untyped.
        /// </summary>
        public static DataTable GetPolyQuery2Parameters()
        {
            return new DataTable("PolyQuery2Parameters")
            {
                Columns = {
                     "POLICE","TAILLE_TAB","TAILLE_MARGE","COULEUR_FOND","COULEUR_MARGE","COULEUR_POLICE_MARGE",
                     "COULEUR_POLICE1","COULEUR_POLICE2","COULEUR_POLICE3","COULEUR_POLICE4","COULEUR_POLICE5","COULEUR_POLICE6","COULEUR_SELECTION"
                }
            };
        }
        /// <summary>
        /// FONT is a Font, the two color columns are Color and FORMAT is a StringFormat, while
        /// VALUE is typed object and takes any value unconverted. Removing rows does not dispose
        /// the Font or StringFormat objects, so their owner stays responsible for them. Seven
        /// columns, from PAGE to SECTION_ID, are int.
        /// </summary>
        public static DataTable GetPolyReportObject()
        {
            return new DataTable("PolyReportObject")
            {
                Columns = {
                     { "PAGE", typeof(int) },
                     "TYPE",
                     { "LEFT", typeof(int) },
                     { "TOP", typeof(int) },
                     { "WIDTH", typeof(int) },
                     { "HEIGHT", typeof(int) } ,
                     { "FONT", typeof(System.Drawing.Font) } ,
                     { "FORECOLOR", typeof(System.Drawing.Color) } ,
                     { "BACKCOLOR", typeof(System.Drawing.Color) },
                     { "VALUE", typeof(object) } ,
                     "FIELDNAME",
                     { "FORMAT", typeof(System.Drawing.StringFormat) },
                     { "ELT", typeof(System.Xml.XmlElement) },
                     { "DECAL", typeof(int) },
                     { "SECTION_ID", typeof(int) }
                }
            };
        }
        /// <summary>
        /// Columns are added one by one so that the PrimaryKey line can refer to them by index.
        /// </summary>
        public static DataTable GetTableStructure()
        {
            DataTable dt = new DataTable("TableStructure");
            dt.Columns.Add("FIELDNAME");
            dt.Columns.Add("DATATYPE");
            dt.Columns.Add("NULLAUTHORIZED", typeof(bool));
            dt.Columns.Add("DEFAULTVALUE");
            dt.Columns.Add("IDENTITY", typeof(bool));
            dt.Columns.Add("PRIMARYKEY", typeof(bool));
            dt.Columns.Add("__ReadOnly__All", typeof(bool));
            dt.Columns.Add("__Modify__", typeof(bool));
            // Making FIELDNAME the key sets its AllowDBNull to false and enforces uniqueness.
            // Because CaseSensitive stays false, adding "ID" and then "id" throws
            // ConstraintException on the second row, and a row without FIELDNAME throws
            // NoNullAllowedException.
            dt.PrimaryKey = [dt.Columns[0]];
            return dt;
        }
        public static DataTable GetTableIndexes()
        {
            DataTable dt = new DataTable("TableIndexes");
            dt.Columns.Add("INDEXNAME");
            dt.Columns.Add("__ReadOnly__All", typeof(bool));
            dt.Columns.Add("__Modify__", typeof(bool));
            // Keyed on INDEXNAME alone, so each index name, compared without case, may appear
            // once.
            dt.PrimaryKey = [dt.Columns[0]];
            return dt;
        }
        public static DataTable GetTableIndexesDetail()
        {
            // Same table name as GetTableIndexes, so the two cannot share a DataSet.
            DataTable dt = new DataTable("TableIndexes");
            dt.Columns.Add("INDEXNAME");
            dt.Columns.Add("FIELDNAME");
            dt.Columns.Add("__ReadOnly__All", typeof(bool));
            dt.Columns.Add("__Modify__", typeof(bool));
            // The key spans both columns: ("IX1","A") and ("IX1","B") are both accepted, but a
            // second ("IX1","A") throws ConstraintException.
            dt.PrimaryKey = [dt.Columns[0], dt.Columns[1]];
            return dt;
        }
        /// <summary>
        /// TAILLE is an int, so a value above 2147483647 cannot be stored and the assignment
        /// throws. ICONE is byte[], the two DATE_ columns are DateTime, and __ReadOnly__All is
        /// bool.
        /// </summary>
        public static DataTable GetGED()
        {
            return new DataTable("GED")
            {
                Columns = {
                        "NOM_COMPLET",
                        { "ICONE", typeof(byte[]) },
                        "NOM",
                        { "DATE_CREATION", typeof(DateTime) },
                        { "DATE_MODIFICATION", typeof(DateTime) },
                        "EXTENSION",
                        { "TAILLE", typeof(int) },
                        "__Format__TAILLE",
                        "__ForeColor__NOM",
                        "__Font__NOM",
                        { "__ReadOnly__All", typeof(bool) }
                }
            };
        }
        /// <summary>
        /// No key is set, unlike GetTableStructure, so repeated FIELDNAME values are accepted.
        /// </summary>
        public static DataTable GetColumnsProp()
        {
            return new DataTable("COLUMNSPROP")
            {
                Columns = {
                        "FIELDNAME",
                        "TITLE",
                        { "HIDDEN", typeof(bool) }
                }
            };
        }
    }
}
