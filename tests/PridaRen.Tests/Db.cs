using System.Text.RegularExpressions;
using PridaRen;

namespace PridaRen.Tests
{
    /// <summary>
    /// A fresh database on the SQL Server stand-in (started by run-tests.sh), made from sql/schema.sql.
    /// </summary>
    public static class Db
    {
        public static string Server => "127.0.0.1," + (Environment.GetEnvironmentVariable("PRIDAREN_SQL_PORT") ?? "14330");

        public static string SchemaFile
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "sql", "schema.sql"))) dir = dir.Parent;
                return Path.Combine(dir.FullName, "sql", "schema.sql");
            }
        }

        public static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pridaren-" + Guid.NewGuid())).FullName;

        /// <summary>
        /// Runs the action with dir as the working folder, as the code reads its relative files there.
        /// </summary>
        public static void InFolder(string dir, Action action)
        {
            string previous = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            try { action(); }
            finally { Environment.CurrentDirectory = previous; }
        }

        public static PolyData Create(string user = "dbo", string name = null)
        {
            name ??= "T" + Guid.NewGuid().ToString("N")[..12];
            var pold = new PolyData(Server, name, user, "pw", false);
            foreach (var batch in Regex.Split(File.ReadAllText(SchemaFile), @"^GO\s*$", RegexOptions.Multiline))
                if (batch.Trim() != "" && pold.ExecuteQuery(batch) == -2) throw new Exception(pold.LastError + "\n" + batch);
            return new PolyData(Server, name, user, "pw", false);
        }
    }
}
