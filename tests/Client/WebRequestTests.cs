/*
 * Sends WebRequest's GET, POST, download, multipart upload and cancel paths to a LocalServer that
 * echoes each request as its method, raw URL and body joined by spaces, so each assertion reads
 * back exactly what went over the wire. Requests to /hang get no reply and stay open until
 * cancelled. xUnit builds a new instance for each test, so each test has its own server on a free
 * port, closed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebRequest = ESRI.ArcGIS.Client.WebRequest;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.Client
{
    /// <summary>The requests that every task and layer sends, against a server on this machine that echoes them.</summary>
    public class WebRequestTests : IDisposable
    {
        /// <summary>
        /// For example, a GET to /tile/1/2/3 with no body echoes as GET /tile/1/2/3 with a trailing
        /// space.
        /// </summary>
        readonly LocalServer server = new LocalServer(r => r.Path == "/hang" ? null : r.Method + " " + r.RawUrl + " " + r.Body);
        string url => server.Url;

        public void Dispose()
        {
            server.Dispose();
        }

        static Task<WebRequest.RequestEventArgs> Completion(WebRequest request)
        {
            var done = new TaskCompletionSource<WebRequest.RequestEventArgs>();
            // TrySetResult is used because only the first Completed matters; Within fails the test
            // after ten seconds.
            request.Completed += (s, e) => done.TrySetResult(e);
            return LocalServer.Within(done.Task);
        }

        [Fact]
        public async Task GetSendsTheEncodedParametersAfterTheUrlsQueryThroughTheProxy()
        {
            var request = new WebRequest { Url = url + "rest?x=1", ProxyUrl = url + "proxy", Parameters = new Dictionary<string, string> { { "f", "json" }, { "where", "a = 'b&c'" } } };
            Task<WebRequest.RequestEventArgs> completed = Completion(request);
            request.BeginRequest("state", null);

            WebRequest.RequestEventArgs e = await completed;
            // The proxy gets the whole target URL as its query, and the parameters follow the
            // URL's own x=1 after an ampersand, form-encoded: space as +, = as %3D, ' as %27 and &
            // as %26.
            Assert.Equal("GET /proxy?" + url + "rest?x=1&f=json&where=a+%3D+%27b%26c%27 ", e.Result);
            Assert.Equal("state", e.UserState);
            Assert.False(request.IsBusy);
        }

        [Fact]
        public async Task DownloadGivesTheReplyAsAStream()
        {
            var request = new WebRequest { Url = url + "tile/1/2/3" };
            Task<WebRequest.RequestEventArgs> completed = Completion(request);
            request.BeginDownload(null, null);

            Assert.Equal("GET /tile/1/2/3 ", new StreamReader((await completed).ResultStream).ReadToEnd());
        }

        [Fact]
        public void ForcedOrTooLongRequestsArePostedWithTheParametersInTheBody()
        {
            var request = new WebRequest { Url = url + "rest", ForcePost = true, Parameters = new Dictionary<string, string> { { "f", "json" }, { "a", "b c" } } };
            // ForcePost moves the parameters into the body, form-encoded, and leaves the path
            // bare.
            Assert.Equal("POST /rest f=json&a=b+c", request.Request(null));

            string longValue = new string('x', 3000);
            request = new WebRequest { Url = url + "rest", Parameters = new Dictionary<string, string> { { "a", longValue } } };
            // Without ForcePost, a 3000-character value still makes the request go as a POST, with
            // the parameter in the body the same way.
            Assert.Equal("POST /rest a=" + longValue, request.Request(null));
        }

        [Fact]
        public async Task AServerErrorIsReportedAndThrown()
        {
            var request = new WebRequest { Url = url + "rest" };
            Task<WebRequest.RequestEventArgs> completed = Completion(request);
            // Every later answer from this server carries status 500, while the echoed body is
            // unchanged.
            server.Status = 500;
            request.BeginRequest(null);
            WebRequest.RequestEventArgs e = await completed;
            Assert.IsType<WebException>(e.Error);
            // The failure is reported through Error, not as a cancellation.
            Assert.False(e.Cancelled);

            Assert.Throws<WebException>(() => request.Request(null));
        }

        [Fact]
        public async Task CancelReportsCancelledWithoutError()
        {
            // Nothing answers, so the request stays open until it is cancelled.
            var request = new WebRequest { Url = url + "hang" };
            Task<WebRequest.RequestEventArgs> completed = Completion(request);
            request.BeginRequest("state", null);
            Assert.True(request.IsBusy);
            request.CancelAsync();
            // IsBusy clears at once, yet Completed still fires afterwards with Cancelled set, no
            // error and the caller's state.
            Assert.False(request.IsBusy);

            WebRequest.RequestEventArgs e = await completed;
            Assert.True(e.Cancelled);
            Assert.Null(e.Error);
            Assert.Equal("state", e.UserState);
        }

        [Fact]
        public async Task UploadPostsTheFileAndFieldsAsMultipartWithProgressAndStopsWhenCancelled()
        {
            var request = new WebRequest { Url = url + "uploads/upload", ObjectParameters = new Dictionary<string, object> { { "file", new MemoryStream(Encoding.UTF8.GetBytes("hello world")) }, { "f", "json" } } };
            var done = new TaskCompletionSource<string>();
            var progress = new List<string>();
            var progressDone = new TaskCompletionSource<bool>();
            // The 11-byte stream is sent in 4-byte steps, so progress reports 4, 8 and 11 of 11;
            // the string field goes as its own form part.
            request.Upload(new[] { "a.txt" }, CancellationToken.None, 4, (json, error) => done.TrySetResult(json ?? error.ToString()), (sent, total) =>
            {
                // Progress is posted to the thread pool here, so it may come in any order.
                lock (progress)
                {
                    progress.Add(sent + "/" + total);
                    if (progress.Count == 3) progressDone.TrySetResult(true);
                }
            }, null);

            string reply = await LocalServer.Within(done.Task);
            Assert.StartsWith("POST /uploads/upload --", reply);
            Assert.Contains("name=\"file\"; filename=\"a.txt\"\r\nContent-Type: text/plain\r\n\r\nhello world\r\n", reply);
            Assert.Contains("name=\"f\"\r\n\r\njson\r\n", reply);
            // The reply can arrive before the last progress report, so the test waits for all
            // three reports separately.
            await LocalServer.Within(progressDone.Task);
            // Equivalent ignores order, which matches progress being posted to the pool.
            Assert.Equivalent(new[] { "4/11", "8/11", "11/11" }, progress);

            // A token that is already cancelled leaves the request not busy once Upload returns.
            request.Upload(new[] { "a.txt" }, new CancellationToken(true), 4, (json, error) => { }, (sent, total) => { }, null);
            Assert.False(request.IsBusy);
        }
    }
}
