using System.Windows;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks.Utils;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Event arguments that are passed with an ImageServiceIdentifyCompleted event.
    /// </summary>
    public sealed class ImageServiceIdentifyEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Gets the results of an Identify operation.
        /// </summary>
        public ImageServiceIdentifyResult Results { get; private set; }

        /// <summary>
        /// Internal so that only the task raises the event with results; userToken is handed to the
        /// base so callers can match the completion to their request.
        /// </summary>
        internal ImageServiceIdentifyEventArgs(ImageServiceIdentifyResult results, object userToken)
            : base(userToken)
        {
            Results = results;
        }
    }
}
