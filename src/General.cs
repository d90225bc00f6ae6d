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
    /// Callback that takes no arguments and returns nothing.
    /// </summary>
    public delegate void SQLNotification();
}
