using ESRI.ArcGIS.Client.Symbols;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Derives a symbol for a value from a template symbol, such as the symbol of an observation
    /// of a given age.
    /// </summary>
    public interface ISymbolInterpolator
    {
        /// <summary>
        /// Returns the symbol for the value, given the range from startValue to endValue.
        /// </summary>
        /// <param name="symbol">The template symbol.</param>
        /// <param name="graphic">The graphic the symbol is for.</param>
        /// <param name="startValue">The start of the range.</param>
        /// <param name="endValue">The end of the range.</param>
        /// <param name="value">The graphic's value.</param>
        Symbol GetInterpolatedSymbol(Symbol symbol, Graphic graphic, double startValue, double endValue, double value);
    }
}
