using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Projects the geometries of graphics into another spatial reference, for a graphics layer
    /// whose graphics are not in the map's spatial reference.
    /// </summary>
    public interface IProjectionService
    {
        /// <summary>
        /// Gets whether a projection is running; a new one may start only when it is false.
        /// </summary>
        bool IsBusy { get; }

        /// <summary>
        /// Starts projecting the graphics' geometries into the spatial reference.
        /// </summary>
        void ProjectAsync(IEnumerable<Graphic> graphics, SpatialReference outSpatialReference);

        /// <summary>
        /// Occurs when a projection completes, with the projected graphics in the order given.
        /// </summary>
        event EventHandler<GraphicsEventArgs> ProjectCompleted;
    }
}
