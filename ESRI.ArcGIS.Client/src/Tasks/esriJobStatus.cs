using System.Windows;
using System.Windows.Controls;
using ESRI.ArcGIS.Client.Tasks;

namespace ESRI.ArcGIS.Client.Tasks
{
	/// <summary>
	/// Specifies the status of a Geoprocessing task.
	/// </summary>
	public enum esriJobStatus
	{
		/// <summary>
		/// Job was created but not submitted for execution.
		/// </summary>
		esriJobNew = 0,

		/// <summary>
		/// Job was submitted for execution.
		/// </summary>
		esriJobSubmitted,

		/// <summary>
		/// Job is in queue waiting to be executed.
		/// </summary>
		esriJobWaiting,

		/// <summary>
		/// Job is currently executing.
		/// </summary>
		esriJobExecuting,

		/// <summary>
		/// Job completed execution and succeeded.
		/// </summary>
		esriJobSucceeded,

		/// <summary>
		/// Job completed execution and failed.
		/// </summary>
		esriJobFailed,

		/// <summary>
		/// Job did not complete execution within the specified period of time.
		/// </summary>
		esriJobTimedOut,

		/// <summary>
		/// Request to cancel the job was accepted and the job is in the process of being cancelled.
		/// </summary>
		esriJobCancelling,

		/// <summary>
		/// Job was cancelled.
		/// </summary>
		esriJobCancelled,

		/// <summary>
		/// Request to delete the job was accepted and the job is in the process of being deleted.
		/// </summary>
		esriJobDeleting,

		/// <summary>
		/// Job was deleted.
		/// </summary>
		esriJobDeleted
	}
}
