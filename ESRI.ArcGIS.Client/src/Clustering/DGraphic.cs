using System.Collections.Generic;

namespace ESRI.ArcGIS.Client.Clustering
{
    /// <summary>
    /// Stands in, while clustering, for a graphic that is drawn at another geometry than its own
    /// (its display geometry, projected to the map).
    /// </summary>
    internal class DGraphic : Graphic
    {
        public DGraphic(Graphic owner, global::ESRI.ArcGIS.Client.Geometry.Geometry displayGeometry)
        {
            Owner = owner;
            Geometry = displayGeometry;
        }

        /// <summary>
        /// Gets the graphic this one stands for.
        /// </summary>
        public Graphic Owner { get; private set; }

        /// <summary>
        /// Enumerates the graphics, giving each stand-in's own graphic in its place.
        /// </summary>
        public static IEnumerable<Graphic> GraphicEnumerator(IEnumerable<Graphic> graphics)
        {
            foreach (Graphic graphic in graphics)
                yield return graphic is DGraphic ? ((DGraphic)graphic).Owner : graphic;
        }
    }
}
