using System;
using System.Collections.Generic;
using System.ComponentModel;
using ESRI.ArcGIS.Client.Utils;
using System.Net;
using System.Threading;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Base class for Tasks to inherit from...
    /// </summary>
    public abstract class TaskBase : INotifyPropertyChanged
    {
        #region Fields

        private WebRequest request;

        private ICredentials credentials;

        #endregion

        #region Constructor

        internal TaskBase() : this(null) { }

        internal TaskBase(string url)
        {
            Url = url;
            AutoNormalize = true;

            // One WebRequest is reused for every call on this task, so only one request can be in
            // flight at a time.
            this.request = new WebRequest();
            request.Completed += new EventHandler<WebRequest.RequestEventArgs>(request_Completed);
        }

        #endregion
        
        #region Public Properties

        public ICredentials Credentials
        {
            get { return credentials; }
            set { if (credentials != value) { credentials = value; OnPropertyChanged("Credentials"); } }
        }

        /// <summary>
        /// Gets the URL that should be used to call the task against.
        /// This is the URL to the running service.
        /// </summary>
        /// <example>
        /// http://servername/arcgis/rest/services/Locators/Geocode/GeocodeServer
        /// </example>
        public string Url { get; set; }

        /// <summary>
        /// The proxyURL
        /// </summary>
        public string ProxyURL { get; set; }

        /// <summary>
        /// Indicates whether or not the input geometry should be normalized if the input geometry
        /// is in a map that spans multiple copies of the world (e.g. Mercator basemap).
        /// </summary>
        /// <value>The default value is true, to automatically normalize the geometry's x coordinate
        /// if necessary. This is the common usage pattern for web-based ArcGIS applications.</value>
        public bool AutoNormalize
        {
            get;
            set;
        }

        /// <summary>
        /// When true a time stamp will be sent to the back-end to bypass server caching
        /// </summary>
        public bool DisableClientCaching
        {
            get;
            set;
        }

        /// <summary>
        /// The token used for authorization with the services endpoint.
        /// </summary>
        public string Token
        {
            get;
            set;
        }

        /// <summary>
        /// Gets a value indicating whether the Task is currently busy doing something asynchronously.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is busy; otherwise, <c>false</c>.
        /// </value>
        public virtual bool IsBusy
        {
            get { return request.IsBusy; }
        }

         /// <summary>
        /// Cancels the currently pending asynchronous execution for a task (if there is any).
        /// </summary>
        public virtual void CancelAsync()
        {
            if (IsBusy)
            {
                request.CancelAsync();
            }
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Base configurations for a query to be performed.
        /// </summary>
        /// <param name="parameters">Dictionary of parameters</param>
        private void AppendBaseQueryParameters(Dictionary<string, string> parameters)
        {
            // Add throws ArgumentException if the caller's dictionary already holds "f", "_ts" or
            // "token", or if the same dictionary is passed through here twice. The caller's
            // dictionary is modified in place.
            parameters.Add("f", "json");

            if (DisableClientCaching)
            {
                // Ticks change on every call, so each request address differs and no cached
                // response matches it.
                parameters.Add("_ts", DateTime.Now.Ticks.ToString());
            }

            // A null or empty token sends no token parameter at all.
            if (!string.IsNullOrEmpty(Token))
            {
                parameters.Add("token", Token);
            }
        }

        /// <summary>
        /// Same rules as the string version, for the object-valued parameters used by uploads.
        /// </summary>
        private void AppendBaseQueryParameters(Dictionary<string, object> parameters)
        {
            parameters.Add("f", "json");

            if (DisableClientCaching)
            {
                parameters.Add("_ts", DateTime.Now.Ticks.ToString());
            }

            if (!string.IsNullOrEmpty(Token))
            {
                parameters.Add("token", Token);
            }
        }


        /// <summary>
        /// Check to see if the given RequestEventArgs are a ServiceError, if so fire the
        /// Failed Action.
        /// </summary>
        /// <param name="e">RequestEventArgs</param>
        /// <returns>true if ServiceError, false if no Error</returns>
        internal bool CheckForServiceError(WebRequest.RequestEventArgs e, object originalToken)
        {
            // Returns true after raising Failed, so the caller can skip its normal result
            // handling. originalToken is passed through to the event args unchanged.
            var serviceError = ServiceException.CreateFromJSON(e.Result);
            if (serviceError != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(serviceError, originalToken));
                return true;
            }
            return false;
        }
        #endregion

        #region Events

        /// <summary>
        /// Occurs when a call to Execute fails.
        /// </summary>
        public event EventHandler<TaskFailedEventArgs> Failed;

        internal void OnTaskFailed(TaskFailedEventArgs args)
        {
            if (Failed != null)
            {
                Failed(this, args);
            }
        }

        #endregion

        #region IPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion

        #region Request Methods

        /// <summary>
        /// Builds the address only and sends nothing, so it does not check IsBusy.
        /// </summary>
        internal Uri GetRequestUri(string url, Dictionary<string, string> parameters)
        {
            if (parameters == null)
                parameters = new Dictionary<string, string>();
            AppendBaseQueryParameters(parameters);

            return WebRequest.GetRequestUri(url, ProxyURL, parameters, false);
        }

        /// <summary>
        /// Always sends as POST. The credentials argument is used here, not the Credentials
        /// property.
        /// </summary>
        internal void UploadRequest(string url, Dictionary<string, object> parameters, IList<string> fileNames, System.Threading.CancellationToken cancellationToken, int partSize, Action<string, Exception> onCompleted, Action<long, long> onProgress, ICredentials credentials = null)
        {
            if (parameters == null)
                parameters = new Dictionary<string, object>();
            AppendBaseQueryParameters(parameters);

            this.request.Url = url;
            this.request.ObjectParameters = parameters;
            this.request.ProxyUrl = ProxyURL;
            this.request.ForcePost = true;

            request.Upload(fileNames, cancellationToken, partSize, onCompleted, onProgress, credentials);
        }

        internal void SubmitRequest(string url, Dictionary<string, string> parameters, EventHandler<WebRequest.RequestEventArgs> onCompleted, object state, bool forcePost)
        {
            // Checked before the shared request's fields are overwritten, so a running call keeps
            // its settings.
            if (IsBusy)
            {
                throw new NotSupportedException(ESRI.ArcGIS.Client.Properties.Resources.TaskBase_ConcurrencyNotSupported);
            }

            if (parameters == null)
                parameters = new Dictionary<string, string>();
            AppendBaseQueryParameters(parameters);

            this.request.Url = url;
            this.request.Parameters = parameters;
            this.request.ProxyUrl = ProxyURL;
            this.request.ForcePost = forcePost;
            // request_Completed reads this array by position (0 is the state, 1 is the handler),
            // so the order must stay the same.
            this.request.BeginRequest(new object[] { state, onCompleted }, Credentials);
        }

        /// <summary>
        /// Sends as GET unless the request decides otherwise.
        /// </summary>
        internal void SubmitRequest(string url, Dictionary<string, string> parameters, EventHandler<WebRequest.RequestEventArgs> onCompleted, object state)
        {
            SubmitRequest(url, parameters, onCompleted, state, false);
        }

        internal string Request(string url, Dictionary<string, string> parameters = null, bool forcePost = false)
        {
            if (IsBusy)
            {
                throw new NotSupportedException(ESRI.ArcGIS.Client.Properties.Resources.TaskBase_ConcurrencyNotSupported);
            }

            if (parameters == null)
                parameters = new Dictionary<string, string>();
            AppendBaseQueryParameters(parameters);

            this.request.Url = url;
            this.request.Parameters = parameters;
            this.request.ProxyUrl = ProxyURL;
            this.request.ForcePost = forcePost;
            // Synchronous. A service error in the JSON reply is thrown as ServiceException rather
            // than returned as text.
            string r = this.request.Request(Credentials);
            ServiceException se = ServiceException.CreateFromJSON(r);
            if (se != null)
            {
                throw se;
            }
            return r;
        }
        #endregion

        #region Web Request Event Handlers

        private void request_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            // A cancelled request's result is discarded.
            if (e.Cancelled)
                return;
            // Assumes UserState is the two-element array built by SubmitRequest.
            object[] data = (object[])e.UserState;
            EventHandler<WebRequest.RequestEventArgs> onComplete = data[1] as EventHandler<WebRequest.RequestEventArgs>;
            if (onComplete != null)
            {
                // The handler gets new args carrying the caller's own state instead of the
                // internal array.
                if (e.Error != null)
                {
                    onComplete(this, new WebRequest.RequestEventArgs(data[0], e.Error));
                }
                else
                {
                    onComplete(this, new WebRequest.RequestEventArgs(data[0], e.Result));
                }
            }
        }

        #endregion
    }
}
