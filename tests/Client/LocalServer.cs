using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace ESRI.ArcGIS.Mapping.Tests.Client
{
    /// <summary>The map services stand-in of stubs/MapServices, started once in this process on a free port.</summary>
    static class StandIn
    {
        public static readonly MapServices.Server Server = new MapServices.Server(0);

        /// <summary>This process's requests accept the stand-in's self-signed certificate for 127.0.0.1 (its portal
        /// is reached over https, as the token generators force).</summary>
        static StandIn()
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => errors == SslPolicyErrors.None || certificate.Subject == "CN=127.0.0.1";
        }

        /// <summary>http://127.0.0.1:PORT/arcgis/rest/services/</summary>
        public static string Services => Server.Url + "arcgis/rest/services/";

        /// <summary>The requests the stand-in answered on that path whose parameter has that value.</summary>
        public static MapServices.Request[] Requests(string path, string parameter, string value)
        {
            lock (Server.Requests)
                return Server.Requests.Where(r => r.Path == path && r.Parameters[parameter] == value).ToArray();
        }
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1, on a free port, that answers each request with what the test's
    /// handler returns for it; a null answer leaves the request open.
    /// </summary>
    sealed class LocalServer : IDisposable
    {
        public sealed class Request
        {
            public string Method, RawUrl, Path, Body;
            /// <summary>The query's and the form body's parameters.</summary>
            public NameValueCollection Parameters;
        }

        readonly HttpListener listener = new HttpListener();
        public readonly string Url;
        public int Status = 200;

        public LocalServer(Func<Request, string> answer)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)probe.LocalEndpoint).Port);
            probe.Stop();
            listener.Prefixes.Add(Url);
            listener.Start();
            // Its own thread, not one of the pool's that the tasks' timers and callbacks wait for.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    Task.Run(() => Answer(context, answer));
                }
            }) { IsBackground = true }.Start();
        }

        void Answer(HttpListenerContext context, Func<Request, string> answer)
        {
            var request = new Request { Method = context.Request.HttpMethod, RawUrl = context.Request.RawUrl, Path = context.Request.Url.AbsolutePath };
            request.Body = new StreamReader(context.Request.InputStream).ReadToEnd();
            request.Parameters = HttpUtility.ParseQueryString(context.Request.Url.Query);
            if ((context.Request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded"))
                request.Parameters.Add(HttpUtility.ParseQueryString(request.Body));
            int status = Status;
            string reply;
            try { reply = answer(request); }
            catch (Exception e) { reply = e.ToString(); status = 500; }
            if (reply == null)
                return;
            byte[] bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>The task's result, or a failed test when it takes longer than ten seconds.</summary>
        public static async Task<T> Within<T>(Task<T> task)
        {
            Xunit.Assert.Same(task, await Task.WhenAny(task, Task.Delay(10000)));
            return await task;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
