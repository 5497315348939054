using System.Collections.Generic;
using System.Linq;

namespace ESRI.ArcGIS.Client.FeatureService.Editing
{
    /// <summary>
    /// Removes the selected graphics from each layer. A feature layer records each removal as a
    /// delete to send to its service, so only the graphics it allows to delete are removed there.
    /// </summary>
    internal sealed class DeleteSelected
    {
        public Map Map { get; set; }
        public void Invoke()
        {
            if (Map is not null)
            {
                // Layers must be set whenever Map is set, because a null Layers throws here.
                foreach (GraphicsLayer gLayer in Layers)
                {
                    if (gLayer is not null)
                    {
                        FeatureLayer featureLayer = gLayer as FeatureLayer;
                        // The selection is copied first, since each removal changes it.
                        foreach (Graphic graphic in gLayer.SelectedGraphics.ToList())
                        {
                            if (featureLayer is null || featureLayer.IsDeleteAllowed(graphic))
                                gLayer.Graphics.Remove(graphic);
                        }
                    }
                }
            }
        }
        public IList<GraphicsLayer> Layers { get; set; }
    }
}
