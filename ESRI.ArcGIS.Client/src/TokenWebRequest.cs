using System;
using System.Net;
using System.Linq;
using System.Collections.Generic;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Implements a request to generate a token and provides methods for asynchronously generating a token
    /// </summary>
    /// <remarks>
    /// Token can have several uses.  For example, if the service that the user is using is a secure service,
    /// then the token needs to be included with the end of secure service request (e.g: 
    /// http://localhost/ArcGIS/rest/services/Cities/MapServer/?token=token_string). Similarly, tokens 
    /// can be used to access notification service. A token can only be used to access secure 
    /// services that are under the same site. 
    /// </remarks>
    internal class TokenWebRequest 
    {
        #region Public Properties
        /// <summary>
        /// Gets or sets the UserName for authentication
        /// </summary>
        public string UserName
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Password for authentication
        /// </summary>
        public string Password
        {
            get;
            set;
        }
        
        /// <summary>
        /// Gets or sets the Url used in the request
        /// </summary>
        public string TokenSource
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the Url used to get the token if a proxy is used
        /// </summary>
        public string ProxyUrl
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the referer the token is bound to
        /// </summary>
        public string Referer
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the credentials used in the request
        /// </summary>
        internal ICredentials Credentials
        { 
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the expiration of the token in minutes
        /// </summary>
        public int Expiration
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the Token string
        /// </summary>
        public string Token
        {
            get;
            private set;
        }

        /// <summary>
        /// Time (in milliseconds since unix epoch) when a token will expire based on client time
        /// zone. Check out <see cref="JSONExtensions.GetMilliseconds"/> and <see cref="JSONExtensions.FromJSTimeToDateTimeUtc"/> as well.
        /// </summary>
        public long ExpirationDateInMilliseconds
        {
            get;
            private set;
        }
        
        #endregion
        #region Methods
        /// <summary>
        /// Asynchronously generates a token
        /// </summary>
        /// <param name="userState">An user-supplied state</param>
        public void RequestTokenAsync(object userState = null)
        {
            // Detaches and cancels any earlier request first, so a stale response cannot raise
            // RequestTokenCompleted for this call.
            ResetWebRequest();
            // Missing input is reported through the event, synchronously and in place of a thrown
            // exception.
            Exception paratemerCheckExpection = CheckParameters(UserName, Password, TokenSource);
            if (paratemerCheckExpection != null)
            {
                // Raise RequestTokenCompleted with error result
                OnRequestTokenCompleted(null, 0, paratemerCheckExpection, userState);
            }
            else
            {
                PrepareWebRequest();
                _webRequest.Completed += new EventHandler<WebRequest.RequestEventArgs>(WebRequest_Completed);
                // set up a callback to resend the async request with the same state and credentials
                _retryCallback = () => _webRequest.BeginRequest(userState, Credentials);
                _webRequest.BeginRequest(userState, Credentials);
            }
        }
        #endregion

        #region Private Properties
        /// <summary>
        /// Gets or sets webRequest instance.
        /// </summary>
        /// <value>WebRequest instance.</value>
        private WebRequest _webRequest;

        /// <summary>
        /// A callback method to retry the web request, needed if the request was sent without a
        /// client/referer parameter and failed, so it is sent again with client/requestIp.
        /// </summary>
        private System.Action _retryCallback;
        #endregion

        #region Private Methods
        /// <summary>
        /// Prepares request parameters and creates a WebRequest object
        /// </summary>
        private void PrepareWebRequest()
        {
            // The request is always sent as a POST, because credentials are among the parameters.
            var parameters = new Dictionary<string, string>
            {
                { "f", "json" },
                { "username", UserName },
                { "password", Password },
                { "request", "getToken" }
            };

            if (!string.IsNullOrEmpty(Referer))
            {
                // client + referer for generateToken endpoints, otherwise a referer based client id
                if( this.TokenSource.IndexOf("generateToken", StringComparison.OrdinalIgnoreCase) > 0 )
                {
                    parameters.Add("client", "referer");
                    parameters.Add("referer", Referer);
                }
                else
                {
                    parameters.Add("clientid", "ref." + this.Referer);
                }
            }

            // Zero or a negative value leaves the parameter out, so the server chooses the
            // lifetime.
            if (Expiration > 0)
            {
                parameters.Add("expiration", Expiration.ToString());
            }

            _webRequest = new WebRequest { 
                ForcePost = true, 
                Url = TokenSource, 
                Parameters = parameters, 
                ProxyUrl = ProxyUrl 
            };
        }

        /// <summary>
        /// Handles the Completed event of the WebRequest control
        /// </summary>        
        private void WebRequest_Completed(object sender, WebRequest.RequestEventArgs e)
        {
            // A cancelled request or an empty result raises no event; the request is only reset.
            if (e.Error != null)
            {
                OnRequestTokenCompleted(null, 0, e.Error, e.UserState);
            }
            else if (!e.Cancelled && !string.IsNullOrEmpty(e.Result))
            {
                Exception ex = ParseResult(e.Result);

                // Retry using IP instead of client/ref
                if (ex != null && !_webRequest.Parameters.ContainsKey("client") && !_webRequest.Parameters.ContainsKey("clientid"))
                {
                    _webRequest.Parameters.Add("client", "requestip");
                    _retryCallback();
                    return;
                }
                else
                {
                    // The token is passed only on success. On failure, the Token property keeps
                    // its previous value.
                    OnRequestTokenCompleted(ex == null?Token:null, ExpirationDateInMilliseconds, ex, e.UserState);
                }
            }
            ResetWebRequest();
        }

        /// <summary>
        /// Parse request result
        /// </summary>
        /// <param name="result">The request result string</param>
        /// <returns>The exception if any</returns>
        private Exception ParseResult(string result)
        {
            var jss = new JavaScriptSerializer();
            // A response that is not a JSON object leaves resultObj null and produces an exception
            // with an empty message.
            var resultObj = jss.DeserializeObject(result) as IDictionary<string, object>;
            Exception ex = null;

            if (resultObj != null && resultObj.ContainsKey("token"))
            {
                Token = resultObj["token"].ToString();
                long expire = 0;
                if (resultObj.ContainsKey("expires"))
                {
                    // An expires value that cannot be parsed becomes 0.
                    long.TryParse(resultObj["expires"].ToString(), out expire);
                }
                ExpirationDateInMilliseconds = expire;
            }
            else
            {
                // Message order: error.message with the first string in details appended directly,
                // with no separator. Otherwise the first string in messages is used, or an empty
                // message if neither is present.
                string err = string.Empty;
                if (resultObj != null)
                {
                    if (resultObj.ContainsKey("error"))
                    {
                        var errorObj = resultObj["error"] as IDictionary<string, object>;
                        if (errorObj != null)
                        {
                            if (errorObj.ContainsKey("message"))
                            {
                                err = errorObj["message"].ToString();
                            }
                            if (errorObj.ContainsKey("details"))
                            {
                                var details = errorObj["details"];
                                if (details is System.Collections.IEnumerable)
                                {
                                    // Display the first errors message in the details
                                    err += (details as System.Collections.IEnumerable).OfType<string>().FirstOrDefault();
                                }
                            }
                        }
                    }
                    // Accomodate server style 200 response errors
                    else if (resultObj.ContainsKey("messages"))
                    {
                        var messages = resultObj["messages"];
                        if (messages is System.Collections.IEnumerable)
                        {
                            // Display the first errors message in the details
                            err = (messages as System.Collections.IEnumerable).OfType<string>().FirstOrDefault();
                        }
                    }
                }
                ex = new Exception(err);
            }
            return ex;
        }

        /// <summary>
        /// Resets the webrequest instance
        /// </summary>
        private void ResetWebRequest()
        {
            if (_webRequest != null)
            {
                // A new delegate instance still detaches the handler, because delegates compare
                // equal by target and method.
                _webRequest.Completed -= new EventHandler<WebRequest.RequestEventArgs>(WebRequest_Completed);
                if (_webRequest.IsBusy)
                {
                    _webRequest.CancelAsync();
                }
                _webRequest = null;
            }
        }

        /// <summary>
        /// Checks for proper values in parameters
        /// </summary>
        /// <param name="userName">UserName</param>
        /// <param name="password">Password</param>
        /// <param name="tokenSource">TokenSource</param>
        /// <returns>An ArgumentNullException if the value is null</returns>
        private static Exception CheckParameters(string userName, string password, string tokenSource)
        {
            // Only the first missing value is reported, checked in the order UserName, Password,
            // TokenSource.
            Exception toReturn = null;
            if (string.IsNullOrEmpty(userName))
            {
                toReturn = new ArgumentNullException("UserName", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            }
            else if (string.IsNullOrEmpty(password))
            {
                toReturn = new ArgumentNullException("Password", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            }
            else if (string.IsNullOrEmpty(tokenSource))
            {
                toReturn = new ArgumentNullException("TokenSource", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            }
            return toReturn;
        }
        #endregion

        #region RequestTokenCompleted Event
        /// <summary>
        /// Event that fires that notifies the client application that the server has returned the result of a token request
        /// </summary>
        public event EventHandler<RequestTokenCompletedEventArgs> RequestTokenCompleted;

        /// <summary>
        /// Raises the <see cref="RequestTokenCompleted" /> event when a token request is completed
        /// </summary>
        /// <param name="token">Token result</param>
        /// <param name="expirationDateInMilliseconds">The expiration time for this token</param>
        /// <param name="error">Error result</param>
        /// <param name="userState">User state</param>
        private void OnRequestTokenCompleted(string token, long expirationDateInMilliseconds, Exception error, object userState)
        {
            // Copies the handler first, so an unsubscribe between the null check and the call
            // cannot leave it null.
            EventHandler<RequestTokenCompletedEventArgs> handler = this.RequestTokenCompleted;
            if (handler != null)
                handler(this, new RequestTokenCompletedEventArgs(token,expirationDateInMilliseconds ,error, userState));
        }

        /// <summary>
        /// Arguments for <see cref="RequestTokenCompleted"/> event
        /// </summary>
        public sealed class RequestTokenCompletedEventArgs : EventArgs
        {
            internal RequestTokenCompletedEventArgs(string token, long expire, Exception error, object userState)
            {
                Token = token;
                Error = error;
                UserState = userState;
                Expire = expire;
            }

            /// <summary>
            /// Gets the token returned by the token request
            /// </summary>
            public string Token
            {
                get;
                private set;
            }


            /// <summary>
            /// Gets the expiration time of this token in milliseconds since unix epoch
            /// </summary>
            public long Expire
            {
                get;
                private set;
            }

            /// <summary>
            /// Gets the error returned by the token request
            /// </summary>
            public Exception Error
            {
                get;
                private set;
            }

            /// <summary>
            /// Gets the user state passed to <see cref="TokenWebRequest.RequestTokenAsync"/>
            /// </summary>
            public object UserState
            {
                get;
                private set;
            }
        }
        #endregion
    }
}
