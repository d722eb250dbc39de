/*
 * Exercises BasicAlignment's outward pages: the report file handed to Application.OpenURL, the
 * licence page in UniWebView, and the user manual download. Reports are checked by parsing the
 * JSON the page carries at its end. The manual tests point every https address at a local
 * HttpListener, or at a port with no listener, through ALIGNMENT_URL_REWRITE, clearing cached
 * manuals first. Each of them restores the variable saved in _rewrite in a finally block, so later
 * tests see it unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Host;
using Models;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>BasicAlignment's report, licence page and user manual, started through the host's scene.</summary>
    public class ReportTests
    {
        /// <summary>
        /// Read once when the class loads. It is the value every manual test puts back.
        /// </summary>
        private static readonly string _rewrite = Environment.GetEnvironmentVariable("ALIGNMENT_URL_REWRITE");

        /// <summary>Clicks Report and reads the data the code appended to the page it handed to Application.OpenURL.</summary>
        internal static JObject OpenReport()
        {
            // Counting before the click ensures a page opened earlier cannot satisfy the check.
            var opened = Application.OpenedUrls.Count;
            AppRun.Click("Report");
            Assert.True(Application.OpenedUrls.Count > opened, "no page opened");
            var page = File.ReadAllText(new Uri(Application.OpenedUrls.Last()).LocalPath);
            const string Start = "<script>var INITIAL_DATA = `", End = "`</script>";
            // LastIndexOf gives -1 when the marker is missing, making start Start.Length − 1,
            // which the assert below rejects.
            var start = page.LastIndexOf(Start, StringComparison.Ordinal) + Start.Length;
            Assert.True(start >= Start.Length && page.EndsWith(End), "no INITIAL_DATA at the page's end");
            // The JSON is everything between the marker and the closing backtick and script tag at
            // the end.
            return JObject.Parse(page.Substring(start, page.Length - End.Length - start));
        }

        internal static void AssertHoldsResult(JObject report, ResultMeasurement result)
        {
            Assert.Equal("Report", (string)report["type"]!);
            // Floats are compared exactly, so the report must carry the very values of the
            // selected result.
            Assert.Equal(result.VerticalOffset, (float)report["primary"]!["calc"]!["offset"]!["measurements"]!);
            Assert.Equal(result.HorizontalFissure, (float)report["primary"]!["calc2"]!["fissure"]!["measurements"]!);
        }

        private static void AssertHoldsDimensions(JObject report)
        {
            Assert.Equal(200, (double)report["dims"]!["s"]!);
            Assert.Equal(100, (double)report["dims"]!["vlm"]!);
            Assert.Equal(300, (double)report["dims"]!["m1m2"]!);
        }

        private static bool WaitUntil(Func<bool> condition) => AppRun.WaitUntil(condition, 10000);

        private static UniWebView WebView() => UnityEngine.Object.FindFirstObjectByType<UniWebView>();

        [Fact]
        public void ReportFromResultsHoldsTheAlignment()
        {
            BasicMeasureTests.StartMeasuring();
            BasicMeasureTests.MeasureClock();
            AppRun.Click("Results", 3000);
            var report = OpenReport();
            AssertHoldsResult(report, ResultsMeasurement.Instance.SelectedResult!.Value);
            AssertHoldsDimensions(report);
        }

        [Fact]
        public void LicencePageShowsTheTierAndRefusesAMalformedKey()
        {
            AppRun.Start("basic");
            AppRun.Click("License");
            var webView = WebView();
            var url = webView.Url;
            // The licence page receives its data as JSON in the URL fragment after '#'.
            var page = JObject.Parse(url.Substring(url.IndexOf('#') + 1));
            Assert.Equal("LICENSE", (string)page["type"]!);
            Assert.Equal((int)API.LicenseService.Instance.CurrentLicenseType, (int)page["data"]!["Current"]!["Type"]!);
            Assert.Equal(Libraries.I18n.Current.license.Error, (string)page["data"]!["Locale"]!["Error"]!);

            // A message whose value is not a valid key answers with license-activation 0 and
            // stores no licence.
            webView.ReceiveMessage("uniwebview://key?v=not-a-key");
            Assert.Equal("window.emitUniWebViewMessage('license-activation', `0`)", webView.EvaluatedScripts.Last());
            Assert.Empty(Licenses.Instance.All);
        }

        /// <summary>Points every https address at the given server (nothing outside is called) and removes cached manuals.</summary>
        private static void UseManualServer(string server)
        {
            Environment.SetEnvironmentVariable("ALIGNMENT_URL_REWRITE", "https://=" + server);
            // Cached manuals live in the GM360 folder under the web view's documents, and emptying
            // it means the next open has to download.
            var folder = Path.Combine(UniWebView.GetDocumentFolderPath(), "GM360");
            if (Directory.Exists(folder)) foreach (var file in Directory.GetFiles(folder)) File.Delete(file);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener stops at once, so
            // HttpListener can bind the port afterwards.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void UserManualDownloadsAndOpens()
        {
            var pdf = Encoding.ASCII.GetBytes("%PDF-1.4\n% user manual\n%%EOF\n");
            var requests = new List<string>();
            var server = new HttpListener();
            var address = $"http://127.0.0.1:{FreePort()}/";
            server.Prefixes.Add(address);
            server.Start();
            // Serves the same PDF bytes to every request and records each path. GetContextAsync
            // throws once the server stops, which ends the loop.
            var serving = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = await server.GetContextAsync(); }
                    catch (Exception) { return; }
                    lock (requests) requests.Add(context.Request.Url!.AbsolutePath);
                    context.Response.ContentLength64 = pdf.Length;
                    await context.Response.OutputStream.WriteAsync(pdf);
                    context.Response.Close();
                }
            });
            try
            {
                UseManualServer(address);
                AppRun.Start("basic");
                // A wait of 0 returns while the download runs, and the web view is then polled for
                // up to 10 s.
                AppRun.Click("User manual", 0);
                Assert.True(WaitUntil(() => WebView()?.Url?.Contains("webapp-manual.html") == true), "the manual did not open");
                Assert.EndsWith("webapp-manual.html#" + UserManual.GetNameFile(), WebView().Url);
                // The saved file must be byte-identical to what was served, and some request must
                // have asked for the manual's file name.
                Assert.Equal(pdf, File.ReadAllBytes(UserManual.ManualFilePath));
                lock (requests) Assert.Contains(requests, path => path.EndsWith("/" + UserManual.GetNameFile()));
            }
            finally
            {
                // Stopping first makes the pending GetContextAsync fail, so the serving task ends
                // within the 2 s wait before Close.
                server.Stop();
                serving.Wait(2000);
                server.Close();
                Environment.SetEnvironmentVariable("ALIGNMENT_URL_REWRITE", _rewrite);
            }
        }

        [Fact]
        public void CachedUserManualOpensWithoutTheServer()
        {
            try
            {
                // The port is free but nothing listens on it, so any download attempt would fail.
                UseManualServer($"http://127.0.0.1:{FreePort()}/");
                AppRun.Start("basic");
                // The file is written after the start and before the click, so the manual is found
                // in the cache and opens without a request.
                File.WriteAllText(UserManual.ManualFilePath, "%PDF-1.4\n%%EOF\n");
                AppRun.Click("User manual");
                Assert.EndsWith("webapp-manual.html#" + UserManual.GetNameFile(), WebView()?.Url);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ALIGNMENT_URL_REWRITE", _rewrite);
            }
        }

        [Fact]
        public void UserManualShowsTheFailureWhenTheServerIsUnreachable()
        {
            try
            {
                UseManualServer($"http://127.0.0.1:{FreePort()}/");
                AppRun.Start("basic");
                AppRun.Click("User manual", 0);
                // Waits until the status leaves Downloading. It must then be Failed.
                Assert.True(WaitUntil(() => UserManual.Status != UserManual.StatusType.Downloading));
                Assert.Equal(UserManual.StatusType.Failed, UserManual.Status);
                // The failure shows a fully opaque "!" inside the manual button, opens no web view
                // and leaves no manual file.
                var warning = HostConsole.Find("!");
                Assert.IsType<UserManual.Btn>(warning.parent);
                Assert.Equal(1f, warning.style.opacity.value);
                Assert.Null(WebView());
                Assert.False(File.Exists(UserManual.ManualFilePath));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ALIGNMENT_URL_REWRITE", _rewrite);
            }
        }
    }
}
