using FluentFTP;
using System;
using System.Net;

namespace PridaRen
{
    public static class Ftp
    {
        public static string GetFiles(string ftp, string user, string password)
        {
            try
            {
                ftp = GetValidFtpName(ftp);
                string fileMask = ftp[(ftp.LastIndexOf('/') + 1)..].Split(".")[1];
                string ret = "";

                using var client = GetNewFtpClient(ftp, user, password);
                client.Connect();

                foreach (FtpListItem item in client.GetListing(ftp[(ftp.IndexOf('/') + 1)..(ftp.LastIndexOf('/') + 1)]))
                {
                    // A mask of "*" accepts every entry. Otherwise the match is a case-insensitive
                    // suffix test, so "csv" also accepts a name such as "data.xcsv".
                    if (item.Name.EndsWith(fileMask, StringComparison.OrdinalIgnoreCase) || fileMask == "*")
                    {
                        // Each match is rebuilt as host/dir/name, one per line.
                        ret += ftp[..ftp.LastIndexOf('/')] + "/" + item.Name + Environment.NewLine;
                    }
                }
                client.Disconnect();

                // Drops the final newline. The caller gets an empty string when nothing matches
                // and null when an error occurs.
                if (ret.Length > 0)
                    ret = ret[..^Environment.NewLine.Length];

                return ret;
            }
            catch
            {
                return null;
            }
        }

        public static bool? DeleteFile(string ftp, string user, string password)
        {
            try
            {
                ftp = GetValidFtpName(ftp);

                using var client = GetNewFtpClient(ftp, user, password);
                client.Connect();

                // Deletes the path that follows the host part, for example "in/a.csv" from
                // "srv/in/a.csv".
                client.DeleteFile(ftp[(ftp.IndexOf('/') + 1)..]);

                client.Disconnect();

                return true;

            }
            catch
            {
                return false;
            }
        }

        public static string GetValidFtpName(string ftp)
        {
            // Input without the scheme is returned unchanged. GetNewFtpClient still needs at least
            // one slash in it to find the host.
            if (!ftp.StartsWith("ftp://", StringComparison.CurrentCultureIgnoreCase))
                return ftp;
            else
                return ftp[6..];
        }

        public static FtpClient GetNewFtpClient(string ftp, string user, string password)
        {
            return new FtpClient
            {
                Host = ftp[..ftp.IndexOf('/')],
                Credentials = new NetworkCredential(user, password)
            };
        }
    }
}
