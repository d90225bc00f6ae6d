using PridaRen;
using Xunit;

namespace PridaRen.Tests
{
    /// <summary>
    /// Against the FTP server (vsftpd) that run-tests.sh starts on 127.0.0.1:21.
    /// </summary>
    public class FtpTests
    {
        /// <summary>
        /// The credentials come from the environment, with defaults for a local run.
        /// </summary>
        private static readonly string User = Environment.GetEnvironmentVariable("PRIDAREN_FTP_USER") ?? "pridaren";
        private static readonly string Password = Environment.GetEnvironmentVariable("PRIDAREN_FTP_PASSWORD") ?? "ftp-secret";

        [Fact]
        public void ListsByMaskAndDeletes()
        {
            // A random folder name keeps files from earlier runs out of the listings.
            string folder = "depot" + Guid.NewGuid().ToString("N")[..8];
            string path = Path.Combine(Environment.GetEnvironmentVariable("PRIDAREN_FTP_HOME") ?? "/home/pridaren", folder);
            Directory.CreateDirectory(path);
            // Read, write and execute for everyone, so that the FTP account's deletes are not
            // blocked by the folder's permissions.
            File.SetUnixFileMode(path, (UnixFileMode)0b111_111_111);
            foreach (var f in new[] { "a.csv", "b.csv", "c.txt" }) File.WriteAllText(Path.Combine(path, f), f);

            string nl = Environment.NewLine;
            // The mask *.csv keeps a.csv and b.csv and leaves out c.txt.
            Assert.Equal($"127.0.0.1/{folder}/a.csv{nl}127.0.0.1/{folder}/b.csv", Ftp.GetFiles($"127.0.0.1/{folder}/*.csv", User, Password));
            Assert.Equal($"127.0.0.1/{folder}/a.csv{nl}127.0.0.1/{folder}/b.csv{nl}127.0.0.1/{folder}/c.txt", Ftp.GetFiles($"ftp://127.0.0.1/{folder}/*.*", User, Password));
            Assert.True(Ftp.DeleteFile($"ftp://127.0.0.1/{folder}/b.csv", User, Password));
            Assert.Equal($"127.0.0.1/{folder}/a.csv", Ftp.GetFiles($"127.0.0.1/{folder}/*.csv", User, Password));
            // Deleting a file that does not exist gives false.
            Assert.False(Ftp.DeleteFile($"127.0.0.1/{folder}/absent.csv", User, Password));

            // A wrong password gives null from GetFiles and false from DeleteFile, and the file is
            // still on disk afterwards.
            Assert.Null(Ftp.GetFiles($"127.0.0.1/{folder}/*.csv", User, "mauvais"));
            Assert.False(Ftp.DeleteFile($"127.0.0.1/{folder}/a.csv", User, "mauvais"));
            Assert.True(File.Exists(Path.Combine(path, "a.csv")));

            // Un nom avec une espace, et un masque en majuscules : le dossier est listé, le masque filtré.
            File.WriteAllText(Path.Combine(path, "mon fichier.csv"), "");
            Assert.Equal($"127.0.0.1/{folder}/a.csv{nl}127.0.0.1/{folder}/mon fichier.csv", Ftp.GetFiles($"127.0.0.1/{folder}/*.csv", User, Password));
            Assert.Equal($"127.0.0.1/{folder}/a.csv{nl}127.0.0.1/{folder}/mon fichier.csv", Ftp.GetFiles($"127.0.0.1/{folder}/*.CSV", User, Password));
        }
    }
}
