// Stand-in for SQL Server: the TDS tokens of its replies (login, results, errors, DONE).
using System.Text;

namespace SqlServerStandIn
{
    public class Column
    {
        public string Name = "";
        public string Type = "nvarchar";
        public int Scale;
        public bool Nullable = true, Identity, Writable, Key;
        public string BaseTable, BaseColumn;
    }

    public class TdsWriter
    {
        private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
        private readonly MemoryStream s = new();

        public byte[] ToArray() => s.ToArray();
        public void Bytes(params byte[] b) => s.Write(b);
        private void U16(int v) => s.Write(BitConverter.GetBytes((ushort)v));
        private void I32(int v) => s.Write(BitConverter.GetBytes(v));
        private void BVarChar(string t) { s.WriteByte((byte)t.Length); s.Write(Encoding.Unicode.GetBytes(t)); }
        private void UsVarChar(string t) { U16(t.Length); s.Write(Encoding.Unicode.GetBytes(t)); }

        private void Sized(byte token, Action<TdsWriter> body)
        {
            var inner = new TdsWriter();
            body(inner);
            var bytes = inner.ToArray();
            s.WriteByte(token);
            U16(bytes.Length);
            s.Write(bytes);
        }

        public void LoginAck(string database)
        {
            Sized(0xE3, w => { w.Bytes(0x01); w.BVarChar(database); w.BVarChar(""); });
            Sized(0xE3, w => { w.Bytes(0x07, 0x05); w.Bytes(Collation); w.Bytes(0x00); });
            Sized(0xAD, w => { w.Bytes(0x01, 0x74, 0x00, 0x00, 0x04); w.BVarChar("Microsoft SQL Server"); w.Bytes(16, 0, 0x10, 0x00); });
            Done(0, 0, 0);
        }

        public void Done(int status, int curcmd, long count, byte token = 0xFD)
        {
            s.WriteByte(token);
            U16(status);
            U16(curcmd);
            s.Write(BitConverter.GetBytes(count));
        }

        public void Transaction(int type)
        {
            var descriptor = BitConverter.GetBytes(1L);
            // The transaction descriptor is always 1 here, whereas SQL Server issues a distinct
            // descriptor for each transaction.
            Sized(0xE3, w => { w.Bytes((byte)type); if (type == 8) { w.Bytes(8); w.Bytes(descriptor); w.Bytes(0); } else { w.Bytes(0, 8); w.Bytes(descriptor); } });
        }

        /// <summary>
        /// The value of a uniqueidentifier OUTPUT parameter of an RPC.
        /// </summary>
        public void ReturnValue(int ordinal, string name, Guid value)
        {
            s.WriteByte(0xAC);
            U16(ordinal);
            BVarChar(name);
            Bytes(0x01);
            I32(0);
            U16(0x01);
            Bytes(0x24, 16, 16);
            s.Write(value.ToByteArray());
        }

        /// <summary>
        /// The return status is always 0 in this stub, whereas SQL Server sends the value the
        /// procedure actually returned.
        /// </summary>
        public void ReturnStatus() { s.WriteByte(0x79); I32(0); }

        public void Error(int number, string message, byte severity = 16)
        {
            Sized(0xAA, w =>
            {
                // State is always 1, the procedure name is empty and the line number is 1, whereas
                // SQL Server reports the real state, procedure and line where the error arose.
                w.I32(number); w.Bytes(1, severity);
                w.UsVarChar(message); w.BVarChar("PRIDAREN"); w.BVarChar(""); w.I32(1);
            });
        }

