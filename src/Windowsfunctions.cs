/*
 * Windows-only helpers. One reads the taskbar rectangle through user32 and uses it to size a
 * window around it. The other launches a packaged application through the shell after storing an
 * encrypted connection string and a tag in the current user's registry.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace PridaRen
{
    //Ici, tout ce qui se rapporte directement à Windows et ne dépende pas d'une base de donnée

    public static class Windowsfunctions //Ne dépend pas d'une base de donnée et relation directe à Windows
    {
        //Windows Dll Import FindWindow
        [DllImport("user32.dll", EntryPoint = "FindWindow")]
        private extern static IntPtr FindWindow(string className, string windowText);

        //Windows Dll Import GetWindowRect()
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        extern static IntPtr GetWindowRect(IntPtr hWnd, ref Rect rect);

        //Structure to hold window measurements
        public struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        //Function to get taskbar information
        public static Rect GetTaskbarDim()
        {
            // Looks up the taskbar by its window class. When it is not found the handle is zero
            // and the rectangle stays all zeros.
            IntPtr taskBar = FindWindow("Shell_TrayWnd", null);
            Rect rect = new();
            GetWindowRect(taskBar, ref rect);
            return rect;
        }

        public struct Rectangle
        {
            public int left;
            public int top;
            public int width;
            public int height;
        }

        /// <summary>
        /// The height becomes the larger of two free spaces. One is the space above topCalcul.top,
        /// minus the taskbar height when the taskbar is at the top. The other is the space from
        /// bottomCalcul.top down to screenHeight, minus the taskbar height when it is at the
        /// bottom. Example: screen 1080, taskbar 1040–1080, tops 300 and 500 give 300 and 1080 −
        /// 500 − 40 = 540, so the height is 540. Only the height of topCalcul changes.
        /// </summary>
        public static Rectangle GetOptimalWindowheight(int screenHeight, Rectangle topCalcul, Rectangle bottomCalcul)
        {
            Rect taskBar = GetTaskbarDim();
            // A taskbar at the top has Top 0, so its Bottom equals its height.
            int screenHeightCalc1 = topCalcul.top - (taskBar.Top == 0 ? taskBar.Bottom : 0);
            int screenHeightCalc2 = screenHeight - bottomCalcul.top - (taskBar.Bottom == screenHeight ? taskBar.Bottom - taskBar.Top : 0);
            topCalcul.height = Math.Max(screenHeightCalc1, screenHeightCalc2);
            return topCalcul;
        }

        public static void LoadAppli(string appliId, string connectionstring, string tag)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                using RegistryKey softwareKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software");
                using RegistryKey velbetorKey = softwareKey?.CreateSubKey("Velbetor Informatique");
                using RegistryKey velbetorLmKey = velbetorKey?.CreateSubKey("Sequoia PX NET");
                // Stores the encrypted connection string and the tag, separated by a carriage
                // return, under the current user's Software key.
                velbetorLmKey?.SetValue("Load_external_appli", General.Crypt(connectionstring) + "\r" + tag);
                String battemp = Environment.CurrentDirectory + @"\temp\appli.bat";
                // The old batch file is deleted before the id check, so a rejected id leaves no
                // batch file behind.
                if (System.IO.File.Exists(battemp)) System.IO.File.Delete(battemp);
                // Ids limited to letters, digits, '.', '_' and '-' go on. Any other id stops here
                // after the registry value has been written. A null id passes the check.
                if (appliId != null && !Regex.IsMatch(appliId, @"^[A-Za-z0-9._\-]*$")) return;
                // The batch opens the packaged app through explorer's shell:appsfolder path with
                // the id followed by "!App".
                System.IO.File.WriteAllText(battemp, @"explorer shell:appsfolder\" + appliId + "!App");
                // Runs the batch through the shell association.
                General.FollowHyperlink(battemp);
            }
        }


    }
}
