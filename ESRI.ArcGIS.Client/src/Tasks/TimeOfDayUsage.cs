using System.Windows;
using System.Windows.Controls;

namespace ESRI.ArcGIS.Client.Tasks
{
	/// <summary>
	/// Indicates whether a date field contains a time.
	/// </summary>
	public enum TimeOfDayUsage
	{
		/// <summary>
		/// The time portion of the date field will be combined with 
		/// the StartTime.
		/// </summary>
		UseAsStartTime,

		/// <summary>
		/// The time portion of the date field will be combined with 
		/// the EndTime.
		/// </summary>
		UseAsEndTime
	}
}
