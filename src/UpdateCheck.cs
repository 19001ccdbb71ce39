using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Bradevex
{
    // Asks the web service for the newest version and compares it with this build.
    static class UpdateCheck
    {
        public const string BuildId = "1.1.1";
        // Set by --version-url, so a local stand-in can answer instead of the real service.
        public static string VersionUrlOverride;

        public enum Verdict { Newer, UpToDate, Failed }

        /// <summary>
        /// Fetches the served version off the UI thread and calls <paramref name="done"/> on that
        /// worker thread with the verdict, the served version and its download address.
        /// </summary>
        public static void CheckNow(Action<Verdict, string, string> done)
        {
            string url = VersionUrlOverride ?? "https://" + Brand.Domain + "/version";
            ThreadPool.QueueUserWorkItem(delegate
            {
                string body = Get(url);
                string latest = Json.Field(body, "version");
                int[] served = Parse(latest), ours = Parse(BuildId);
                if (served == null) { done(Verdict.Failed, null, null); return; }
                done(Compare(served, ours) > 0 ? Verdict.Newer : Verdict.UpToDate, latest, Json.Field(body, "url"));
            });
        }

        // The answer's body, or null on any error or a status other than 200.
        private static string Get(string url)
        {
            try
            {
                // OR-ed in so TLS 1.2 is added without turning off protocols already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest rq = (HttpWebRequest)WebRequest.Create(url);
                rq.Accept = "application/json";
                rq.Timeout = 15000; rq.ReadWriteTimeout = 15000;
                rq.UserAgent = "Bradevex/" + BuildId;
                using (HttpWebResponse resp = (HttpWebResponse)rq.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string body = r.ReadToEnd();
                    return resp.StatusCode == HttpStatusCode.OK ? body : null;
                }
            }
            catch { return null; }
        }

        // "1.10.0" -> {1, 10, 0}; null when any part is not a plain number.
        private static int[] Parse(string version)
        {
            if (version == null) return null;
            string[] parts = version.Split('.');
            int[] n = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out n[i])) return null;
            return n;
        }

        // Part by part as numbers, so 1.10 is above 1.9; a missing part counts as 0.
        private static int Compare(int[] a, int[] b)
        {
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }
    }
}
