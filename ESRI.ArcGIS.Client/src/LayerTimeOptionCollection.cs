using System.Collections.Generic;
using ESRI.ArcGIS.Client.Tasks;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Represents a collection of time options for layers.
    /// </summary>
    public sealed class LayerTimeOptionCollection : List<TimeOption>
    {
    }
}
