using ESRI.ArcGIS.Client.Symbols;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Chooses the symbol that draws each graphic of a layer.
    /// </summary>
    public interface IRenderer
    {
        /// <summary>
        /// Gets the symbol that draws the graphic, or null when the renderer has none for it.
        /// </summary>
        /// <param name="graphic">The graphic about to be drawn.</param>
        Symbol GetSymbol(Graphic graphic);
    }
}
