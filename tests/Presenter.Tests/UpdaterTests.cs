/*
 * Runs the updater against a local HttpListener that serves a version document and either the
 * package or a 404. The test waits for the event sequence: Downloading first, then Confirm after a
 * successful download or Ready otherwise. It then checks HasNewVersion, the downloaded xml file
 * and the first query string. Cleanup stops the server, disposes the updater and removes the
 * download folder.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Presenter.Updater;
using Xunit;

namespace Presenter.Tests
{
    public class UpdaterTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ANewerSoftwareVersionIsConfirmedOnlyOnceDownloaded(bool served)
        {
            var outcome = served ? UpdaterEvent.Confirm : UpdaterEvent.Ready;
            // Port 0 lets the OS choose a free port. The listener is stopped at once so
            // HttpListener can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string server = "http://127.0.0.1:" + port + "/";
            byte[] package = Encoding.ASCII.GetBytes("new program");
            // The version JSON advertises the MD5 of exactly these package bytes as lowercase hex.
            string md5 = string.Concat(MD5.HashData(package).Select(b => b.ToString("x2")));
            var queries = new ConcurrentQueue<string>();

            using var http = new HttpListener();
            http.Prefixes.Add(server);
            http.Start();
            var serving = Task.Run(() =>
            {
                while (http.IsListening)
                {
                    HttpListenerContext context;
                    // Once Stop runs in finally, GetContext throws and the serving loop ends.
                    try { context = http.GetContext(); } catch (HttpListenerException) { return; }
                    queries.Enqueue(context.Request.Url.PathAndQuery);
                    bool version = context.Request.Url.AbsolutePath == "/version";
                    byte[] body = version
                        ? Encoding.UTF8.GetBytes("{\"Version\":\"1.0.0.1\",\"MD5\":\"" + md5 + "\",\"Url\":\"" + server + "AiPresenter.exe\",\"Description\":\"d\"}")
                        : package;
                    if (!version && !served)
                        context.Response.StatusCode = 404;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });

            string download = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\" + typeof(Updater.Updater).Assembly.GetName().Name + @"\download";
            // Events may arrive on other threads, so the collection lets the test wait with
            // 10-second timeouts.
            var events = new BlockingCollection<UpdaterEvent>();
            var updater = new Updater.Updater { versionUrl = server + "version" };
            updater.UpdateEvent += (s, e) => events.Add(e.Event);
            try
            {
                updater.UpdateCheck(new UpdaterRequest("software", "H95", "Vendor", "666666", "1.0.0.0"));

                Assert.True(events.TryTake(out var first, 10000));
                Assert.Equal(UpdaterEvent.Downloading, first);
                UpdaterEvent last;
                // Repeated Downloading progress events are skipped; the first other event is the
                // outcome.
                do { Assert.True(events.TryTake(out last, 10000)); } while (last == UpdaterEvent.Downloading);
                Assert.Equal(outcome, last);
                Assert.Equal(served, updater.HasNewVersion());
                Assert.Equal(served, File.Exists(download + @"\AiPresenter.xml"));

                // The version request is the first one. Request arguments map to target, vender,
                // model and device in the query. The r value is not checked.
                var query = queries.First();
                Assert.StartsWith("/version?os=win&target=software&vender=Vendor&model=H95&device=666666&r=", query);
            }
            finally
            {
                http.Stop();
                updater.Dispose();
                // The fixed files are removed, then the folder recursively, so neither case leaves
                // anything for the other.
                foreach (var name in new[] { "AiPresenter.exe", "AiPresenter.xml" })
                    File.Delete(download + @"\" + name);
                if (Directory.Exists(download))
                    Directory.Delete(download, true);
            }
        }
    }
}
