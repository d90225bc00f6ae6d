/*
 * Event data that bundles a warning's message, title and query, which the constructor copies into
 * public fields.
 */
namespace PridaRen
{
    public class PolyDataWarning : System.EventArgs
    {
        public string Message;
        public string Title;
        public string Query;
        public PolyDataWarning(string message, string title, string query)
        {
            Message = message;
            Title = title;
            Query = query;
        }
    }
}
