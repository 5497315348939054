using System.Windows;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// A layer that shows an attribution (such as the service's copyright text); the template is
    /// bound to the layer.
    /// </summary>
    public interface IAttribution
    {
        /// <summary>
        /// Gets the template that displays the attribution.
        /// </summary>
        DataTemplate AttributionTemplate { get; }
    }
}
