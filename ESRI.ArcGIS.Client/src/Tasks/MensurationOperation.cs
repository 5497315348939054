/*
 * Lists the internal measurement operations with fixed integer codes, each 3D variant numbered
 * right after its planar counterpart.
 */
using System.Windows;

namespace ESRI.ArcGIS.Client.Tasks
{
	internal enum MensurationOperation
	{
		AreaAndPerimeter = 0,
		AreaAndPerimeter3D = 1,
		Centroid = 2,
		Centroid3D = 3,
		DistanceAndAngle = 4,
		DistanceAndAngle3D = 5,
		HeightFromBaseAndTop = 6,
		HeightFromBaseAndTopShadow = 7,
		HeightFromTopAndTopShadow = 8,
		Point = 9,
		Point3D = 10,
	}
}
