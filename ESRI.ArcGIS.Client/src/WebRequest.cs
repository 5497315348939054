using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Sends a request to a REST endpoint: GET with the parameters in the query, or POST with them
    /// in the body when ForcePost is set or the address would be too long. Every request is made
    /// with System.Net.WebRequest.Create, so the prefixes registered there apply.
    /// </summary>
    internal class WebRequest
    {
        #region Fields
        /// <summary>
        /// A GET address longer than this is sent as POST, because servers and proxies limit the
        /// length of an address.
        /// </summary>
        private const int MaxUrlLength = 2048;

        /// <summary>
        /// The running request, null when idle. CancelAsync clears it, so a request that completes
        /// and is no longer this one was cancelled.
        /// </summary>
        private System.Net.WebRequest request;
        #endregion

        #region Public Properties
        /// <summary>
        /// Gets or sets the address of the endpoint. It may already carry a query.
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// Gets or sets the proxy the request goes through, as "{ProxyUrl}?{Url}".
        /// </summary>
        public string ProxyUrl { get; set; }

        /// <summary>
        /// Gets or sets the parameters sent in the query, or in the body of a POST.
        /// </summary>
        public IDictionary<string, string> Parameters { get; set; }

        /// <summary>
        /// Gets or sets the parameters of an upload: a Stream value is sent as a file, any other
        /// value as text.
        /// </summary>
        public IDictionary<string, object> ObjectParameters { get; set; }

        /// <summary>
        /// Gets or sets whether the request is sent as POST whatever its length.
        /// </summary>
        public bool ForcePost { get; set; }

        /// <summary>
        /// Gets whether an asynchronous request or upload is running.
        /// </summary>
        public bool IsBusy
        {
            get { return request != null; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Sends the request and waits for the reply. Transport errors are thrown.
        /// </summary>
        public string Request(ICredentials credentials)
        {
            byte[] body;
            System.Net.WebRequest req = CreateRequest(credentials, out body);
            if (body != null)
            {
                using (Stream stream = req.GetRequestStream())
                    stream.Write(body, 0, body.Length);
            }
            using (WebResponse response = req.GetResponse())
                return ReadString(response);
        }

        /// <summary>
        /// Sends the request; Completed gets the reply as Result.
        /// </summary>
        public void BeginRequest(ICredentials credentials)
        {
            BeginRequest(null, credentials);
        }

        /// <summary>
        /// Sends the request; Completed gets the reply as Result and userState as UserState.
        /// </summary>
        public void BeginRequest(object userState, ICredentials credentials)
        {
            Begin(userState, credentials, response => new RequestEventArgs(userState, ReadString(response)));
        }

        /// <summary>
        /// Sends the request; Completed gets the reply's bytes as ResultStream, for images and tiles.
        /// </summary>
        public void BeginDownload(object userState, ICredentials credentials)
        {
            Begin(userState, credentials, response =>
            {
                MemoryStream resultStream = new MemoryStream();
                using (Stream stream = response.GetResponseStream())
                    stream.CopyTo(resultStream);
                resultStream.Position = 0;
                return new RequestEventArgs(userState, resultStream);
            });
        }

        /// <summary>
        /// Posts ObjectParameters to Url as multipart/form-data. Each Stream value is sent from its
        /// start as a file, named by the next entry of fileNames, in pieces of partSize bytes;
        /// onProgress gets the bytes of that stream sent and its length after each piece. onCompleted
        /// gets the reply or the error. After a cancel, through the token or CancelAsync,
        /// onCompleted is not called: the result is discarded.
        /// </summary>
        public void Upload(IList<string> fileNames, CancellationToken cancellationToken, int partSize, Action<string, Exception> onCompleted, Action<long, long> onProgress, ICredentials credentials)
        {
            string boundary = string.Format("---------------------------{0}", DateTime.Now.Ticks);
            System.Net.WebRequest req = System.Net.WebRequest.Create(ProxyEncodeUrlAsUri(Url, ProxyUrl));
            req.Credentials = credentials;
            req.Method = "POST";
            req.ContentType = "multipart/form-data; boundary=" + boundary;

            AsyncOperation operation = AsyncOperationManager.CreateOperation(null);
            CancellationTokenRegistration registration = new CancellationTokenRegistration();
            Send(req,
                body => WriteMultipart(body, boundary, fileNames, cancellationToken, partSize,
                    (sent, total) => operation.Post(state => onProgress(sent, total), null)),
                ReadString,
                (result, error) => operation.PostOperationCompleted(state =>
                {
                    registration.Dispose();
                    if (request == req)
                    {
                        request = null;
                        onCompleted(result, error);
                    }
                }, null));
            registration = cancellationToken.Register(CancelAsync);
        }

        /// <summary>
        /// Stops the running request. Completed is raised with Cancelled set and no error.
        /// </summary>
        public void CancelAsync()
        {
            System.Net.WebRequest req = request;
            if (req != null)
            {
                request = null;
                req.Abort();
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Creates the request for Url and Parameters; body is the form to post, or null for a GET.
        /// </summary>
        private System.Net.WebRequest CreateRequest(ICredentials credentials, out byte[] body)
        {
            string query = GetUrlEncodedQueryString(Parameters);
            bool post = ForcePost || CreateUrl(Url, query, ProxyUrl).Length > MaxUrlLength;

            System.Net.WebRequest req = System.Net.WebRequest.Create(GetRequestUri(Url, ProxyUrl, Parameters, post));
            req.Credentials = credentials;
            body = null;
            if (post)
            {
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                body = Encoding.UTF8.GetBytes(query);
            }
            return req;
        }

        /// <summary>
        /// Sends the request and raises Completed on the caller's synchronization context.
        /// </summary>
        private void Begin(object userState, ICredentials credentials, Func<WebResponse, RequestEventArgs> read)
        {
            byte[] body;
            System.Net.WebRequest req = CreateRequest(credentials, out body);
            AsyncOperation operation = AsyncOperationManager.CreateOperation(userState);
            Send(req, body == null ? null : (Action<Stream>)(stream => stream.Write(body, 0, body.Length)), read,
                (args, error) => operation.PostOperationCompleted(state =>
                {
                    if (request != req)
                    {
                        args = new RequestEventArgs(userState);
                    }
                    else
                    {
                        request = null;
                        if (error != null)
                            args = new RequestEventArgs(userState, error);
                    }
                    EventHandler<RequestEventArgs> handler = Completed;
                    if (handler != null)
                        handler(this, args);
                }, null));
        }

        /// <summary>
        /// Writes the body, if any, then reads the reply, all asynchronously; done gets what read
        /// returned, or the error, on a worker thread.
        /// </summary>
        private void Send<T>(System.Net.WebRequest req, Action<Stream> writeBody, Func<WebResponse, T> read, Action<T, Exception> done)
        {
            request = req;
            AsyncCallback getResponse = ar =>
            {
                T result = default(T);
                Exception error = null;
                try
                {
                    using (WebResponse response = req.EndGetResponse(ar))
                        result = read(response);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                done(result, error);
            };

            if (writeBody == null)
            {
                req.BeginGetResponse(getResponse, null);
                return;
            }
            req.BeginGetRequestStream(ar =>
            {
                try
                {
                    using (Stream stream = req.EndGetRequestStream(ar))
                        writeBody(stream);
                    req.BeginGetResponse(getResponse, null);
                }
                catch (Exception ex)
                {
                    done(default(T), ex);
                }
            }, null);
        }

        private void WriteMultipart(Stream body, string boundary, IList<string> fileNames, CancellationToken cancellationToken, int partSize, Action<long, long> onProgress)
        {
            int fileIndex = 0;
            foreach (KeyValuePair<string, object> parameter in ObjectParameters)
            {
                Stream stream = parameter.Value as Stream;
                if (stream == null)
                {
                    Write(body, "--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", boundary, parameter.Key, parameter.Value);
                    continue;
                }

                string fileName = fileNames[fileIndex++];
                Write(body, "--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n", boundary, parameter.Key, fileName, GetContentType(fileName));
                byte[] buffer = new byte[partSize];
                long sent = 0;
                int read;
                stream.Position = 0;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    body.Write(buffer, 0, read);
                    sent += read;
                    onProgress(sent, stream.Length);
                }
                Write(body, "\r\n");
            }
            Write(body, "--{0}--\r\n", boundary);
        }

        private static void Write(Stream body, string format, params object[] args)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(string.Format(format, args));
            body.Write(bytes, 0, bytes.Length);
        }

        private static string ReadString(WebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
        #endregion

        #region Static Methods
        /// <summary>
        /// Appends the query to the url, after "?" or, when the url has a query already, "&amp;",
        /// then puts it behind the proxy, if any.
        /// </summary>
        public static string CreateUrl(string url, string query, string proxyUrl = null)
        {
            if (!string.IsNullOrEmpty(query))
                url = string.Format(url.Contains("?") ? "{0}&{1}" : "{0}?{1}", url, query);
            return ProxyEncodeUrlAsString(url, proxyUrl);
        }

        /// <summary>
        /// A WebClient, for callers that download with it.
        /// </summary>
        public static WebClient CreateWebClient()
        {
            return new WebClient();
        }

        /// <summary>
        /// The MIME type of a file, from its extension.
        /// </summary>
        public static string GetContentType(string fileName)
        {
            return System.Web.MimeMapping.GetMimeMapping(fileName);
        }

        /// <summary>
        /// The address a request goes to: with the parameters in the query, or for a POST, which
        /// carries them in its body, without them.
        /// </summary>
        public static Uri GetRequestUri(string url, string proxyUrl, IDictionary<string, string> parameters, bool forcePost)
        {
            if (forcePost)
                return ProxyEncodeUrlAsUri(url, proxyUrl);
            return new Uri(CreateUrl(url, GetUrlEncodedQueryString(parameters), proxyUrl));
        }

        /// <summary>
        /// "name=value" pairs joined with "&amp;", both URL-encoded; empty for no parameters.
        /// </summary>
        public static string GetUrlEncodedQueryString(IDictionary<string, string> parameters)
        {
            if (parameters == null)
                return string.Empty;
            return string.Join("&", parameters.Select(p => WebUtility.UrlEncode(p.Key) + "=" + WebUtility.UrlEncode(p.Value)));
        }

        /// <summary>
        /// The url behind the proxy, as "{proxyUrl}?{url}"; the url itself when there is no proxy.
        /// </summary>
        public static string ProxyEncodeUrlAsString(string url, string proxyUrl)
        {
            if (string.IsNullOrEmpty(proxyUrl))
                return url;
            return string.Format("{0}?{1}", proxyUrl, url);
        }

        public static Uri ProxyEncodeUrlAsUri(string url, string proxyUrl)
        {
            return new Uri(ProxyEncodeUrlAsString(url, proxyUrl));
        }
        #endregion

        #region Events
        /// <summary>
        /// Occurs when an asynchronous request completes, fails or is cancelled.
        /// </summary>
        public event EventHandler<RequestEventArgs> Completed;

        /// <summary>
        /// Arguments for the <see cref="Completed"/> event
        /// </summary>
        public sealed class RequestEventArgs : AsyncCompletedEventArgs
        {
            internal RequestEventArgs(object userState, string result)
                : base(null, false, userState)
            {
                Result = result;
            }

            internal RequestEventArgs(object userState, Exception error)
                : base(error, false, userState)
            {
            }

            internal RequestEventArgs(object userState, Stream resultStream)
                : base(null, false, userState)
            {
                ResultStream = resultStream;
            }

            /// <summary>
            /// A cancelled request.
            /// </summary>
            internal RequestEventArgs(object userState)
                : base(null, true, userState)
            {
            }

            /// <summary>
            /// Gets the reply of BeginRequest.
            /// </summary>
            public string Result { get; private set; }

            /// <summary>
            /// Gets the reply of BeginDownload.
            /// </summary>
            public Stream ResultStream { get; private set; }
        }
        #endregion
    }
}
