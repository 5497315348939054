using System.Collections.Generic;
using ESRI.ArcGIS.Client.Symbols;

namespace ESRI.ArcGIS.Client.Graphics
{
    /// <summary>
    /// The data context of a graphic's element: its symbol's template binds to Symbol.X and
    /// Attributes[X] through it.
    /// </summary>
    internal sealed class DataBinding
    {
        /// <summary>
        /// Gets or sets the attributes of the graphic.
        /// </summary>
        public IDictionary<string, object> Attributes { get; set; }

        /// <summary>
        /// Gets or sets the symbol the graphic is drawn with.
        /// </summary>
        public Symbol Symbol { get; set; }

        /// <summary>
        /// Gets or sets the time extent of the graphic.
        /// </summary>
        public TimeExtent TimeExtent { get; set; }
    }
}
