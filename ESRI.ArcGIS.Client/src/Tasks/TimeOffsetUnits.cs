using System.Windows;
using System.Windows.Controls;

namespace ESRI.ArcGIS.Client.Tasks
{
	/// <summary>
	/// Specifies a valid time interval unit.
	/// </summary>
	public enum TimeOffsetUnits
	{
		/// <summary>
		/// Members are ordered alphabetically rather than by length, so comparing values does not
		/// compare durations.
		/// </summary>
		Centuries,

		Days,

		Decades,

		Hours,

		Milliseconds,

		Minutes,

		Months,

		Seconds,

		Weeks,

		Years,

		/// <summary>
		/// Unknown is last, not zero, so a default value is Centuries.
		/// </summary>
		Unknown
	}
}
