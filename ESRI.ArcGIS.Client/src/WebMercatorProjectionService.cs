using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Projection;
using ESRI.ArcGIS.Client.Tasks;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// The projection service a GraphicsLayer uses when none is set: projects on the client
    /// between geographic coordinates (WKID 4326) and Web Mercator, with the math of
    /// <see cref="WebMercator"/>. Each result graphic is a new Graphic holding the projected
    /// geometry, in the order given; a geometry with no spatial reference, or already in the
    /// target one, is handed back as it is, and one that this projection cannot turn into the
    /// target reference comes back with no geometry, so it is not drawn.
    /// </summary>
    internal sealed class WebMercatorProjectionService : IProjectionService
    {
        private readonly WebMercator projection = new WebMercator();

        /// <summary>
        /// Projection runs at once inside ProjectAsync, so the service is never busy between calls.
        /// </summary>
        public bool IsBusy { get; private set; }

        public void ProjectAsync(IEnumerable<Graphic> graphics, SpatialReference outSpatialReference)
        {
            if (graphics == null)
                throw new ArgumentNullException("graphics", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            if (outSpatialReference == null)
                throw new ArgumentNullException("outSpatialReference", Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);

            IsBusy = true;
            var results = new List<Graphic>();
            foreach (Graphic graphic in graphics)
                results.Add(new Graphic { Geometry = Project(graphic.Geometry, outSpatialReference) });
            IsBusy = false;

            var handler = ProjectCompleted;
            if (handler != null)
                handler(this, new GraphicsEventArgs(results, null));
        }

        /// <summary>
        /// Occurs when a projection started by ProjectAsync is done, with one result per graphic.
        /// </summary>
        public event EventHandler<GraphicsEventArgs> ProjectCompleted;

        private Geometry.Geometry Project(Geometry.Geometry geometry, SpatialReference outSpatialReference)
        {
            if (geometry == null)
                return null;
            SpatialReference inSpatialReference = geometry.SpatialReference;
            if (inSpatialReference == null || inSpatialReference.Equals(outSpatialReference))
                return geometry;
            bool toMercator = outSpatialReference.Equals(SpatialReference.WebMercator);
            if (toMercator && inSpatialReference.WKID == 4326)
                return WithReference(projection.FromGeographic(geometry), outSpatialReference);
            if (outSpatialReference.WKID == 4326 && inSpatialReference.Equals(SpatialReference.WebMercator))
                return WithReference(projection.ToGeographic(geometry), outSpatialReference);
            return null;
        }

        /// <summary>
        /// WebMercator tags its output 102100; the map's own reference (which may be 3857) is kept
        /// instead, so the result compares equal to the map's and is not projected again.
        /// </summary>
        private static Geometry.Geometry WithReference(Geometry.Geometry geometry, SpatialReference spatialReference)
        {
            geometry.SpatialReference = spatialReference;
            return geometry;
        }
    }
}
