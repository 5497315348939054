using System.ComponentModel;
using ESRI.ArcGIS.Client.Symbols;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Renders time-aware observations: each observation with <see cref="ObservationRenderer"/>,
    /// aged by <see cref="SymbolAger"/> within the layer's time interval; the latest observation
    /// of each track with <see cref="LatestObservationRenderer"/>; and the line joining a track's
    /// observations with <see cref="TrackRenderer"/>.
    /// </summary>
    public class TemporalRenderer : ITemporalRenderer, INotifyPropertyChanged
    {
        /// <summary>
        /// Gets or sets the renderer of the observations.
        /// </summary>
        public IRenderer ObservationRenderer
        {
            get { return observationRenderer; }
            set { if (observationRenderer != value) { observationRenderer = value; OnPropertyChanged("ObservationRenderer"); } }
        }
        private IRenderer observationRenderer;

        /// <summary>
        /// Gets or sets the renderer of each track's latest observation; null draws it as the others.
        /// </summary>
        public IRenderer LatestObservationRenderer
        {
            get { return latestObservationRenderer; }
            set { if (latestObservationRenderer != value) { latestObservationRenderer = value; OnPropertyChanged("LatestObservationRenderer"); } }
        }
        private IRenderer latestObservationRenderer;

        /// <summary>
        /// Gets or sets the renderer of the track lines; null draws no tracks. Each track line
        /// carries its track's identifier under <see cref="TrackIdField"/>.
        /// </summary>
        public IRenderer TrackRenderer
        {
            get { return trackRenderer; }
            set { if (trackRenderer != value) { trackRenderer = value; OnPropertyChanged("TrackRenderer"); } }
        }
        private IRenderer trackRenderer;

        /// <summary>
        /// Gets or sets the attribute that identifies the track of an observation. When null, a
        /// feature layer's own track field is used.
        /// </summary>
        public string TrackIdField
        {
            get { return trackIdField; }
            set { if (trackIdField != value) { trackIdField = value; OnPropertyChanged("TrackIdField"); } }
        }
        private string trackIdField;

        /// <summary>
        /// Gets or sets what changes an observation's symbol with its age, such as a
        /// <see cref="TimeClassBreaksAger"/> or a <see cref="RampInterpolator"/>; null leaves the
        /// symbols as they are.
        /// </summary>
        public ISymbolInterpolator SymbolAger
        {
            get { return symbolAger; }
            set { if (symbolAger != value) { symbolAger = value; OnPropertyChanged("SymbolAger"); } }
        }
        private ISymbolInterpolator symbolAger;

        /// <summary>
        /// Gets the observation's symbol. With a <see cref="SymbolAger"/>, a graphic with a time
        /// extent in a layer with a time interval gets its symbol aged: the ager is given the
        /// interval's end (the present of the interval) as start value, its start as end value,
        /// and the end of the graphic's time extent as value, all as ticks.
        /// </summary>
        /// <param name="graphic">The observation.</param>
        public Symbol GetSymbol(Graphic graphic)
        {
            Symbol symbol = ObservationRenderer != null ? ObservationRenderer.GetSymbol(graphic) : null;
            if (SymbolAger == null || symbol == null || graphic == null || graphic.TimeExtent == null)
                return symbol;
            ITimeAwareLayer layer = graphic.Layer as ITimeAwareLayer;
            TimeExtent interval = layer != null ? layer.TimeInterval : null;
            if (interval == null)
                return symbol;
            return SymbolAger.GetInterpolatedSymbol(symbol, graphic, interval.End.Ticks, interval.Start.Ticks, graphic.TimeExtent.End.Ticks);
        }

        /// <summary>
        /// Gets the observation's value of the track field, or null when it has none.
        /// </summary>
        /// <param name="graphic">An observation.</param>
        /// <param name="layer">The layer holding the observation.</param>
        public object GetTrackID(Graphic graphic, GraphicsLayer layer)
        {
            string field = TrackIdField;
            FeatureLayer featureLayer = layer as FeatureLayer;
            if (string.IsNullOrEmpty(field) && featureLayer != null && featureLayer.LayerInfo != null && featureLayer.LayerInfo.TimeInfo != null)
                field = featureLayer.LayerInfo.TimeInfo.TrackIdField;
            if (string.IsNullOrEmpty(field) || graphic == null || !graphic.Attributes.ContainsKey(field))
                return null;
            return graphic.Attributes[field];
        }

        /// <summary>
        /// Occurs when a property changes; the layer then draws again.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
