/*
 * Drives the feedback and upgrade dialogs the way a person would, with FakeServer answering their
 * requests, and checks both what the dialog shows and what it sent. Feedback and KeyView build a
 * dialog, fill its text boxes by position and press the button, so each test only waits and
 * asserts. The service address comes from a static override, either Brand.FeedbackUrlOverride or
 * Provider.BaseOverride. Each test sets that override and clears it to null after its using block,
 * so the address does not carry into the next test. Results that depend on a reply are awaited
 * with User.Pump or server.Answered rather than read straight after the click.
 */
using System.Windows.Forms;
using Xunit;

namespace Bradevex.Tests
{
    public class DialogTests
    {
        /// <summary>
        /// Sets the override before the modal exists, so the address is in place when Send is
        /// pressed. Text boxes are picked by their order in the control tree: the first gets the
        /// message and the second the email, so reordering them in the dialog would swap the two.
        /// </summary>
        static FeedbackModal Feedback(string url, string message, string email)
        {
            Brand.FeedbackUrlOverride = url;
            FeedbackModal f = new FeedbackModal(1f, false);
            f.Show();
            User.Of(f, "TextBox")[0].Text = message;
            User.Of(f, "TextBox")[1].Text = email;
            User.Click(User.Text(f, "Send"));
            return f;
        }

        [Fact]
        public void AReportIsSentWithItsDetailsAndEscaped()
        {
            // The message holds quotes, a CRLF and a tab. The field read back from the request
            // must have the CRLF turned into a lone LF, with the tab and quotes surviving JSON
            // escaping.
            using (FakeServer server = new FakeServer(200, "{\"ok\": true}"))
            using (FeedbackModal f = Feedback(server.Url + "/feedback", "The \"Share\" window\r\nwent black\tat once", "ann@example.com"))
            {
                // The thank-you text appears only once the reply has been handled, so the message
                // loop is pumped for up to 30 seconds instead of checking at once.
                Assert.True(User.Pump(delegate { return User.Text(f, "Sent. Thank you.") != null; }));
                Assert.NotNull(User.Text(f, "It's with us. We'll reply to ann@example.com."));
                Assert.Equal("The \"Share\" window\nwent black\tat once", Json.Field(server.Body, "message"));
                Assert.Equal("ann@example.com", Json.Field(server.Body, "email"));
                // Only the two ends of the details field are pinned; whatever sits between the
                // separators is left open.
                Assert.StartsWith("Bradevex 1.1.1 · ", Json.Field(server.Body, "details"));
                Assert.EndsWith(" · free", Json.Field(server.Body, "details"));
            }
            Brand.FeedbackUrlOverride = null;
        }

        [Fact]
        public void SendIsDimmedUntilSomethingIsTypedThenSpaceSends()
        {
            // A message of two spaces counts as empty, so Send starts disabled.
            using (FakeServer server = new FakeServer(200, "{\"ok\":true}"))
            using (FeedbackModal f = Feedback(server.Url + "/feedback", "  ", ""))
            {
                Control send = User.Text(f, "Send");
                Assert.False(send.Enabled);
                // Space goes straight to the protected OnKeyDown through reflection. While Send is
                // disabled, no request may reach the server within 300 ms.
                User.Call(send, "OnKeyDown", new KeyEventArgs(Keys.Space));
                Assert.False(server.Answered.WaitOne(300));
                // Setting Text must enable Send at once with no pumping, because the next line
                // checks Enabled immediately.
                User.Of(f, "TextBox")[0].Text = "Hello";
                Assert.True(send.Enabled);
                User.Call(send, "OnKeyDown", new KeyEventArgs(Keys.Space));
                Assert.True(server.Answered.WaitOne(10000));
            }
            Brand.FeedbackUrlOverride = null;
        }

        [Fact]
        public void AnIncompleteEmailStopsTheSend()
        {
            // The email has no dot after the at sign, which the dialog treats as incomplete, so
            // the send must stop before any request.
            using (FakeServer server = new FakeServer(200, "{\"ok\":true}"))
            using (FeedbackModal f = Feedback(server.Url + "/feedback", "Hello", "bob@example"))
            {
                // The hint's Visible flag is read right after the click with no pumping, so this
                // check has to run during the click itself.
                Assert.True(User.Text(f, "That doesn't look like a full email address. Fix it, or leave it empty.").Visible);
                Assert.False(server.Answered.WaitOne(500));
            }
            Brand.FeedbackUrlOverride = null;
        }

        [Fact]
        public void AFailedSendOffersTheReportAndTheSupportAddress()
        {
            // Nowhere gives a port that was just freed, so the post fails to connect and the
            // dialog moves to its failure view.
            using (FeedbackModal f = Feedback(FakeServer.Nowhere + "/feedback", "Hello", ""))
            {
                Assert.True(User.Pump(delegate { return User.Text(f, "We couldn't send it.") != null; }));
                // The expected text is built with L.F in the current language, so it follows both
                // the translation and Brand.SupportEmail.
                Assert.NotNull(User.Text(f, L.F("Nothing is lost. Check your connection and try again, or copy the report and email it to {0}.", Brand.SupportEmail)));
                Assert.True(User.Text(f, "Copy report").Visible);
                Assert.NotNull(User.Text(f, "Try again"));
            }
            Brand.FeedbackUrlOverride = null;
        }

        /// <summary>
        /// Opens the upgrade dialog at its key-entry view, types the key into the first text box
        /// and presses Activate.
        /// </summary>
        static UpgradeModal KeyView(string key)
        {
            UpgradeModal m = new UpgradeModal(1f, UpgradeModal.Start.Key, false);
            m.Show();
            User.Of(m, "TextBox")[0].Text = key;
            User.Click(User.Text(m, "Activate"));
            return m;
        }

        [Fact]
        public void ARefusedKeyEndsInTheRefusedMessageAndStaysFree()
        {
            using (FakeServer server = new FakeServer(404, "{\"valid\":false}"))
            {
                // The override must be set before the dialog exists, because pressing Activate
                // inside KeyView already starts the request.
                Provider.BaseOverride = server.Url;
                using (UpgradeModal m = KeyView("ABCD-EFGH-IJKL-MNOP"))
                    Assert.True(User.Pump(delegate { return User.Text(m, "That key didn't work. Check for a typo, or reply to your purchase email and we'll sort it out.") != null; }));
                // The path is read after the dialog is disposed; FakeServer keeps the last
                // request's path.
                Assert.Equal("/licenses/activate", server.Path);
                Assert.False(License.IsPro);
            }
            Provider.BaseOverride = null;
        }

        // These are answered in the dialog, before anything goes online.
        [Theory]
        [InlineData("", "Paste your key first. It's the long code in your purchase email.")]
        [InlineData("ABCD-12", "That's not the whole key. Look for four blocks of four characters.")]
        public void AMissingOrShortKeyIsAnsweredAtOnce(string key, string said)
        {
            // Nowhere makes any online attempt fail rather than reach a service. Each reply is
            // asserted with no pumping, so it must be shown during the click.
            Provider.BaseOverride = FakeServer.Nowhere;
            using (UpgradeModal m = KeyView(key)) Assert.NotNull(User.Text(m, said));
            Provider.BaseOverride = null;
        }
    }
}
