using System.Windows;
using System.Windows.Controls;
using ESRI.ArcGIS.Client.Tasks;
namespace ESRI.ArcGIS.Client.Tasks
{
	/// <summary>
	/// Specifies the order for features that are sorted.
	/// </summary>
	public enum SortOrder
	{
		/// <summary>
		/// Sort ascending.
		/// </summary>
		Ascending,
		/// <summary>
		/// Sort descending.
		/// </summary>
		Descending
	}
}
