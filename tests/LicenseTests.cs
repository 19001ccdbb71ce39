/*
 * Tests licensing against FakeServer: how Provider.Activate maps HTTP answers to outcomes, how
 * License.Load validates a stored key, and that a refused key is not saved. Fake wraps FakeServer
 * and points Provider.BaseOverride at it for the length of a using block. Forget removes the
 * stored key and instance id from the registry after the tests that write or might write them.
 * License reports on another thread, so tests wait on ManualResetEvent with a 10-second limit.
 */
using System;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Bradevex.Tests
{
    // Provider.BaseOverride and the stored key are process-wide, so these run one at a time.
    [Collection("License")]
    public class LicenseTests
    {
        // Points the provider at a fake service for the length of a using block.
        sealed class Fake : IDisposable
        {
            readonly FakeServer server;
            /// <summary>
            /// The server is started before the override points at its URL, and Dispose closes it
            /// and clears the override.
            /// </summary>
            public Fake(int status, string answer) { server = new FakeServer(status, answer); Provider.BaseOverride = server.Url; }
            public string Path { get { return server.Path; } }
            public string Body { get { return server.Body; } }
            public ManualResetEvent Answered { get { return server.Answered; } }
            public void Dispose() { server.Dispose(); Provider.BaseOverride = null; }
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it if missing, so callers get a usable key either
        /// way.
        /// </summary>
        static RegistryKey Store() { return Registry.CurrentUser.CreateSubKey(@"Software\Bradevex"); }

        static void Forget()
        {
            using (RegistryKey k = Store())
            {
                k.DeleteValue("LicenseKey", false);
                k.DeleteValue("LicenseInstance", false);
            }
        }

        // Outcome is internal, so a public test names it by its text.
        [Theory]
        [InlineData(200, "{\"id\":\"lki_7\",\"name\":\"x\"}", "Ok", "lki_7")]
        [InlineData(200, "{\"name\":\"x\"}", "Offline", null)]
        [InlineData(422, "{}", "LimitReached", null)]
        [InlineData(404, "{}", "Invalid", null)]
        [InlineData(0, null, "Offline", null)]   // 0: nothing listening
        public void ProviderMapsTheAnswer(int status, string answer, string want, string wantInstance)
        {
            // The key holds a quote and a backslash, so the body only yields the same value back
            // from Json.Field if it was properly escaped.
            string key = "ABCD-\"EFGH\\-IJKL";
            string instance;
            // Status 0 has no server, so only the outcome is checked; the override is cleared in
            // finally because no Fake exists to do it.
            if (status == 0)
            {
                Provider.BaseOverride = FakeServer.Nowhere;
                try { Assert.Equal(want, Provider.Activate(key, out instance).ToString()); }
                finally { Provider.BaseOverride = null; }
                return;
            }
            using (Fake f = new Fake(status, answer))
            {
                // Row one: a 200 answer with an id gives Ok and hands out that id as the instance.
                // A 200 answer without an id counts as Offline, 422 gives LimitReached and 404
                // gives Invalid.
                Assert.Equal(want, Provider.Activate(key, out instance).ToString());
                Assert.Equal(wantInstance, instance);
                Assert.Equal("/licenses/activate", f.Path);
                // The key goes out as a proper JSON string, quote and backslash included.
                Assert.Equal(key, Json.Field(f.Body, "license_key"));
                Assert.Equal(Environment.MachineName, Json.Field(f.Body, "name"));
            }
        }

        [Fact]
        public void StoredKeyTheProviderRefusesStaysFree()
        {
            // The status is 200 but the body says valid is false, so a successful status alone
            // must not grant Pro.
            using (Fake f = new Fake(200, "{\"valid\":false}"))
            {
                try
                {
                    using (RegistryKey k = Store())
                    {
                        k.SetValue("LicenseKey", "ABCD-EFGH-IJKL-MNOP");
                        k.SetValue("LicenseInstance", "lki_7");
                    }
                    // Load starts validation in the background. Answered is set once the reply is
                    // written, which may be before the client has handled it, so the short sleep
                    // gives that handling time before IsPro is read.
                    License.Load();
                    Assert.True(f.Answered.WaitOne(10000));
                    Thread.Sleep(300);
                    Assert.Equal("/licenses/validate", f.Path);
                    // Validation sends the stored instance id rather than the key.
                    Assert.Equal("lki_7", Json.Field(f.Body, "license_key_instance_id"));
                    Assert.False(License.IsPro);
                }
                finally { Forget(); }
            }
        }

        [Fact]
        public void RefusedKeyIsInvalidAndNotStored()
        {
            using (new Fake(404, "{}"))
            {
                try
                {
                    // got starts at Ok, so the Invalid assertion cannot pass by its starting
                    // value.
                    License.Outcome got = License.Outcome.Ok;
                    ManualResetEvent done = new ManualResetEvent(false);
                    License.Activate("ABCD-EFGH-IJKL-MNOP", delegate(License.Outcome o) { got = o; done.Set(); });
                    Assert.True(done.WaitOne(10000));
                    Assert.Equal(License.Outcome.Invalid, got);
                    Assert.False(License.IsPro);
                    // After a refusal nothing is written under LicenseKey.
                    using (RegistryKey k = Store()) Assert.Null(k.GetValue("LicenseKey"));
                }
                finally { Forget(); }
            }
        }
    }
}
