/*
 * Shared helpers for the tests. FakeServer is an HttpListener on a free loopback port that answers
 * every request with one fixed status and body and records the last request's path and body. User
 * walks a form's control tree, finds controls by exact type name or text, and calls their
 * protected event methods by reflection to click and press keys. Pump runs the message loop so
 * work posted back to the UI thread completes while a test waits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Settings, the language and the service addresses are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bradevex.Tests
{
    /// <summary>A web service on 127.0.0.1 that answers every request with one status and body, keeping the last request.</summary>
    sealed class FakeServer : IDisposable
    {
        readonly HttpListener http = new HttpListener();
        public readonly ManualResetEvent Answered = new ManualResetEvent(false);
        public readonly string Url;
        public string Path, Body;

        public FakeServer(int status, string answer)
        {
            // Url has no trailing slash so callers can append paths; the listener prefix needs
            // one.
            Url = "http://127.0.0.1:" + FreePort();
            http.Prefixes.Add(Url + "/");
            http.Start();
            // A background thread does not keep the process alive. The loop ends when Dispose
            // closes the listener and GetContext throws, and the empty catch swallows that.
            new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = http.GetContext();
                        // Body and Path are written before the reply and Answered is set after it,
                        // so a waiter woken by Answered sees this request's values. Each request
                        // overwrites them, so only the last is kept.
                        using (StreamReader r = new StreamReader(c.Request.InputStream)) Body = r.ReadToEnd();
                        Path = c.Request.Url.AbsolutePath;
                        byte[] b = Encoding.UTF8.GetBytes(answer);
                        c.Response.StatusCode = status;
                        c.Response.ContentLength64 = b.Length;
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                        // Nothing here resets Answered, so after the first reply every later
                        // WaitOne returns true at once.
                        Answered.Set();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>An address where nothing listens.</summary>
        public static string Nowhere { get { return "http://127.0.0.1:" + FreePort(); } }

        static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped right away, so the
            // returned port is free again.
            TcpListener t = new TcpListener(IPAddress.Loopback, 0);
            t.Start();
            int p = ((IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            return p;
        }

        public void Dispose() { http.Close(); }
    }

    /// <summary>Drives the program's windows as a person would, on the test's own thread.</summary>
    static class User
    {
        /// <summary>Runs the message loop until the condition holds, for at most 30 seconds.</summary>
        public static bool Pump(Func<bool> until)
        {
            // On timeout it returns false rather than throwing, so callers wrap it in Assert.True.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!until())
            {
                if (DateTime.Now > end) return false;
                // DoEvents handles queued messages on this thread, and the short sleep keeps the
                // loop from spinning.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// Depth-first, each parent before its children, in Controls order.
        /// </summary>
        public static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control d in All(c)) yield return d;
            }
        }

        public static List<Control> Of(Control root, string typeName)
        {
            // Compares the runtime type's simple name exactly, so a subclass with another name is
            // not matched.
            return new List<Control>(All(root)).FindAll(delegate(Control c) { return c.GetType().Name == typeName; });
        }

        public static Control Text(Control root, string text)
        {
            // Returns the first control in depth-first order whose Text matches exactly, or null.
            return new List<Control>(All(root)).Find(delegate(Control c) { return c.Text == text; });
        }

        /// <summary>A click, as the control's own mouse handlers see it.</summary>
        public static void Click(Control c)
        {
            // Presses at the control's centre and sends down, up, then click, the order a real
            // click produces.
            MouseEventArgs at = new MouseEventArgs(MouseButtons.Left, 1, c.Width / 2, c.Height / 2, 0);
            Call(c, "OnMouseDown", at);
            Call(c, "OnMouseUp", at);
            Call(c, "OnClick", EventArgs.Empty);
        }

        public static void Call(Control c, string method, EventArgs e)
        {
            // Picks the non-public instance method taking exactly e's runtime type, so
            // KeyEventArgs selects OnKeyDown(KeyEventArgs). Protected handlers inherited from
            // Control are found too; if none matches, GetMethod gives null and Invoke throws.
            c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null)
                .Invoke(c, new object[] { e });
        }
    }
}
