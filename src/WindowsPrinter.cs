/*
 * Converts PrinterSettings to and from raw DEVMODE bytes so that a printer setup can be stored and
 * later restored. The extension methods copy between managed arrays and movable Win32 global
 * memory through kernel32 and work only on Windows. WindowsPrinter sits on top of them: saving
 * returns null on any failure, and loading with null data gives default settings.
 */
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace PridaRen
{
    public static class WindowsPrinter
    {
        public static byte[] GetPrinterSettingBytes(PrinterSettings printerSettings)
        {
            try
            {
                // Any exception, for example from a missing printer or a non-Windows platform,
                // becomes null.
                return printerSettings.GetDevModeData();
            }
            catch
            {
                return null;
            }
        }

        public static PrinterSettings GetPrinterSetting(byte[] data)
        {
            // Starts from the default settings. Null data leaves them unchanged.
            PrinterSettings ret = new();
            if (data != null)
                ret.SetDevModeData(data);
            return ret;
        }
    }

    /// <summary>
    /// DEVMODE bytes of printer settings, through kernel32's global memory (Windows only: elsewhere
    /// GetHdevmode throws).
    /// </summary>
    public static class PrinterSettingsExtensions
    {
        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern UIntPtr GlobalSize(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalAlloc(uint uFlags, UIntPtr dwBytes);

        public static byte[] GetDevModeData(this PrinterSettings printerSettings)
        {
            // GetHdevmode returns a new global handle that the caller owns, which is why finally
            // frees it.
            IntPtr hDevMode = printerSettings.GetHdevmode();
            try
            {
                IntPtr pDevMode = GlobalLock(hDevMode);
                // Copies the whole global block, sized by GlobalSize.
                byte[] data = new byte[(int)GlobalSize(hDevMode)];
                Marshal.Copy(pDevMode, data, 0, data.Length);
                // Unlocked before the handle is freed, because a block must not stay locked when
                // it is released.
                GlobalUnlock(hDevMode);
                return data;
            }
            finally
            {
                GlobalFree(hDevMode);
            }
        }

        /// <summary>
        /// Allocates a movable block, copies data in through the pointer that GlobalLock returns,
        /// and then hands the handle to PrinterSettings.
        /// </summary>
        public static void SetDevModeData(this PrinterSettings printerSettings, byte[] data)
        {
            // GMEM_MOVEABLE
            IntPtr hDevMode = GlobalAlloc(0x0002, (UIntPtr)data.Length);
            try
            {
                Marshal.Copy(data, 0, GlobalLock(hDevMode), data.Length);
                GlobalUnlock(hDevMode);
                // SetHdevmode reads the DEVMODE from the handle, and the handle stays owned here,
                // to be freed in finally.
                printerSettings.SetHdevmode(hDevMode);
            }
            finally
            {
                GlobalFree(hDevMode);
            }
        }
    }
}
