using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace Bradevex
{
    /// <summary>
    /// Whether this copy is Pro. Only the provider's answer turns it on: a stored key counts once
    /// the provider has validated it again, and a typed key once the provider has activated it.
    /// </summary>
    static class License
    {
        public enum Outcome { Ok, Invalid, LimitReached, Offline }

        private const string Store = @"Software\Bradevex";

        // Written from worker threads and read on the UI thread.
        private static volatile bool pro;
        public static bool IsPro { get { return pro; } }

        /// <summary>
        /// Raised by Notify. The Load path raises it from a worker thread, so a handler that
        /// touches controls has to marshal.
        /// </summary>
        public static event Action Changed;

        public static void Notify()
        {
            Action h = Changed;
            if (h != null) h();
        }

        /// <summary>
        /// Starts the check of the key a past activation stored. Until the provider answers, and
        /// whenever it refuses or can't be reached, this copy stays free; the key is kept so the
        /// next launch asks again.
        /// </summary>
        public static void Load()
        {
            string key, instance;
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Store))
            {
                if (k == null) return;
                key = k.GetValue("LicenseKey") as string;
                instance = k.GetValue("LicenseInstance") as string;
            }
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(instance)) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                if (!Provider.Validate(key, instance)) return;
                pro = true;
                Notify();
            });
        }

        /// <summary>
        /// Asks the provider to activate the key on this computer, off the UI thread; done is
        /// called on the worker thread.
        /// </summary>
        public static void Activate(string key, Action<Outcome> done)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                string instance;
                Outcome o = Provider.Activate(key, out instance);
                if (o == Outcome.Ok)
                {
                    // A failed write only costs the next launch its Pro; the provider has already
                    // said yes for this one, and a throw here would end the program.
                    try
                    {
                        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Store))
                        {
                            k.SetValue("LicenseKey", key);
                            k.SetValue("LicenseInstance", instance);
                        }
                    }
                    catch { }
                    pro = true;
                }
                done(o);
            });
        }
    }

    /// <summary>
    /// The licence-key service of the payment provider whose checkout the upgrade dialog opens.
    /// </summary>
    static class Provider
    {
        public static string BaseOverride;

        /// <summary>
        /// Activates the key for this computer, named by its computer name. On Ok, instance is the
        /// id the provider gave this activation, which Validate needs later.
        /// </summary>
        internal static License.Outcome Activate(string key, out string instance)
        {
            string body;
            int status = Post("/licenses/activate",
                "{\"license_key\":" + Str(key) + ",\"name\":" + Str(Environment.MachineName) + "}", out body);
            instance = null;
            if (status >= 200 && status < 300)
            {
                instance = Json.Field(body, "id");
                // A 2xx without an id is not an activation we could check again later.
                return string.IsNullOrEmpty(instance) ? License.Outcome.Offline : License.Outcome.Ok;
            }
            if (status == 422) return License.Outcome.LimitReached;
            if (status >= 400 && status < 500) return License.Outcome.Invalid;
            return License.Outcome.Offline;
        }

        internal static bool Validate(string key, string instance)
        {
            string body;
            int status = Post("/licenses/validate",
                "{\"license_key\":" + Str(key) + ",\"license_key_instance_id\":" + Str(instance) + "}", out body);
            return status >= 200 && status < 300 && Json.Field(body, "valid") == "true";
        }

        /// <summary>
        /// The answer's status code and body; 0 when no answer came (no connection, timeout).
        /// </summary>
        private static int Post(string path, string json, out string body)
        {
            body = null;
            try
            {
                // OR-ed in, as in FeedbackModal.Post, so protocols already on stay on.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest rq = (HttpWebRequest)WebRequest.Create((BaseOverride ?? "https://live.dodopayments.com") + path);
                rq.Method = "POST";
                rq.ContentType = "application/json";
                rq.Accept = "application/json";
                rq.Timeout = 20000; rq.ReadWriteTimeout = 20000;
                rq.UserAgent = "Bradevex/" + UpdateCheck.BuildId;
                byte[] b = Encoding.UTF8.GetBytes(json);
                rq.ContentLength = b.Length;
                using (Stream s = rq.GetRequestStream()) s.Write(b, 0, b.Length);
                using (HttpWebResponse resp = (HttpWebResponse)rq.GetResponse())
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    body = r.ReadToEnd();
                    return (int)resp.StatusCode;
                }
            }
            catch (WebException e)
            {
                // GetResponse throws for 4xx and 5xx; the status is on the response it carries.
                HttpWebResponse resp = e.Response as HttpWebResponse;
                if (resp == null) return 0;
                using (resp) return (int)resp.StatusCode;
            }
            // Runs on a worker thread, where anything uncaught would end the program.
            catch { return 0; }
        }

        // A JSON string literal, quotes included, escaped the way the feedback report's are.
        private static string Str(string s) { return "\"" + FeedbackModal.JsonText(s) + "\""; }
    }
}
