using System.Net;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// A layer that supplies the credentials and authorization header sent with its downloads.
    /// </summary>
    public interface ICredentialsLayer
    {
        /// <summary>
        /// Gets the network credentials; null sends none.
        /// </summary>
        ICredentials Credentials { get; }

        /// <summary>
        /// Gets the value of the Authorization header; null or empty sends none.
        /// </summary>
        string AuthorizationHeader { get; }
    }
}
