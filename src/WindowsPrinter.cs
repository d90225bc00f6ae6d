using System.Drawing.Printing;
using System.Xml.Serialization;

namespace PridaRen
{
    public static class WindowsPrinter
    {
        /// <summary>
        /// Returns the raw DEVMODE bytes, or null if they cannot be read.
        /// </summary>
        public static byte[] GetPrinterSettingBytes(PrinterSettings printerSettings)
        {
            try
            {
                byte[] docMode = printerSettings.GetDevModeData();
                return docMode;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Null data gives default settings for the default printer.
        /// </summary>
        public static PrinterSettings GetPrinterSetting(byte[] data)
        {
            PrinterSettings ret = new();
            if (data != null)
                ret.SetDevModeData(data);
            return ret;
        }
    }
}
