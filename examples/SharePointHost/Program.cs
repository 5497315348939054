// The SharePoint host of 002-004, for this example: in-process ASP.NET fed by an HttpListener serves the hive's pages,
// control templates and services in SharePoint's URL layout, and SharePoint's own pages (Pages.cs) that lead to them,
// over the in-memory farm of stubs/Microsoft.SharePoint, which lives in the web application's domain.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Microsoft.BusinessData.Infrastructure.SecureStore;
using Microsoft.Office.SecureStoreService.Server;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace SharePointHost
{
    public class Program : MarshalByRefObject
    {
        /// <summary>mono SharePointHost.exe [port]: the web application at http://127.0.0.1:port/ (by default 8080).</summary>
        public static void Main(string[] args)
        {
            string url = string.Format("http://127.0.0.1:{0}/", args.Length > 0 ? int.Parse(args[0]) : 8080);
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // The solution is deployed as SharePoint deploys it: its assemblies in the web application's bin, its
            // resources in App_GlobalResources.
            Deploy(root, Path.Combine(root, "bin"), "*.dll", "*.exe");
            Deploy(Path.Combine(root, "Resources"), Path.Combine(root, "App_GlobalResources"), "*.resx");
            Environment.SetEnvironmentVariable("SP_WEB_APPLICATION_URL", url);
            ((Program)ApplicationHost.CreateApplicationHost(typeof(Program), "/", root)).Serve(url);
        }

        private static void Deploy(string from, string to, params string[] patterns)
        {
            Directory.CreateDirectory(to);
            foreach (string file in patterns.SelectMany(pattern => Directory.GetFiles(from, pattern)))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        }

        /// <summary>In the web application's domain: creates the site collection at the web application's URL with the
        /// maps and search features activated and its home page, and, as a farm administrator does for the solution, the
        /// Secure Store's group target application that the settings name, with a key, and the farm's trust of the
        /// certificates in TrustedRoots; then hands each request of the listener to ASP.NET.</summary>
        public void Serve(string url)
        {
            var trusted = Directory.GetFiles(Path.Combine(HttpRuntime.AppDomainAppPath, "TrustedRoots")).Select(file => new X509Certificate2(file, "").Thumbprint).ToList();
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == SslPolicyErrors.None || trusted.Contains(new X509Certificate2(certificate).Thumbprint);
            SPSite site = SPWebService.ContentService.WebApplications.First().Sites.Add(url, "Esri Maps", "", 1033, "STS#0",
                Environment.UserDomainName + "\\" + Environment.UserName, Environment.UserName, "");
            site.Features.Add(new Guid("0c7a4f47-c4f6-44cd-96ec-e30897f07bfc"));
            site.Features.Add(new Guid("c6982639-3c1c-42a7-bb47-1ffda8e3b9af"));
            site.RootWeb.Files.Add("default.aspx", new byte[0], true);
            var store = new SecureStoreProvider { Context = SPServiceContext.GetContext(site) };
            store.CreateApplication(new TargetApplication("arcgismapsforsharepoint", TargetApplicationType.Group));
            var key = new SecureString();
            foreach (char c in Convert.ToBase64String(Guid.NewGuid().ToByteArray()))
                key.AppendChar(c);
            store.SetGroupCredentials("arcgismapsforsharepoint", new SecureStoreCredentialCollection(new ISecureStoreCredential[] { new SecureStoreCredential(key, SecureStoreCredentialType.Key) }));
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            Console.WriteLine("Serving {0}", url);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(state => HttpRuntime.ProcessRequest(new WorkerRequest(context)));
            }
        }
    }

    /// <summary>A request of the listener as ASP.NET reads it (method, path, query, headers, body) and its response as
    /// ASP.NET sends it (status, headers, body); SharePoint's virtual directories map to the hive's folders.</summary>
    class WorkerRequest : SimpleWorkerRequest
    {
        private static readonly string[][] VirtualDirectories =
        {
            new[] { "/_layouts/15", "TEMPLATE/LAYOUTS" },
            new[] { "/_controltemplates/15", "TEMPLATE/CONTROLTEMPLATES" },
            new[] { "/_vti_bin", "ISAPI" },
            // The master page gallery's uncustomized files, which SharePoint serves from the hive.
            new[] { "/_catalogs/masterpage", "TEMPLATE/GLOBAL" }
        };

        private readonly HttpListenerContext context;
        private readonly string filePath;
        private readonly string pathInfo;
        private readonly byte[] body;
        private readonly MemoryStream response = new MemoryStream();

        public WorkerRequest(HttpListenerContext context) : base("", "", TextWriter.Null)
        {
            this.context = context;
            // A web's URL is its home page; a page or service URL may go on with path info, as page methods do.
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            Match page = Regex.Match(path.EndsWith("/") ? path + "default.aspx" : path, @"^(.*?\.(?:aspx|ashx|asmx|svc|axd))(/.*)?$", RegexOptions.IgnoreCase);
            filePath = page.Success ? page.Groups[1].Value : path;
            pathInfo = page.Success ? page.Groups[2].Value : "";
            var input = new MemoryStream();
            context.Request.InputStream.CopyTo(input);
            body = input.ToArray();
        }

        public override string GetUriPath() { return filePath + pathInfo; }

        public override string GetFilePath() { return filePath; }

        public override string GetPathInfo() { return pathInfo; }

        public override string GetRawUrl() { return context.Request.RawUrl; }

        public override string GetQueryString() { return context.Request.Url.Query.TrimStart('?'); }

        public override string GetHttpVerbName() { return context.Request.HttpMethod; }

        public override string GetHttpVersion() { return "HTTP/" + context.Request.ProtocolVersion; }

        public override string GetServerName() { return context.Request.Url.Host; }

        public override string GetLocalAddress() { return context.Request.LocalEndPoint.Address.ToString(); }

        public override int GetLocalPort() { return context.Request.LocalEndPoint.Port; }

        public override string GetRemoteAddress() { return context.Request.RemoteEndPoint.Address.ToString(); }

        public override int GetRemotePort() { return context.Request.RemoteEndPoint.Port; }

        public override string GetKnownRequestHeader(int index) { return context.Request.Headers[GetKnownRequestHeaderName(index)]; }

        public override string GetUnknownRequestHeader(string name) { return context.Request.Headers[name]; }

        public override string[][] GetUnknownRequestHeaders()
        {
            return context.Request.Headers.AllKeys.Where(name => GetKnownRequestHeaderIndex(name) < 0)
                .Select(name => new[] { name, context.Request.Headers[name] }).ToArray();
        }

        public override byte[] GetPreloadedEntityBody() { return body; }

        public override int GetPreloadedEntityBodyLength() { return body.Length; }

        public override int GetTotalEntityBodyLength() { return body.Length; }

        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        public override string MapPath(string virtualPath)
        {
            foreach (string[] directory in VirtualDirectories)
                if (virtualPath.Equals(directory[0], StringComparison.OrdinalIgnoreCase) || virtualPath.StartsWith(directory[0] + "/", StringComparison.OrdinalIgnoreCase))
                    return Path.Combine(HttpRuntime.AppDomainAppPath, directory[1] + virtualPath.Substring(directory[0].Length));
            return base.MapPath(virtualPath);
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            context.Response.StatusCode = statusCode;
            context.Response.StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
        }

        /// <summary>The listener sets the framing headers itself.</summary>
        public override void SendUnknownResponseHeader(string name, string value)
        {
            if (!new[] { "Content-Length", "Transfer-Encoding", "Connection", "Keep-Alive" }.Contains(name, StringComparer.OrdinalIgnoreCase))
                context.Response.AppendHeader(name, value);
        }

        public override void SendResponseFromMemory(byte[] data, int length) { response.Write(data, 0, length); }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (FileStream file = File.OpenRead(filename))
            {
                file.Position = offset;
                byte[] data = new byte[length < 0 ? file.Length - offset : length];
                SendResponseFromMemory(data, file.Read(data, 0, data.Length));
            }
        }

        public override void FlushResponse(bool finalFlush)
        {
        }

        public override void EndOfRequest()
        {
            context.Response.ContentLength64 = response.Length;
            response.WriteTo(context.Response.OutputStream);
            context.Response.Close();
        }
    }
}
