using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using ESRI.ArcGIS.Client.Services;
using ESRI.ArcGIS.Client.Tasks;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Manages the available tokens to make calls on secure services.
    /// Manages the creation of tokens.
    /// </summary>
    /// <remarks>
    /// Manages the number of requests for generating new tokens and
    /// also checks if any tokens already exists for the specific resource url.
    /// </remarks>
    public sealed class IdentityManager
    {
        /// <summary>
        /// Instance wide support for accessing server resources.
        /// </summary>
        private static readonly IdentityManager SingleInstance = new IdentityManager();

        /// <summary>
        /// A collection of the <see cref="ServerInfo"/> objects representing the server information
        /// available to a specific request.
        /// </summary>
        private readonly List<ServerInfo> _serverInfos = new List<ServerInfo>();

        /// <summary>
        /// A collection of the <see cref="Credential"/> objects representing all current credentials.
        /// </summary>
        private readonly List<Credential> _credentials = new List<Credential>();

        /// <summary>
        /// Queued <see cref="SignInTask"/> instances to process.
        /// </summary>
        private Queue<SignInTask> _signInQueue = new Queue<SignInTask>();

        /// <summary>
        /// Pointer to the single sign-in task under active execution, or null if nothing is signing in at the moment.
        /// </summary>
        private SignInTask _currentSignInTask;

        /// <summary>
        /// Provides a method for determining appropriate credentioals for use when accessing
        /// information from a server.
        /// </summary>
        private ChallengeDelegate _challengeMethod;

        /// <summary>
        /// Prevents a default instance of the <see cref="IdentityManager"/> class from being created.
        /// </summary>
        private IdentityManager()
        {
        }

        /// <summary>
        /// Gets the current instance of this class.
        /// </summary>
        public static IdentityManager Current
        {
            get { return SingleInstance; }
        }

        /// <summary>
        /// Gets or sets a method that is invoked when a security challenge is encountered.
        /// </summary>
        /// <value>The challenge method.</value>
        public ChallengeDelegate ChallengeMethod
        {
            get { return _challengeMethod; }
            set
            {
                _challengeMethod = value;

                // If the challenge method was reset by a client (e.g. to start over after a failure)
                // then invoke all pending callbacks with null credential
                if (value == null)
                {
                    if (_currentSignInTask != null)
                    {
                        // Cancel and notify whatever task is executing right now
                        _currentSignInTask.Callback(null, null);
                        // The current task is cleared after its callback. A later EndSignIn for
                        // that task is then rejected by the identity check.
                        _currentSignInTask = null;
                    }

                    // and those in the queue
                    while (_signInQueue.Any())
                    {
                        var task = _signInQueue.Dequeue();
                        task.Callback(null, null);
                    }
                }
            }
        }

        /// <summary>
        /// Registers several servers with their own token authority.
        /// </summary>
        /// <param name="serverInfos">The server info collection.</param>
        public void RegisterServers(IEnumerable<ServerInfo> serverInfos)
        {
            foreach (var info in serverInfos)
                RegisterServer(info);
        }

        /// <summary>
        /// Registers the server so that for secure requests no additional lookup needs to be made. 
        /// </summary>
        /// <param name="serverInfo">The server to register.</param>
        /// <remarks>
        /// Note that if the server has not been registered, you will still be able to access secure information. 
        /// Registering a server can provide better performance since it removes the need to determine where to obtain
        /// a token for secure information. You don't need to register both the REST endpoint server as well as the token
        /// server during the registration.
        /// </remarks>
        private void RegisterServer(ServerInfo serverInfo)
        {
            if (serverInfo == null)
                return;

            // If there is a server registered and the token source is empty, update with the supplied one
            var server = _serverInfos.Where(inf => AreEquals(inf.ServerUrl, serverInfo.ServerUrl)).FirstOrDefault();
            if (server == null)
                _serverInfos.Add(serverInfo);
            else
                server.TokenServiceUrl = serverInfo.TokenServiceUrl;
        }

        /// <summary>
        /// Gets or sets the validity interval (in minutes) for the token.
        /// </summary>
        public int TokenValidity { get; set; }

        /// <summary>
        /// Asynchronously generate a credential for use to access secure information.
        /// </summary>
        /// <param name="url">The url to a secure resource for which you need to create a credential.</param>
        /// <param name="userName">The user name.</param>
        /// <param name="password">The password.</param>
        /// <param name="callback">A method to call when the process has completed.</param>
        /// <param name="generateTokenOptions">Additional options for creating a Token. This argument is optional.</param>
        /// <example>
        /// <code lang="C#"><![CDATA[
        /// void MakeAuthenticatedRequest(string username, string password)
        /// {
        ///     // Attempt to create a credential and pass that credential to the next request as an argument
        ///     IdentityManager.Current.GenerateCredentialAsync(_SecureUrl, username, password, (crd, error) =>
        ///         {
        ///             if(crd != null)
        ///                 MakeRequest(crd);
        ///         });            
        ///}
        ///private void MakeRequest(IdentityManager.Credential crd)
        ///{
        ///    QueryTask qTask = new QueryTask(_SecureUrl);
        ///    Query q = new Query();
        ///  
        ///    qTask.ExecuteCompleted += (o, args) =>
        ///        {
        ///            _Graphics = args.FeatureSet.Features;
        ///        };
        ///    qTask.GetCredentialCompleted += (o, args) =>
        ///        {
        ///            // If the service has provided an error message, display it.
        ///            if (args.Error != null)
        ///                MessageBox.Show(args.Error.ToString());
        ///        };
        ///    qTask.GetCredential += (sender, e) =>
        ///        {
        ///            e.Credential = crd;
        ///            e.Cancel = false;
        ///        };
        ///    qTask.ExecuteAsync(q);
        ///}
        /// ]]></code>
        /// </example>
        public void GenerateCredentialAsync(string url, string userName, string password, CredentialCompleteHandler callback, GenerateTokenOptions generateTokenOptions = null)
        {
            if (callback == null) throw new ArgumentNullException("callback", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (string.IsNullOrEmpty(url)) throw new ArgumentNullException("url", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (string.IsNullOrEmpty(userName)) throw new ArgumentNullException("userName", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (string.IsNullOrEmpty(password)) throw new ArgumentNullException("password", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);

            // Apply the token generation referer if we're not overriding the parameter with something else
            if (TokenGenerationReferer != null)
            {
                // An explicitly given Referer is kept; the global referer only fills a missing
                // one. When no options were passed, a new options object is created.
                if (generateTokenOptions == null || generateTokenOptions.Referer == null)
                {
                    if (generateTokenOptions == null)
                        generateTokenOptions = new GenerateTokenOptions();
                    generateTokenOptions.Referer = TokenGenerationReferer;
                }
            }

            var crd = new Credential
            {
                Url = url,
                UserName = userName,
                Password = password,
                GenerateTokenOptions = generateTokenOptions
            };

            crd.GenerateTokenAsync(callback);
        }

        /// <summary>
        /// Asynchronously gets a credential from the list of available credentials.
        /// </summary>
        /// <param name="url">The url for which you want to validate the credentials.</param>
        /// <param name="retry">True to retry, false otherwise.</param>
        /// <param name="callback">The method to call when the process has completed.</param>
        /// <param name="generateTokenOptions">Additional options for creating a Token. This argument is optional.</param>
        public void GetCredentialAsync(string url, bool retry, CredentialCompleteHandler callback, GenerateTokenOptions generateTokenOptions = null)
        {
            if (string.IsNullOrEmpty(url)) throw new ArgumentNullException("url", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            url = SanitizeUrl(url);

            Credential crd = FindCredentialInternal(url, retry);
            if (crd != null)
            {
                callback(crd, null);
                return;
            }

            ServerInfo info = FindServerInfo(url);

            // If no ServerInfo registered, check at well-known token end points and fall back on just ArcGIS end point
            if (info == null)
            {
                CreateServerInfoAsync(url, serverInfo =>
                    {
                        // At this point credentials might have become valid via short-circuit challenge proxy
                        var c = FindCredentialInternal(url, retry);
                        if (c != null)
                        {
                            callback(c, null);
                            return;
                        }

                        CreateSignInTask(serverInfo, url, callback, generateTokenOptions);
                    },
                    generateTokenOptions, false);

                return;
            }

            CreateSignInTask(info, url, callback, generateTokenOptions);
        }

        /// <summary>
        /// Creates a task and starts a sign-in process. If the <see cref="IdentityManager"/> is busy,
        /// the task is queued and pended until current task completes.
        /// </summary>
        private void CreateSignInTask(ServerInfo serverInfo, string url, CredentialCompleteHandler callback, GenerateTokenOptions generateTokenOptions)
        {
            if (serverInfo == null)
            {
                callback(null, new Exception("Unknown resource - could not find token service endpoint."));
                return;
            }

            var task = new SignInTask(serverInfo, url, callback, generateTokenOptions);

            // If someone else is signing in at the moment, queue up the task and wait for the execution to complete
            if (IsBusy)
            {
                _signInQueue.Enqueue(task);
                return;
            }

            DoSignIn(task);
        }


        /// <summary>
        /// Attempts to find a matching credential represented by a url and user name.
        /// </summary>
        /// <param name="url">The url to the resource you would like to access.</param>
        /// <param name="userName">The user name associated with the url. This could
        /// be null if there are multiple matches.</param>
        /// <returns>A <see cref="Credential"/> object if a match was found, null otherwise.</returns>
        /// <remarks>
        /// If a credential with a user name is not supplied, the first default credential will be applied.
        /// </remarks>
        public Credential FindCredential(string url, string userName = null)
        {
            Credential crd;

            url = SanitizeUrl(url);

            // First try to find by URI
            ServerInfo info = FindServerInfo(url);
            if (info == null)
                return null;

            Credential[] crds = _credentials.Where(crd1 => info.CanBeUsed(crd1.Url)).ToArray();

            // No matching credential found for this particular server request; see if there is a shared token source we can use
            if (!crds.Any())
            {
                var sameDomainInfos = _serverInfos.Where(info1 => info1.TokenServiceUrl == info.TokenServiceUrl && !ReferenceEquals(info1, info));
                crds = sameDomainInfos.SelectMany(info1 => _credentials.Where(crd1 => info1.CanBeUsed(crd1.Url))).ToArray();
            }

            if (string.IsNullOrEmpty(userName))
                // Find the first credential that matches the url
                crd = crds.Where(crd1 => crd1.ContainsService(url)).FirstOrDefault() ??
                    crds.FirstOrDefault();
            else
                // If there are multiple user names match the url then match the credential with the user name
                crd = crds.Where(crd1 => userName == crd1.UserName).FirstOrDefault();

            return crd;
        }

        /// <summary>
        /// Sets the token for subsequent requests.
        /// </summary>
        /// <param name="url">The url.</param>
        /// <param name="token">The token used to set the credential.</param>
        /// <param name="userName">The user name.</param>
        /// <example>
        /// <code lang="C#"><![CDATA[
        ///  // Set a security token for an item.
        ///  void SetToken(string currentToken, string user)
        ///  {
        ///     IdentityManager.Current.SetToken(_SecureUrl, currentToken, user);
        ///  }
        /// ]]></code>
        /// </example>
        public void SetToken(string url, string token, string userName = null)
        {
            if (String.IsNullOrEmpty(url))
                throw new ArgumentNullException("url", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);

            if (string.IsNullOrEmpty(token))
            {
                ResetToken(url, userName);
                return;
            }

            ServerInfo info = FindServerInfo(url);

            // If no ServerInfo has been registered, try to guess the API endpoints
            if (info == null)
            {
                CreateServerInfoAsync(url, serverInfo => SetTokenInternal(serverInfo, url, token, userName), null, alwaysCreate: true);
                return;
            }

            SetTokenInternal(info, url, token, userName);
        }

        /// <summary>
        /// Loops until no match is left, because FindCredential returns only one credential per
        /// call.
        /// </summary>
        private void ResetToken(string url, string userName = null)
        {
            Credential crd;
            while ((crd = FindCredential(url, userName)) != null)
            {
                crd.AutoRefresh = false;
                _credentials.Remove(crd);
            }
        }

        /// <summary>
        /// A token set by hand replaces the existing one. Expiry and auto refresh are turned off
        /// because the token's lifetime is not known.
        /// </summary>
        private void SetTokenInternal(ServerInfo info, string url, string token, string userName = null)
        {
            if (info == null)
                return;

            Credential crd = FindCredential(url, userName);
            if (crd != null)
            {
                crd.AutoRefresh = false;
                crd.ExpirationDate = null;
                crd.Token = token;
            }
            else
            {
                // Create a credential object for the token and the resource
                crd = new Credential
                {
                    Url = url,
                    UserName = userName,
                    Token = token
                };
                crd.AddService(url);
                _credentials.Add(crd);
            }
        }

        /// <summary>
        /// Finds the <see cref="ServerInfo"/> being tracked that represents security characteristics of
        /// a request made to the server.
        /// </summary>
        /// <param name="url">The URL.</param>
        /// <returns>A <see cref="ServerInfo"/> object if found, null otherwise.</returns>
        /// <example>
        /// <code lang="C#"><![CDATA[
        /// // Get the location of the security token for the url
        /// IdentityManager.ServerInfo info = IdentityManager.Current.FindServerInfo(_SecureUrl);
        /// ]]></code>
        /// </example>
        public ServerInfo FindServerInfo(string url)
        {
            url = SanitizeUrl(url);
            return _serverInfos.Where(info => info.CanBeUsed(url)).FirstOrDefault();
        }

        /// <summary>
        /// Gets a collection of server information objects managed by the Identity Manager.
        /// </summary>
        public IEnumerable<ServerInfo> ServerInfos
        {
            // A copy is returned, so callers can't change the internal list.
            get { return _serverInfos.ToList(); }
        }

        /// <summary>
        /// Gets a collection of credential objects managed by the Identity Manager.
        /// </summary>
        public IEnumerable<Credential> Credentials
        {
            get { return _credentials.ToList(); }
        }

        /// <summary>
        /// Provides an optional referer for a generate token request. Does not affect actual service requests
        /// subesquently made using the token. This referer is used only if not already specified programatically
        /// using GenerateTokenOptions.Referer property.
        /// </summary>
        /// <value>The token generation referer.</value>
        public string TokenGenerationReferer { get; set; }

        internal bool Enabled
        {
            get { return ChallengeMethod != null; }
        }

        internal bool IsBusy
        {
            get { return _currentSignInTask != null; }
        }

        internal bool IsPublicUrl(string url)
        {
            // IndexOf must be greater than zero, so a match at the very start of the url does not
            // count.
            return PublicUrls.Any(u => url.IndexOf(u, StringComparison.OrdinalIgnoreCase) > 0) || IsTokenEndPoint(url);
        }

        private bool IsTokenEndPoint(string url)
        {
            return _serverInfos.Any(info => info.TokenServiceUrl == url);
        }

        /// <summary>
        /// With retry set, the cached credential is treated as rejected for this url. The url is
        /// unbound from it, and the credential is dropped once it serves nothing, so a new sign-in
        /// follows. Without retry, the url is bound to it for later lookups.
        /// </summary>
        private Credential FindCredentialInternal(string url, bool retry)
        {
            var crd = FindCredential(url);

            if (crd == null) return null;

            if (retry)
            {
                crd.RemoveService(url);
                if (!crd.HasService())
                {
                    // The refresh timer is stopped before removal so a discarded credential does
                    // not keep renewing itself.
                    crd.AutoRefresh = false;
                    _credentials.Remove(crd);
                }

                return null;
            }

            crd.AddService(url);

            return crd;
        }

        /// <summary>
        /// Marks the task as current before the challenge is raised. A challenge that completes
        /// synchronously then still passes the identity check in EndSignIn.
        /// </summary>
        private void DoSignIn(SignInTask signInTask)
        {
            _currentSignInTask = signInTask;
            if (ChallengeMethod != null)
                ChallengeMethod(signInTask.Url, (crd, exc) => EndSignIn(signInTask, crd, exc), signInTask.GenerateTokenOptions);
            else
                EndSignIn(signInTask, null, new Exception("The challenge method has not been set."));
        }

        /// <summary>
        /// Only the task that is currently active may finish. A late completion from a task that
        /// was cancelled when ChallengeMethod was cleared is ignored here.
        /// </summary>
        private void EndSignIn(SignInTask signInTask, Credential crd, Exception error)
        {
            if (signInTask != _currentSignInTask)
                return;

            if (crd != null)
            {
                // We got a new credential; bind some service url's to it so that it is searchable
                string url = signInTask.Url;
                crd.AddService(url);
                crd.AutoRefresh = true;

                // Might have been added already if RefreshToken updated shared *Duplicate* credentials
                if (!_credentials.Contains(crd))
                    _credentials.Add(crd);
            }

            signInTask.Callback(crd, error);

            // Queued tasks with the same ServerUrl get this credential without another prompt. The
            // queue is rebuilt without them so they are not run again later.
            if (crd != null)
            {
                // If there were tasks for the same server info, notify them as they apparently shared the same Token Service
                var pendingTasksForSameServer = _signInQueue.Where(t => t.ServerInfo.ServerUrl == signInTask.ServerInfo.ServerUrl).ToList();
                if (pendingTasksForSameServer.Any())
                {
                    _signInQueue = new Queue<SignInTask>(_signInQueue.Where(t => t.ServerInfo.ServerUrl != signInTask.ServerInfo.ServerUrl));
                    
                    foreach (var pendingTask in pendingTasksForSameServer)
                    {
                        crd.AddService(pendingTask.Url);
                        pendingTask.Callback(crd, null);
                    }
                }
            }

            // The current task must be cleared before the next one is dequeued, because DoSignIn
            // sets it again and IsBusy depends on it. Tasks therefore run strictly one at a time.
            _currentSignInTask = null;
            if (_signInQueue.Any())
                DoSignIn(_signInQueue.Dequeue());
        }

        internal class SignInTask
        {
            public SignInTask(ServerInfo serverInfo, string url, CredentialCompleteHandler callback, GenerateTokenOptions generateTokenOptions)
            {
                ServerInfo = serverInfo;
                Url = url;
                Callback = callback;
                GenerateTokenOptions = generateTokenOptions;
            }

            public ServerInfo ServerInfo { get; private set; }
            public string Url { get; private set; }
            public CredentialCompleteHandler Callback { get; private set; }
            public GenerateTokenOptions GenerateTokenOptions { get; private set; }
        }

        /// <summary>
        /// Asynchronous response callback method definition.
        /// </summary>
        /// <param name="credential">The credential or null if an error occurred.</param>
        /// <param name="error">The error or null if the operation succeeded.</param>
        public delegate void CredentialCompleteHandler(Credential credential, Exception error);

        /// <summary>
        /// Challenge delegate definition from the application is expected to provide.
        /// </summary>
        /// <param name="url">The url.</param>
        /// <param name="completeHandler">The complete handler.</param>
        /// <param name="generateTokenOptions">The generate token options.</param>
        public delegate void ChallengeDelegate(string url, CredentialCompleteHandler completeHandler, GenerateTokenOptions generateTokenOptions = null);

        /// <summary>
        /// Provides token specific options for advanced token generation.
        /// </summary>
        public class GenerateTokenOptions
        {
            /// <summary>
            /// Gets or sets the proxy URL to use for generation.
            /// </summary>
            public string ProxyUrl { get; set; }
            /// <summary>
            /// Gets or sets the Referer URL either proactively or when challenged by the token service.
            /// </summary>
            public string Referer { get; set; }
            /// <summary>
            /// Contains an error from an web response code attempting to response to a challenge or check tokens.
            /// </summary>
            public ServiceException PreviousError { get; set; }
        }

        /// <summary>
        /// Represents a server
        /// </summary>
        public class ServerInfo
        {
            private readonly IList<Action<ServerInfo>> _callbacks = new List<Action<ServerInfo>>();

            /// <summary>
            /// Gets or sets the URL of the REST server.
            /// </summary>
            public string ServerUrl { get; set; }

            /// <summary>
            /// Gets or sets the URL for the token service.
            /// </summary>
            public string TokenServiceUrl { get; set; }

            /// <summary>
            /// Usable when scheme, host and port match and the url's path lies under the server
            /// path. Both paths get a trailing "/" first, so "/arcgis" does not match "/arcgis2".
            /// </summary>
            internal bool CanBeUsed(string url)
            {
                return HasSameOrigin(ServerUrl, url) && IsSubPath(ServerUrl, url);
            }

            private static bool HasSameOrigin(string url1, string url2)
            {
                var uri1 = new Uri(url1);
                var uri2 = new Uri(url2);

                return (uri1.Scheme == uri2.Scheme) && (uri1.Host == uri2.Host) && (uri1.Port == uri2.Port);
            }

            private static bool IsSubPath(string url1, string url2)
            {
                var uri1 = new Uri(url1);
                var uri2 = new Uri(url2);

                var path1 = uri1.AbsolutePath;
                if (!path1.EndsWith("/"))
                    path1 += "/";

                var path2 = uri2.AbsolutePath;
                if (!path2.EndsWith("/"))
                    path2 += "/";

                return path2.StartsWith(path1);
            }

            private void AddCallback(Action<ServerInfo> callback)
            {
                _callbacks.Add(callback);
            }

            private void CallCallbacks()
            {
                foreach (var callback in _callbacks)
                {
                    callback(this);
                }
                _callbacks.Clear();
            }

            /// <summary>
            /// Returns false only when the url has no "/rest/services" and ignoreRestServicesTest
            /// is false; the caller then moves on to its next way of finding the token service.
            /// When it returns true, the callback is always invoked later, on error as well, with
            /// TokenServiceUrl left at the "/tokens/" default if the response names none.
            /// </summary>
            internal bool GetTokenServiceUrlAsync(string url, Action<ServerInfo> callback, GenerateTokenOptions generateTokenOptions, bool ignoreRestServicesTest)
            {
                var index = url.ToLower().IndexOf(RestServices, StringComparison.OrdinalIgnoreCase);
                string server;

                if (index < 0)
                {
                    if (!ignoreRestServicesTest)
                        return false;      // Cannot use this mechanism to determine where token URL is, skip to the next one

                    server = url;
                }
                else
                    server = url.Substring(0, index);

                // Callbacks are collected on this instance. A second caller that arrives while a
                // request is running only joins the list and does not start another request.
                AddCallback(callback);

                // Already asking for token service URL
                if (_callbacks.Count > 1)
                    return true;

                // Known placement of token service URL
                TokenServiceUrl = server + "/tokens/";

                // Query for token service URL using rest/info invokation. No need to include HttpCSRFToken at this point
                var infoUrl = server + "/rest/info";
                var parameters = new Dictionary<string, string>
                                     {
                                         {"f", "json"}
                                     };
                var request = new WebRequest
                                  {
                                      Url = infoUrl,
                                      ProxyUrl = generateTokenOptions == null ? null : generateTokenOptions.ProxyUrl,
                                      Parameters = parameters
                                  };
                // The default "/tokens/" address is set before the request starts, so a failed or
                // empty response still leaves a usable guess.
                request.Completed += WebRequestCompleted;

                // Finally! Start work
                request.BeginRequest(null);
                return true;
            }

            /// <summary>
            /// Callbacks always run exactly once per request, success or failure, and the list is
            /// then cleared.
            /// </summary>
            private void WebRequestCompleted(object sender, WebRequest.RequestEventArgs e)
            {
                if (e.Error != null)
                {
                    CallCallbacks();
                    return;
                }

                // Check result for tokenServiceUrl
                if (!e.Cancelled && !String.IsNullOrEmpty(e.Result))
                {
                    var serializer = new JavaScriptSerializer();
                    var response = serializer.DeserializeObject(e.Result) as IDictionary<string, object>;

                    if (response != null)
                    {
                        // "rest/info" endpoint
                        if (response.ContainsKey("tokenServiceUrl"))
                            TokenServiceUrl = response["tokenServiceUrl"] as string;
                            // "SecuritySection/default" endpoint
                        else if (response.ContainsKey("authInfo"))
                        {
                            var authInfo = response["authInfo"] as IDictionary<string, object>;
                            if (authInfo != null && authInfo.ContainsKey("tokenServicesUrl"))
                                TokenServiceUrl = authInfo["tokenServicesUrl"] as string;
                            else if (authInfo != null && authInfo.ContainsKey("tokenServiceUrl"))
                                TokenServiceUrl = authInfo["tokenServiceUrl"] as string;
                        }
                    }
                }

                // Call again outside if block to always invoke callbacks
                CallCallbacks();
            }
        }

        /// <summary>
        /// Represents an encrypted or non encrypted token associated with a specific
        /// secure resource. The credential can represent multiple services.
        /// </summary>
        public class Credential : INotifyPropertyChanged
        {
            private readonly DispatcherTimer _timer;
            private readonly TimeSpan _tokenRefreshBuffer = TimeSpan.FromMinutes(2);
            private string _token;
            private readonly IList<string> _services = new List<string>();
            private bool _autoRefresh;

            internal Credential()
            {
                _timer = new DispatcherTimer();
                _timer.Tick += (s, e) => RefreshToken();
            }

            /// <summary>
            /// Gets the name of the user associated with this credential.
            /// </summary>
            public string UserName { get; internal set; }

            /// <summary>
            /// Gets the expiration date for the token associated with this credential.
            /// </summary>
            public DateTime? ExpirationDate { get; internal set; }

            /// <summary>
            /// Gets the URL associated with this credential's token.
            /// </summary>
            public string Url { get; internal set; }

            /// <summary>
            /// Gets or sets the options used when generating the token for this credential.
            /// </summary>
            public GenerateTokenOptions GenerateTokenOptions { get; set; }

            /// <summary>
            /// Gets the token used for accessing services.
            /// </summary>
            public string Token
            {
                get { return _token; }
                internal set
                {
                    if (value != _token)
                    {
                        _token = value;
                        OnPropertyChanged("Token");
                    }
                }
            }

            /// <summary>
            /// Gets or sets a value indicating whether to automatically refresh the token.
            /// </summary>
            public bool AutoRefresh
            {
                get { return _autoRefresh; }
                set
                {
                    if (_autoRefresh != value)
                    {
                        _autoRefresh = value;
                        if (_autoRefresh)
                            StartRefreshTimer();
                        else
                            StopRefreshTimer();
                    }
                }
            }

            /// <summary>
            /// Gets or sets the password associated with the credential. 
            /// </summary>
            internal string Password { get; set; }

            /// <summary>
            /// Refreshes the token value.
            /// </summary>
            /// <param name="userState">Arbitrary user object passed into the Refresh Token method that will 
            /// be available for processing in the RefreshCompleted event handler.</param>
            public void RefreshToken(object userState = null)
            {
                if (Password != null && UserName != null)
                    GenerateTokenAsync((crd, ex) => OnRefreshToken(ex, userState));
                else
                    OnRefreshCompleted(new Exception("Password and UserName are required"), userState);
            }

            private void OnRefreshToken(Exception error, object userState)
            {
                OnRefreshCompleted(error, userState);
            }

            /// <summary>
            /// Occurs when refresh of the token has completed.
            /// </summary>
            public event EventHandler<AsyncCompletedEventArgs> RefreshCompleted;

            private void OnRefreshCompleted(Exception error, object userState)
            {
                if (RefreshCompleted != null)
                    RefreshCompleted(this, new AsyncCompletedEventArgs(error, false, userState));
            }

            /// <summary>
            /// The timer is stopped first so it cannot start a second refresh while a token request
            /// is already in flight.
            /// </summary>
            internal void GenerateTokenAsync(CredentialCompleteHandler callback)
            {
                StopRefreshTimer();
                ServerInfo info = IdentityManager.Current.FindServerInfo(Url);
                if (info == null)
                {
                    CreateServerInfoAsync(Url, serverInfo => RequestTokenAsync(serverInfo, callback),
                        GenerateTokenOptions);
                    return;
                }
                RequestTokenAsync(info, callback);
            }

            private void RequestTokenAsync(ServerInfo serverInfo, CredentialCompleteHandler callback)
            {
                if (serverInfo == null)
                {
                    callback(null, new Exception("Unknown resource - could not find token service endpoint."));
                    return;
                }

                // Source we selected could be overruled if the Response header of the original request returned a new endpoint
                var webRequest = new TokenWebRequest
                                     {
                                         UserName = UserName,
                                         Password = Password,
                                         TokenSource = serverInfo.TokenServiceUrl,
                                         Expiration = IdentityManager.Current.TokenValidity,
                                         ProxyUrl = GenerateTokenOptions == null ? null : GenerateTokenOptions.ProxyUrl,
                                         Referer = GenerateTokenOptions == null ? null : GenerateTokenOptions.Referer
                                     };
                
                webRequest.RequestTokenCompleted += ((s, e) => RequestTokenCompleted(s, e, callback));
                webRequest.RequestTokenAsync(null);
            }

            private void RequestTokenCompleted(object sender, TokenWebRequest.RequestTokenCompletedEventArgs e, CredentialCompleteHandler callback)
            {
                var request = sender as TokenWebRequest;
                if (request == null)
                    return;

                // Expire is in milliseconds since MapService.Epoch; a value of zero or less means
                // no expiry.
                ExpirationDate = e.Expire > 0 ? (DateTime?) (MapService.Epoch + TimeSpan.FromMilliseconds(e.Expire)) : null;
                Token = e.Token;

                if (callback != null)
                {
                    Exception err = e.Error;

                    // restart timer after refresh
                    if (AutoRefresh)
                        StartRefreshTimer();

                    // Token and ExpirationDate are updated even on error. The credential is passed
                    // only on success.
                    callback(err == null ? this : null, err);
                }
            }

            /// <summary>
            /// Fires two minutes before the token expires, but never sooner than two minutes from
            /// now. The interval is capped at Int32.MaxValue ms, since DispatcherTimer rejects
            /// longer intervals. Without an expiry date, no timer starts.
            /// </summary>
            private void StartRefreshTimer()
            {
                StopRefreshTimer();
                if (ExpirationDate != null)
                {
                    // start a timer to refresh
                    TimeSpan interval = ExpirationDate.Value - DateTime.UtcNow - _tokenRefreshBuffer;
                    if (interval <= _tokenRefreshBuffer)
                        interval = _tokenRefreshBuffer;
                    if (interval.TotalMilliseconds > Int32.MaxValue)
                        interval = TimeSpan.FromMilliseconds(Int32.MaxValue);

                    _timer.Interval = interval;
                    _timer.Start();
                }
            }

            private void StopRefreshTimer()
            {
                _timer.Stop();
            }

            internal void AddService(string url)
            {
                string suffix = GetService(url);
                if (suffix != null && !_services.Contains(suffix))
                    _services.Add(suffix);
            }

            internal void RemoveService(string url)
            {
                string suffix = GetService(url);
                if (suffix != null && _services.Contains(suffix))
                    _services.Remove(suffix);
            }

            internal bool ContainsService(string url)
            {
                string suffix = GetService(url);
                return suffix == null || _services.Contains(suffix);
            }

            internal bool HasService()
            {
                return _services.Any();
            }

            /// <summary>
            /// The key is the part after "/rest/services/", cut at the service type, for example
            /// "A/MapServer". A url without that pattern is used whole, except for portal domains,
            /// which give null; ContainsService then counts null as a match.
            /// </summary>
            private static string GetService(string url)
            {
                string suffix = GetSuffix(url);
                if (suffix != url)
                    return suffix;

                return IsPortalDomain(url) ? null : url;
            }

            private static string GetSuffix(string url)
            {
                url = Regex.Replace(url, "http.+/rest/services/?", "", RegexOptions.IgnoreCase);
                url = Regex.Replace(url, "(/(MapServer|GeocodeServer|GPServer|GeometryServer|ImageServer|NAServer|FeatureServer|GeoDataServer|GlobeServer|MobileServer)).*", "$1", RegexOptions.IgnoreCase);
                return url;
            }

            #region INotifyPropertyChanged Members

            /// <summary>
            /// Occurs when a property value changes.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;

            internal void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            #endregion
        }

        private static readonly IEnumerable<KeyValuePair<string, string>> WellKnownTokenEndPoints = new[]
                                                                                                     {
                                                                                                         new KeyValuePair
                                                                                                             <string, string>(
                                                                                                             @"https?://www\.arcgis\.com",
                                                                                                             "https://www.arcgis.com/sharing/generateToken"),
                                                                                                         new KeyValuePair
                                                                                                             <string, string>(
                                                                                                             @"https?://dev\.arcgis\.com",
                                                                                                             "https://dev.arcgis.com/sharing/generateToken"),
                                                                                                         new KeyValuePair
                                                                                                             <string, string>(
                                                                                                             @"https?://.*dev[^.]*\.arcgis\.com",
                                                                                                             "https://devext.arcgis.com/sharing/generateToken"),
                                                                                                         new KeyValuePair
                                                                                                             <string, string>(
                                                                                                             @"https?://.*qa[^.]*\.arcgis\.com",
                                                                                                             "https://qaext.arcgis.com/sharing/generateToken"),
                                                                                                         new KeyValuePair
                                                                                                             <string, string>(
                                                                                                             @"https?://.*.arcgis\.com",
                                                                                                             "https://www.arcgis.com/sharing/generateToken"),
                                                                                                         new KeyValuePair
                                                                                                             <string, string>(
                                                                                                             @"premium\.arcgisonline\.com",
                                                                                                             "https://premium.arcgisonline.com/server/tokens")
                                                                                                     };

        private static readonly IEnumerable<string> PortalDomains = new[]
                                                                    {
                                                                        "arcgis.com"
                                                                    };

        private static readonly IEnumerable<string> PublicUrls = new[]
                                                                 {
                                                                     "/arcgis/tokens",
                                                                     "/sharing/generateToken",
                                                                     "/rest/info"
                                                                 };

        private const string RestServices = @"/rest/services";

        /// <summary>
        /// Strips the query string and whitespace so that token parameters and other arguments do
        /// not change lookup keys.
        /// </summary>
        private static string SanitizeUrl(string url)
        {
            url = url.Trim();
            url = Regex.Replace(url, @"\?.*", "", RegexOptions.IgnoreCase);
            return url;
        }

        private static bool AreEquals(string url1, string url2)
        {
            var uri1 = new Uri(url1);
            var uri2 = new Uri(url2);
            return uri1.Equals(uri2);
        }

        private static string GetServer(string url)
        {
            return GetArcGISInstance(url) ?? GetOrigin(url);
        }

        private static string GetOrigin(string url)
        {
            var uri = new Uri(url);
            return uri.Scheme + Uri.SchemeDelimiter + uri.Host + (uri.Port >= 0 ? ":" + uri.Port : "");
        }

        private static string GetArcGISInstance(string url)
        {
            // An index of zero, where the url starts with "/rest/services", yields null, and the
            // origin is used instead.
            int index = url.IndexOf(RestServices, StringComparison.OrdinalIgnoreCase);
            if (index <= 0)
                return null;

            return url.Substring(0, index);
        }

        /// <summary>
        /// Works out which token service covers a url and registers the result. Order of lookup:
        /// the well-known host patterns first, then a portal domain, then a "rest/info" query
        /// against the server, and last a null callback. The callback may run at once or later,
        /// after the web request finishes.
        /// </summary>
        private static void CreateServerInfoAsync(string url, Action<ServerInfo> callback, GenerateTokenOptions generateTokenOptions, bool alwaysCreate = false)
        {
            var source = WellKnownTokenEndPoints.Where(d => Regex.IsMatch(url, d.Key, RegexOptions.IgnoreCase)).Select(d => d.Value).FirstOrDefault();
            var server = alwaysCreate ? url : GetServer(url);

            // A portal domain that no pattern matched gets its token service under the server url,
            // forced to https.
            if (source == null && IsPortalDomain(url))
                source = server.Replace("http:", "https:") + "/sharing/generateToken";
            else if (source == null &&
                    new ServerInfo {ServerUrl = server}.GetTokenServiceUrlAsync(url, info =>
                                                                                    {
                                                                                        // The server is registered before the caller's
                                                                                        // callback runs, so any lookups the callback makes
                                                                                        // can already find it.
                                                                                        Current.RegisterServer(info);
                                                                                        callback(info);
                                                                                    }, generateTokenOptions,
                                                                                alwaysCreate))
            {
                // GetTokenServiceUrlAsync will register server info on its own and invoke passed method asynchronously
                return;
            }

            // Reached when there is no known pattern, no portal domain, and the rest/info route
            // could not be used because the url has no "/rest/services" and alwaysCreate is false.
            // Callers get null, which they report as an unknown resource.
            if (source == null)
            {
                callback(null);
                return;
            }

            var serverInfo = new ServerInfo {ServerUrl = server, TokenServiceUrl = source};
            Current.RegisterServer(serverInfo);
            callback(serverInfo);
        }

        private static bool IsPortalDomain(string url)
        {
            return PortalDomains.Any(domain => url.IndexOf(domain, StringComparison.OrdinalIgnoreCase) > 0);
        }
    }
}
