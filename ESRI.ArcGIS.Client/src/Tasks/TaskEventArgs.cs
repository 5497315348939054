using System;
using System.Windows.Controls;
using ESRI.ArcGIS.Client.Tasks;

namespace ESRI.ArcGIS.Client.Tasks
{
	/// <summary>
	/// Provides data for <see cref="ESRI.ArcGIS.Client.Geoprocessor" />
	/// </summary>
	public abstract class TaskEventArgs : EventArgs
	{
        /// <summary>
        /// Initializes a new instance of the <see cref="TaskEventArgs"/> class.
        /// </summary>
        /// <param name="userToken">An optional token object assigned by the original caller
        /// or task (if implemented), and preserved throughout the network request.</param>
        internal TaskEventArgs(object userToken)
        {
            // The token is stored as given, including null, and handed back on the completion
            // event.
            this.UserState = userToken;
        }

        /// <summary>
        /// Gets an optional token assigned by the caller of the original request,
        /// which on this event should have been preserved during the request.
        /// </summary>
        /// <remarks>
        /// For example, if <c>null</c> was specified for the 'userToken'
        /// parameter to a local method, it is also expected to be <c>null</c> on
        /// the event containing the results.
        /// </remarks>
        public object UserState { get; internal set; }

	}

	/// <summary>
	/// Provides data for <see cref="Tasks.GeometryService.ComputeHistogramsCompleted" />
	/// </summary>
    public sealed class ComputeHistogramsEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Only the library creates these arguments, pairing the result with the caller's token.
        /// </summary>
        internal ComputeHistogramsEventArgs(HistogramsResult result, object userToken)
            : base(userToken)
        {
                Result = result;
        }
        /// <summary>
        /// Gets the results of the task.
        /// </summary>
        public HistogramsResult Result { get; internal set; }
	}
}