        public void ColMetadata(List<Column> cols, bool keyInfo = false)
        {
            s.WriteByte(0x81);
            U16(cols.Count);
            foreach (var c in cols)
            {
                I32(0);
                U16(keyInfo ? (c.Nullable ? 0x01 : 0) | (c.Writable ? 0x08 : 0) | (c.Identity ? 0x10 : 0) : 0x01);
                switch (c.Type)
                {
                    case "bit": Bytes(0x68, 1); break;
                    case "tinyint": Bytes(0x26, 1); break;
                    case "smallint": Bytes(0x26, 2); break;
                    case "int": Bytes(0x26, 4); break;
                    case "bigint": Bytes(0x26, 8); break;
                    case "decimal": Bytes(0x6A, 17, 38, (byte)c.Scale); break;
                    case "float": Bytes(0x6D, 8); break;
                    case "datetime": Bytes(0x6F, 8); break;
                    case "uniqueidentifier": Bytes(0x24, 16); break;
                    case "varbinary": Bytes(0xA5, 0xFF, 0xFF); break;
                    case "xml": Bytes(0xF1, 0x00); break;
                    default: Bytes(0xE7, 0xFF, 0xFF); Bytes(Collation); break;
                }
                BVarChar(c.Name);
            }
        }

        /// <summary>
        /// TABNAME and COLINFO, which give FillSchema the base table and the key.
        /// </summary>
        public void KeyInfo(List<Column> cols)
        {
            var tables = cols.Where(c => c.BaseTable != null).Select(c => c.BaseTable).Distinct().ToList();
            Sized(0xA4, w => { foreach (var t in tables) { w.Bytes(1); w.UsVarChar(t); } });
            Sized(0xA5, w =>
            {
                for (int i = 0; i < cols.Count; i++)
                {
                    var c = cols[i];
                    bool renamed = c.BaseColumn != null && c.BaseColumn != c.Name;
                    w.Bytes((byte)(i + 1), (byte)(tables.IndexOf(c.BaseTable) + 1),
                        (byte)((c.BaseTable == null ? 0x04 : 0) | (c.Key ? 0x08 : 0) | (renamed ? 0x20 : 0)));
                    if (renamed) w.BVarChar(c.BaseColumn);
                }
            });
        }

        public void Row(List<Column> cols, object[] row)
        {
            s.WriteByte(0xD1);
            for (int i = 0; i < cols.Count; i++)
            {
                object v = row[i];
                string type = cols[i].Type;
                if (v == null || v is DBNull)
                {
                    if (type is "varbinary" or "nvarchar" or "xml") s.Write(BitConverter.GetBytes(ulong.MaxValue));
                    else s.WriteByte(0);
                    continue;
                }
                switch (type)
                {
                    case "bit": Bytes(1, (byte)(Convert.ToBoolean(v) ? 1 : 0)); break;
                    case "tinyint": Bytes(1, Convert.ToByte(v)); break;
                    case "smallint": Bytes(2); s.Write(BitConverter.GetBytes(Convert.ToInt16(v))); break;
                    case "int": Bytes(4); I32(Convert.ToInt32(v)); break;
                    case "bigint": Bytes(8); s.Write(BitConverter.GetBytes(Convert.ToInt64(v))); break;
                    case "float": Bytes(8); s.Write(BitConverter.GetBytes(Convert.ToDouble(v))); break;
                    case "decimal":
                        {
                            decimal d = Math.Round(Convert.ToDecimal(v), cols[i].Scale) * (decimal)Math.Pow(10, cols[i].Scale);
                            var bits = decimal.GetBits(Math.Abs(decimal.Truncate(d)));
                            Bytes(17, (byte)(d < 0 ? 0 : 1));
                            I32(bits[0]); I32(bits[1]); I32(bits[2]); I32(0);
                            break;
                        }
                    case "datetime":
                        {
                            var dt = (DateTime)v;
                            Bytes(8);
                            I32((dt.Date - new DateTime(1900, 1, 1)).Days);
                            s.Write(BitConverter.GetBytes((uint)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3)));
                            break;
                        }
                    case "uniqueidentifier": Bytes(16); s.Write(((Guid)v).ToByteArray()); break;
                    default:
                        {
                            byte[] data = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                            s.Write(BitConverter.GetBytes((ulong)data.Length));
                            if (data.Length > 0) { I32(data.Length); s.Write(data); }
                            I32(0);
                            break;
                        }
                }
            }
        }
    }
}
