/*
 * Clears the selection on each layer in Layers when Map is set. A feature layer in selection-only
 * mode loses all of its graphics. Any other layer keeps its graphics, but each one is deselected.
 * Layers must be non-null whenever Map is set, or the loop throws.
 */
using System.Collections.Generic;

namespace ESRI.ArcGIS.Client.FeatureService.Editing
{
    internal sealed class ClearSelection
    {
        public Map Map { get; set; }
        public void Invoke()
        {
            if (Map is not null)
            {
                foreach (GraphicsLayer gLayer in Layers)
                {
                    if (gLayer is not null)
                    {
                        if (gLayer is FeatureLayer)
                        {
                            FeatureLayer featureLayer = gLayer as FeatureLayer;
                            if (featureLayer.Mode == FeatureLayer.QueryMode.SelectionOnly)
                            {
                                // Walks backwards so that removing a graphic never shifts the
                                // indices still to be visited.
                                for (int i = featureLayer.Graphics.Count - 1; i >= 0; i--)
                                {
                                    Graphic graphic = featureLayer.Graphics[i];
                                    graphic.SetValue(FeatureLayer.EditorIgnoreProperty, true);
                                    featureLayer.Graphics.Remove(graphic);
                                }
                                // Skips the deselect loop, since this layer now has no graphics
                                // left.
                                continue;
                            }
                        }
                        foreach (Graphic g in gLayer.Graphics)
                        {
                            g.Selected = false;
                        }
                    }
                }
            }
        }
        public IList<GraphicsLayer> Layers { get; set; }
    }
}
