/*
 * Tests the network helpers against local endpoints: DNS and IP conversions, TCP port probing,
 * WebClientEnhanced's timeout, ReportWeb's form post, ExcessiveHTTPRequestProtector's per-key hit
 * counting, and email validation. FreePort and Listen give each test its own loopback port, so the
 * tests need no outside host.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Valrovio.Framework.Installation;
using Valrovio.Framework.Network;
using Valrovio.Framework.Network.WebServiceUtilities;
using Valrovio.Framework.Validation;
using Xunit;

namespace Valrovio.Framework.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Binding to port 0 makes the system choose a free port. Stopping the probe releases it,
        /// so nothing listens there until someone binds it again.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        static HttpListener Listen(out string url)
        {
            url = "http://127.0.0.1:" + FreePort() + "/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            return listener;
        }

        [Fact]
        public void DnsAndIPHelpers_OnLoopback()
        {
            Assert.Equal(new byte[] { 127, 0, 0, 1 }, DnsHelper.getIPAddress("127.0.0.1"));
            Assert.Equal("127.0.0.1", DnsHelper.GetIPAddressAsString("127.0.0.1"));
            Assert.False(string.IsNullOrEmpty(DnsHelper.getHostByIp("127.0.0.1")));
            Assert.Equal("127.0.0.1", IPHelper.IPtoIPV4("localhost"));
            Assert.Equal("127.0.0.1", IPHelper.getFullIpByNumeric(127, 0, 0, 1));
            Assert.Equal("10.1.2.3", IPHelper.getFullIpByString("10", "1", "2", "3"));
            // A null octet makes the whole result null.
            Assert.Null(IPHelper.getFullIpByString("10", null, "2", "3"));
        }

        [Fact]
        public void PortTester_TrueOnlyWhereSomethingListens()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int open = ((IPEndPoint)listener.LocalEndpoint).Port;
            int closed = FreePort();
            try
            {
                // Nothing has accepted yet; the connection completes against the listener's
                // backlog.
                Assert.True(PortTester.ConnectToPortSuccessful("127.0.0.1", open));
                // PortTester's client is closed: the listener's side reads the end of the stream.
                using (TcpClient accepted = listener.AcceptTcpClient())
                {
                    // The timeout stops the read from hanging if the probe's client never closes.
                    accepted.ReceiveTimeout = 2000;
                    Assert.Equal(0, accepted.GetStream().Read(new byte[1], 0, 1));
                }
                Assert.True(PortTester.ConnectToPortSuccessful("127.0.0.1", open, 2000));
                Assert.False(PortTester.ConnectToPortSuccessful("127.0.0.1", closed, 2000));
                // The overload without a timeout reports a closed port as false too.
                Assert.False(PortTester.ConnectToPortSuccessful("127.0.0.1", closed));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void WebClientEnhanced_ReadsAPromptAnswerAndTimesOutOnALateOne()
        {
            string url;
            HttpListener listener = Listen(out url);
            // The server answers the first request at once and holds the second for 3 s. The late
            // Close is wrapped in a try because the listener may already be closed by then.
            Task server = Task.Run(() =>
            {
                HttpListenerContext prompt = listener.GetContext();
                byte[] body = System.Text.Encoding.UTF8.GetBytes("prompt");
                prompt.Response.OutputStream.Write(body, 0, body.Length);
                prompt.Response.Close();

                HttpListenerContext late = listener.GetContext();
                Thread.Sleep(3000);
                try { late.Response.Close(); } catch (Exception) { }
            });
            try
            {
                // Without Timeout set, WebClient's default applies.
                Assert.Equal("prompt", new WebClientEnhanced().DownloadString(url));

                WebClientEnhanced client = new WebClientEnhanced();
                // A 500 ms timeout expires well before the server's 3 s delay, so the call fails
                // with WebExceptionStatus.Timeout.
                client.Timeout = 500;
                WebException error = Assert.Throws<WebException>(() => client.DownloadString(url));
                Assert.Equal(WebExceptionStatus.Timeout, error.Status);
            }
            finally
            {
                // Closing the listener ends the server task. Wait then absorbs the task's failure
                // so the test still finishes cleanly.
                listener.Close();
                try { server.Wait(); } catch (AggregateException) { }
            }
        }

        [Fact]
        public void ReportWeb_PostsTheCallersAndTheMachinesValues()
        {
            // Runs both overloads against a fresh listener each time. The server returns the raw
            // form body, which ParseQueryString splits into fields.
            foreach (bool withVersion in new[] { false, true })
            {
                string url;
                HttpListener listener = Listen(out url);
                Task<string> server = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    context.Response.Close();
                    return body;
                });

                NameValueCollection values = new NameValueCollection();
                values.Add("Product", "Example");
                if (withVersion)
                    ReportInstallation.ReportWeb(values, url, "9.8.7");
                else
                    ReportInstallation.ReportWeb(values, url);
                NameValueCollection posted = HttpUtility.ParseQueryString(server.Result);
                listener.Close();

                Assert.Equal("Example", posted["Product"]);
                Assert.Equal(Environment.OSVersion.Version.ToString(), posted["OS"]);
                Assert.False(string.IsNullOrEmpty(posted["PrimaryMonitorSize"]));
                // The overload without a version posts the version of the assembly that defines
                // ReportInstallation.
                Assert.Equal(withVersion ? "9.8.7" : typeof(ReportInstallation).Assembly.GetName().Version.ToString(), posted["AssemblyVersion"]);
            }
        }

        [Fact]
        public void ExcessiveRequests_BlockedPastTheLimitUntilReset()
        {
            // A hand-built HttpContext lets the protector run without a web server; hits are
            // stored per key.
            HttpContext context = new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(new StringWriter()));
            string key = Guid.NewGuid().ToString("N");

            Assert.Null(ExcessiveHTTPRequestProtector.GetUniqueHitByKey(context, key));
            for (int i = 0; i < 3; i++)
            {
                Assert.False(ExcessiveHTTPRequestProtector.BlockExcessiveRequests(context, 60, 3, key));
            }
            // The limit is 3, so the fourth call within 60 seconds is blocked. The count stays at
            // 3, so the blocked call was not added.
            Assert.True(ExcessiveHTTPRequestProtector.BlockExcessiveRequests(context, 60, 3, key));
            Assert.Equal(3, ExcessiveHTTPRequestProtector.GetUniqueHitByKey(context, key).NumberOfHits);
            // Another key has its own count and is not blocked.
            Assert.False(ExcessiveHTTPRequestProtector.BlockExcessiveRequests(context, 60, 3, "other" + key));

            ExcessiveHTTPRequestProtector.ResetRequestsForUniqueRequest(context, key);
            Assert.Null(ExcessiveHTTPRequestProtector.GetUniqueHitByKey(context, key));
            // After the reset the entry is gone, and counting starts over.
            Assert.False(ExcessiveHTTPRequestProtector.BlockExcessiveRequests(context, 60, 3, key));
        }

        [Fact]
        public void IsValidEmail()
        {
            // A plus tag, a numeric address as the domain, and mixed case are all accepted.
            Assert.True(CommonFields.IsValidEmail("first.last+tag@mail.example.com"));
            Assert.True(CommonFields.IsValidEmail("user@127.0.0.1"));
            Assert.True(CommonFields.IsValidEmail("User@Mail.Example.COM"));
            Assert.False(CommonFields.IsValidEmail("no-at-sign.example.com"));
            // A domain with no dot is rejected, as are a missing "@" and an empty string.
            Assert.False(CommonFields.IsValidEmail("user@example"));
            Assert.False(CommonFields.IsValidEmail(""));
        }
    }
}
