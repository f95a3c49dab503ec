/*
 * Points the report sender and the update check at a local HttpListener through IZ_REPORT_URL and
 * IZ_UPDATE_URL. For each request, the listener serves one canned answer and hands back the body
 * it received so the test can inspect it. Both variables are cleared in finally, so later code
 * sees them unset.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace ZalvaVex.Tests
{
    /// <summary>Report sending and the version check against a listener on 127.0.0.1.</summary>
    public class SiteTests
    {
        /// <summary>
        /// Binding port 0 makes the OS choose an unused port. That port is read back and released
        /// so that HttpListener can claim it.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>Answers one request with answer and hands back the body it got.</summary>
        static Task<string> Serve(HttpListener http, string answer)
        {
            return Task.Run(() =>
            {
                // GetContext blocks until a request arrives, which is why this runs in Task.Run.
                // Each call to Serve answers exactly one request.
                HttpListenerContext c = http.GetContext();
                string body;
                using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                byte[] data = Encoding.UTF8.GetBytes(answer);
                c.Response.OutputStream.Write(data, 0, data.Length);
                // Closing the response ends it, which lets the client's await complete.
                c.Response.Close();
                return body;
            });
        }

        static HttpListener Listen(out string url)
        {
            // HttpListener prefixes must end with "/".
            url = "http://127.0.0.1:" + FreePort() + "/";
            var http = new HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            return http;
        }

        [Fact]
        public async Task ReportGoesOutWithMessageAndErrorsOrSaysItCouldNot()
        {
            string url;
            using (HttpListener http = Listen(out url))
            {
                Environment.SetEnvironmentVariable("IZ_REPORT_URL", url + "report");
                try
                {
                    // 이 시험 스레드는 메시지를 돌리지 않으니 await가 WinForms 큐로 돌아가지 않게
                    System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
                    // The form is given a log line and a work summary. The body it sends must
                    // carry the typed message, that log line and AppInfo.Version.
                    var f = new ReportForm(new Settings(), new[] { "12:30:05 '3화' 저장 못 함" }, "작품: 문서 3개");
                    f.txtMessage.Text = "트리를 끌다가 멈췄어요";
                    Task<string> got = Serve(http, "ok");
                    Assert.True(await f.SendAsync());
                    string body = await got;
                    Assert.Contains("트리를 끌다가 멈췄어요", body);
                    Assert.Contains("12:30:05 '3화' 저장 못 함", body);
                    Assert.Contains(AppInfo.Version, body);
                    http.Stop();
                    // Once the listener has stopped, sending must report false rather than throw.
                    Assert.False(await f.SendAsync());
                    f.Dispose();
                }
                finally { Environment.SetEnvironmentVariable("IZ_REPORT_URL", null); }
            }
        }

        [Fact]
        public async Task UpdateCheckNamesOnlyANewerVersion()
        {
            string url;
            using (HttpListener http = Listen(out url))
            {
                Environment.SetEnvironmentVariable("IZ_UPDATE_URL", url + "version.json");
                try
                {
                    Task<string> served = Serve(http, "{\"version\": \"1.0.10.0\"}");
                    Assert.Equal("1.0.10.0", await UpdateCheck.NewerVersionAsync());
                    // Waiting for the first Serve to finish before starting the next keeps one
                    // request per Serve call.
                    await served;
                    served = Serve(http, "{\"version\": \"1.0.2\"}");
                    Assert.Null(await UpdateCheck.NewerVersionAsync());
                    await served;
                }
                finally { Environment.SetEnvironmentVariable("IZ_UPDATE_URL", null); }
            }
        }
    }
}
