using System;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Implemented by layers, renderers and clusterers that can describe themselves in a legend.
    /// </summary>
    public interface ILegendSupport
    {
        /// <summary>
        /// Builds the legend and hands it to the callback, or the error to the error callback.
        /// </summary>
        void QueryLegendInfos(Action<LayerLegendInfo> callback, Action<Exception> errorCallback);

        /// <summary>
        /// Occurs when something that the legend shows has changed.
        /// </summary>
        event EventHandler<EventArgs> LegendChanged;
    }
}
