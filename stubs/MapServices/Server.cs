// Stand-in for the outside servers the project calls (ArcGIS Server's REST services, an ArcGIS portal,
// the geo-enrichment service and Bing Maps' SOAP services): an HTTP server on 127.0.0.1 whose answers
// are computed from each request and from the data files in MapServicesData. One port speaks plain
// HTTP and, for the portal's token endpoints that the code reaches over https, TLS.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace MapServices
{
    /// <summary>One request as the services read it.</summary>
    public sealed class Request
    {
        public string Method, Scheme, Host, Path, ContentType, Body;

        /// <summary>The query's, the form body's and the multipart body's fields.</summary>
        public NameValueCollection Parameters = new NameValueCollection();

        /// <summary>The multipart body's file fields: field name to the file's name.</summary>
        public Dictionary<string, string> FileNames = new Dictionary<string, string>();

        /// <summary>scheme://host:port of the server as the client addressed it.</summary>
        public string BaseUrl { get { return Scheme + "://" + Host; } }
    }

    /// <summary>The answer: a status, a content type and a body.</summary>
    public sealed class Reply
    {
        public int Status = 200;
        public string ContentType = "application/json; charset=utf-8";
        public string Body;
    }

    public sealed partial class Server : IDisposable
    {
        public const int DefaultPort = 8765;

        readonly TcpListener listener;
        readonly X509Certificate2 certificate;

        /// <summary>http://127.0.0.1:PORT/</summary>
        public readonly string Url;

        /// <summary>Each request answered, in order.</summary>
        public readonly List<Request> Requests = new List<Request>();

        /// <summary>Where each request's method and URL are written, if anywhere.</summary>
        public TextWriter Log;

        /// <summary>Listens on 127.0.0.1 at the port, or at a free one for 0.</summary>
        public Server(int port)
        {
            // CodeBase, not Location: a test runner may run a shadow copy of this assembly.
            string folder = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Server).Assembly.CodeBase).LocalPath), "MapServicesData");
            LoadData(folder);
            certificate = new X509Certificate2(File.ReadAllBytes(Path.Combine(folder, "portal.pfx")), "");
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Url = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)listener.LocalEndpoint).Port);
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (Exception) { return; }
                    Task.Run(() => Serve(client));
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }

        /// <summary>One exchange per connection; a TLS handshake's first byte (22) tells https from http.</summary>
        void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var first = new byte[1];
                    if (client.Client.Receive(first, SocketFlags.Peek) == 0)
                        return;
                    Stream stream = client.GetStream();
                    string scheme = "http";
                    if (first[0] == 22)
                    {
                        var tls = new SslStream(stream);
                        tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                        stream = tls;
                        scheme = "https";
                    }
                    Request request = Read(stream, scheme);
                    if (Log != null)
                        Log.WriteLine("{0} {1}{2}", request.Method, request.BaseUrl, request.Path);
                    Reply reply;
                    try { reply = Answer(request); }
                    catch (Exception e) { reply = new Reply { Status = 500, ContentType = "text/plain", Body = e.ToString() }; }
                    lock (Requests)
                        Requests.Add(request);
                    byte[] body = Encoding.UTF8.GetBytes(reply.Body);
                    // As ArcGIS Server does, any origin's pages may read the answers (the hosted page asks the locator).
                    byte[] head = Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0} {1}\r\nContent-Type: {2}\r\nContent-Length: {3}\r\nAccess-Control-Allow-Origin: *\r\nConnection: close\r\n\r\n",
                        reply.Status, ((HttpStatusCode)reply.Status).ToString(), reply.ContentType, body.Length));
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                    stream.Flush();
                }
            }
            catch (Exception e)
            {
                // A client that drops the connection ends only its own exchange.
                if (Log != null)
                    Log.WriteLine(e.Message);
            }
        }

        static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b < 0)
                    throw new IOException("The request ended inside its head.");
                if (b != '\r')
                    line.Append((char)b);
            }
            return line.ToString();
        }

        static byte[] ReadBytes(Stream stream, int length)
        {
            var bytes = new byte[length];
            for (int read = 0, n; read < length; read += n)
                if ((n = stream.Read(bytes, read, length - read)) <= 0)
                    throw new IOException("The request ended inside its body.");
            return bytes;
        }

        /// <summary>The request line, the headers and the body (by Content-Length or chunked); absolute URIs,
        /// as a client sends to its web proxy, are taken whole.</summary>
        static Request Read(Stream stream, string scheme)
        {
            string[] requestLine = ReadLine(stream).Split(' ');
            var headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            for (string line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
            {
                int colon = line.IndexOf(':');
                headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            if (string.Equals(headers["Expect"], "100-continue", StringComparison.OrdinalIgnoreCase))
            {
                byte[] proceed = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                stream.Write(proceed, 0, proceed.Length);
            }
            var body = new MemoryStream();
            if (string.Equals(headers["Transfer-Encoding"], "chunked", StringComparison.OrdinalIgnoreCase))
            {
                for (int size; (size = Convert.ToInt32(ReadLine(stream).Split(';')[0], 16)) > 0; ReadLine(stream))
                    body.Write(ReadBytes(stream, size), 0, size);
                ReadLine(stream);
            }
            else if (headers["Content-Length"] != null)
            {
                byte[] bytes = ReadBytes(stream, int.Parse(headers["Content-Length"]));
                body.Write(bytes, 0, bytes.Length);
            }

            Uri uri = requestLine[1].StartsWith("/") ? new Uri(scheme + "://" + headers["Host"] + requestLine[1]) : new Uri(requestLine[1]);
            var request = new Request
            {
                Method = requestLine[0],
                Scheme = uri.Scheme,
                Host = uri.Authority,
                Path = Uri.UnescapeDataString(uri.AbsolutePath),
                ContentType = headers["Content-Type"] ?? "",
                Body = Encoding.UTF8.GetString(body.ToArray()),
            };
            request.Parameters.Add(HttpUtility.ParseQueryString(uri.Query));
            if (request.ContentType.StartsWith("application/x-www-form-urlencoded"))
                request.Parameters.Add(HttpUtility.ParseQueryString(request.Body));
            Match boundary = Regex.Match(request.ContentType, "multipart/form-data;.*boundary=\"?([^\";]+)");
            if (boundary.Success)
            {
                foreach (string part in request.Body.Split(new[] { "--" + boundary.Groups[1].Value }, StringSplitOptions.None))
                {
                    int split = part.IndexOf("\r\n\r\n");
                    Match name = Regex.Match(split < 0 ? "" : part.Substring(0, split), "name=\"([^\"]+)\"(?:; filename=\"([^\"]*)\")?");
                    if (!name.Success)
                        continue;
                    string value = part.Substring(split + 4);
                    request.Parameters.Add(name.Groups[1].Value, value.EndsWith("\r\n") ? value.Substring(0, value.Length - 2) : value);
                    if (name.Groups[2].Success)
                        request.FileNames[name.Groups[1].Value] = name.Groups[2].Value;
                }
            }
            return request;
        }

        /// <summary>Bing's SOAP services by their content type, the portal by its /sharing/ path, the rest by the
        /// ArcGIS REST layout: /arcgis/rest/info, /arcgis/tokens/ and /arcgis/rest/services/NAME/TYPE/....</summary>
        Reply Answer(Request r)
        {
            if (r.ContentType.StartsWith("text/xml"))
                return Bing(r);
            string token = r.Parameters["token"];
            if (!string.IsNullOrEmpty(token) && !r.Path.StartsWith("/sharing/") && !IsValid(token))
                return Error(498, "Invalid token.");
            if (r.Path.StartsWith("/sharing/"))
                return Portal(r);
            if (r.Path == "/arcgis/rest/info")
                return Json(new { currentVersion = 10.51, authInfo = new { isTokenBasedSecurity = true, tokenServicesUrl = r.BaseUrl + "/arcgis/tokens/" } });
            if (r.Path.StartsWith("/arcgis/tokens/"))
                return GenerateToken(r);
            Match service = Regex.Match(r.Path, "^/arcgis/rest/services/(?:[^/]+/)*?[^/]+/(GeocodeServer|MapServer|GPServer|ImageServer|GeoenrichmentServer)(/.*)?$");
            if (!service.Success)
                return Error(404, "Service not found.");
            string[] rest = service.Groups[2].Value.Trim('/').Split('/');
            if (rest[0] == "uploads")
                return Uploads(r, rest);
            switch (service.Groups[1].Value)
            {
                case "GeocodeServer":
                    return Geocode(r, rest[0]);
                case "MapServer":
                    if (rest.Length == 1 && rest[0] == "0")
                        return Layer();
                    return rest.Length == 2 && rest[0] == "0" && rest[1] == "query" ? Query(r) : Error(400, "Invalid URL", r.Path);
                case "GPServer":
                    return Geoprocess(r, rest);
                case "ImageServer":
                    return Image(r, rest[0]);
                default:
                    return service.Groups[2].Value == "/Geoenrichment/Enrich" ? Enrich(r) : Error(400, "Invalid URL", r.Path);
            }
        }
    }
}
