/*
 * Tests UpdateCheck against FakeServer. A newer version is reported with its URL, equal or older
 * versions count as up to date, and a refused connection or unreadable answer gives Failed. Check
 * points VersionUrlOverride at the server, or at Nowhere for status 0. It then runs CheckNow and
 * waits up to 30 seconds for the callback's verdict, version and URL.
 */
using System.Threading;
using Xunit;

namespace Bradevex.Tests
{
    public class UpdateCheckTests
    {
        [Fact]
        public void FindsANewerVersion()
        {
            object[] r = Check(200, "{\"version\":\"1.2.0\",\"url\":\"http://127.0.0.1/dl\"}");
            // Arrays compare element by element, so verdict, version and URL must all match.
            Assert.Equal(new object[] { UpdateCheck.Verdict.Newer, "1.2.0", "http://127.0.0.1/dl" }, r);
        }

        // Part by part as numbers, a missing part counting as 0: a string comparison would put
        // 1.1.1.0 above 1.1.1.
        [Theory]
        [InlineData("1.1.1")]
        [InlineData("1.0.9")]
        [InlineData("1.1.1.0")]
        public void ComparesNumerically(string served)
        {
            // Served versions at or below the running one, including one that only adds a zero
            // part, must all give UpToDate.
            Assert.Equal(UpdateCheck.Verdict.UpToDate, Check(200, "{\"version\":\"" + served + "\",\"url\":\"u\"}")[0]);
        }

        // Status 0: nothing listens on the port.
        [Theory]
        [InlineData(0, "")]
        [InlineData(200, "not json")]
        [InlineData(200, "{\"version\":\"one.two\"}")]
        public void FailsOnABadAnswer(int status, string body)
        {
            Assert.Equal(UpdateCheck.Verdict.Failed, Check(status, body)[0]);
        }

        static object[] Check(int status, string body)
        {
            // Status 0: nothing listens there.
            using (FakeServer server = status > 0 ? new FakeServer(status, body) : null)
            {
                UpdateCheck.VersionUrlOverride = (server != null ? server.Url : FakeServer.Nowhere) + "/version";
                try
                {
                    object[] got = null;
                    ManualResetEvent done = new ManualResetEvent(false);
                    // The callback may run on another thread; got is assigned before Set, so it is
                    // filled when WaitOne returns.
                    UpdateCheck.CheckNow(delegate(UpdateCheck.Verdict v, string latest, string url)
                    {
                        got = new object[] { v, latest, url };
                        done.Set();
                    });
                    Assert.True(done.WaitOne(30000));
                    return got;
                }
                finally { UpdateCheck.VersionUrlOverride = null; }
            }
        }
    }
}
