/*
 * Wraps HttpClient for GET and POST of bytes, strings and streams, plus a form-post API call that
 * sends the encrypted connection string as its "key" field. The synchronous wrappers block on
 * .Result. The awaited calls use ConfigureAwait(false), so they don't need the caller's context to
 * resume, which lets the wrappers block on it without deadlocking. Most failures come back as null
 * or as text prefixed "ERR:" instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace PridaRen
{
    public static class Http
    {
        /// <summary>
        /// Shared client for unauthenticated GETs. Calls that carry a token build their own client
        /// with an Authorization header.
        /// </summary>
        private static readonly HttpClient httpClient = new();

        /// <summary>
        /// Blocks until the download ends and returns null on any failure.
        /// </summary>
        public static byte[] GetByteFromAPI(string url)
        {
            return HttpGetBytes(url).Result;
        }

        public static string GetStringFromAPI(string url, string AccessToken)
        {
            return HttpGetString(url, AccessToken).Result;
        }
        public static string HttpPost(string url, string data, string AccessToken)
        {
            return HttpPostString(url, data, AccessToken).Result;
        }

        /// <summary>
        /// Empty url and any failure, including a non-success status, return null. The token is
        /// sent with the "Sq" scheme, as "Authorization: Sq &lt;token&gt;".
        /// </summary>
        public static async Task<string> HttpGetString(string url, string AccessToken)
        {
            if (string.IsNullOrEmpty(url))
                return null;

            try
            {
                using HttpClient client = new HttpClient
                {
                    DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Sq", AccessToken) }
                };

                return await client.GetStringAsync(url).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        public static async Task<byte[]> HttpGetBytes(string url)
        {
            try
            {
                return await httpClient.GetByteArrayAsync(url).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        public static async Task<Stream> HttpGetStream(string url)
        {
            try
            {
                return await httpClient.GetStreamAsync(url).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Posts content as UTF-8 JSON and returns the response body whatever the status code. Only
        /// HttpRequestException is caught, and its message is returned like a body, with no prefix
        /// to tell the two apart.
        /// </summary>
        public static async Task<string> HttpPostString(string url, string content, string AccessToken)
        {
            try
            {
                StringContent stringContent = new StringContent(content, Encoding.UTF8, "application/json");

                using HttpClient client = new HttpClient
                {
                    DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Sq", AccessToken) }
                };

                using HttpResponseMessage response = await client.PostAsync(url, stringContent).ConfigureAwait(false);
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Nothing is written when the download fails. An existing file is overwritten.
        /// </summary>
        public static void DownloadFile(string url, string filename)
        {
            byte[] fileData = GetByteFromAPI(url);

            if (fileData != null)
                File.WriteAllBytes(filename, fileData);
        }
        /// <summary>
        /// Returns the raw response text, or an "ERR:" message on failure.
        /// </summary>
        public static string GetDataScalarFromLandevikApi(string apiUrl, string connectionString, Dictionary<string, string> keyValues, int timeOut = 5000)
        {
            return CallApi(apiUrl, connectionString, keyValues, timeOut).Result ?? "";
        }

        public static DataTable GetDataTableFromLandevikApi(string apiUrl, string connectionString, Dictionary<string, string> keyValues, int timeOut = 5000)
        {
            // TryAdd keeps an outputformat the caller already set. Like the "key" added in
            // CallApi, the entry stays in the caller's dictionary.
            keyValues.TryAdd("outputformat", "xml");

            Task<string> ret = CallApi(apiUrl, connectionString, keyValues, timeOut);

            // An "ERR:" reply gives null. Otherwise the XML must carry a schema that
            // DataTable.ReadXml can load, and a parse failure also gives null.
            if (ret.Result.StartsWith("ERR:"))
                return null;
            else
            {
                try
                {
                    DataTable dt = new();
                    dt.ReadXml(new StringReader(ret.Result));

                    // A "__ERR" column in the result marks an error reported by the API.
                    return dt.Columns.Contains("__ERR") ? null : dt;
                }
                catch
                {
                    return null;
                }
            }
        }

        public static async Task<string> CallApi(string apiUrl, string connectionString, Dictionary<string, string> keyValues, int timeOut = 5000)
        {
            try
            {
                // The encrypted connection string is added only when the caller has not supplied a
                // "key".
                if (!keyValues.ContainsKey("key"))
                    keyValues.Add("key", General.Crypt(connectionString));

                using var client = new HttpClient();
                // Uses whole seconds by integer division, so 5000 gives 5 s and 1500 gives 1 s. A
                // value under 1000 gives zero, which the Timeout setter rejects, and the catch
                // returns "ERR:" plus the message.
                client.Timeout = new TimeSpan(0, 0, timeOut / 1000);

                var formContent = new FormUrlEncodedContent(keyValues);

                using var response = await client.PostAsync(apiUrl, formContent).ConfigureAwait(false);

                // A non-success status returns a fixed "ERR:" text without the body.
                if (response.IsSuccessStatusCode)
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                else
                    return "ERR:Erreur de communication";
            }
            catch (Exception ex)
            {
                return "ERR:" + ex.Message;
            }
        }
    }
}
