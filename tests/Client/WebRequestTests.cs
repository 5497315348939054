using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WebRequest = ESRI.ArcGIS.Client.WebRequest;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.Client
{
    /// <summary>The requests that every task and layer sends, against an HttpListener on this machine that echoes them.</summary>
    public class WebRequestTests : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string url;

        public WebRequestTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            url = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();
            listener.Prefixes.Add(url);
            listener.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>Answers the next request with the given status and "{method} {path and query} {body}".</summary>
        Task Serve(int status = 200)
        {
            return Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                byte[] reply = Encoding.UTF8.GetBytes(context.Request.HttpMethod + " " + context.Request.RawUrl + " " + body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            });
        }

        static async Task<T> Within<T>(Task<T> task)
        {
            Assert.Same(task, await Task.WhenAny(task, Task.Delay(10000)));
            return await task;
        }

        static Task<WebRequest.RequestEventArgs> Completion(WebRequest request)
        {
            var done = new TaskCompletionSource<WebRequest.RequestEventArgs>();
            request.Completed += (s, e) => done.TrySetResult(e);
            return Within(done.Task);
        }

        [Fact]
        public async Task GetSendsTheEncodedParametersAfterTheUrlsQueryThroughTheProxy()
        {
            var request = new WebRequest { Url = url + "rest?x=1", ProxyUrl = url + "proxy", Parameters = new Dictionary<string, string> { { "f", "json" }, { "where", "a = 'b&c'" } } };
            Task<WebRequest.RequestEventArgs> completed = Completion(request);
            _ = Serve();
            request.BeginRequest("state", null);
            Assert.True(request.IsBusy);

            WebRequest.RequestEventArgs e = await completed;
            Assert.Equal("GET /proxy?" + url + "rest?x=1&f=json&where=a+%3D+%27b%26c%27 ", e.Result);
            Assert.Equal("state", e.UserState);
            Assert.False(request.IsBusy);
        }

        [Fact]
        public async Task DownloadGivesTheReplyAsAStream()
        {
            var request = new WebRequest { Url = url + "tile/1/2/3" };
            Task<WebRequest.RequestEventArgs> completed = Completion(request);
            _ = Serve();
            request.BeginDownload(null, null);

            Assert.Equal("GET /tile/1/2/3 ", new StreamReader((await completed).ResultStream).ReadToEnd());
        }

        [Fact]
        public void ForcedOrTooLongRequestsArePostedWithTheParametersInTheBody()
        {
            var request = new WebRequest { Url = url + "rest", ForcePost = true, Parameters = new Dictionary<string, string> { { "f", "json" }, { "a", "b c" } } };
            _ = Serve();
            Assert.Equal("POST /rest f=json&a=b+c", request.Request(null));

            string longValue = new string('x', 3000);
            request = new WebRequest { Url = url + "rest", Parameters = new Dictionary<string, string> { { "a", longValue } } };
            _ = Serve();
            Assert.Equal("POST /rest a=" + longValue, request.Request(null));
        }

        [Fact]
        public async Task AServerErrorIsReportedAndThrown()
        {
            var request = new WebRequest { Url = url + "rest" };
            Task<WebRequest.RequestEventArgs> completed = Completion(request);
            _ = Serve(500);
            request.BeginRequest(null);
            WebRequest.RequestEventArgs e = await completed;
            Assert.IsType<WebException>(e.Error);
            Assert.False(e.Cancelled);

            _ = Serve(500);
            Assert.Throws<WebException>(() => request.Request(null));
        }

        [Fact]
        public async Task CancelReportsCancelledWithoutError()
        {
            // Nothing answers, so the request stays open until it is cancelled.
            var request = new WebRequest { Url = url + "rest" };
            Task<WebRequest.RequestEventArgs> completed = Completion(request);
            request.BeginRequest("state", null);
            request.CancelAsync();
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
            _ = Serve();
            request.Upload(new[] { "a.txt" }, CancellationToken.None, 4, (json, error) => done.TrySetResult(json ?? error.ToString()), (sent, total) =>
            {
                // Progress is posted to the thread pool here, so it may come in any order.
                lock (progress)
                {
                    progress.Add(sent + "/" + total);
                    if (progress.Count == 3) progressDone.TrySetResult(true);
                }
            }, null);

            string reply = await Within(done.Task);
            Assert.StartsWith("POST /uploads/upload --", reply);
            Assert.Contains("name=\"file\"; filename=\"a.txt\"\r\nContent-Type: text/plain\r\n\r\nhello world\r\n", reply);
            Assert.Contains("name=\"f\"\r\n\r\njson\r\n", reply);
            await Within(progressDone.Task);
            Assert.Equivalent(new[] { "4/11", "8/11", "11/11" }, progress);

            request.Upload(new[] { "a.txt" }, new CancellationToken(true), 4, (json, error) => { }, (sent, total) => { }, null);
            Assert.False(request.IsBusy);
        }
    }
}
