namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// A renderer for time-aware graphics: observations are drawn with one renderer, the latest
    /// observation of each track with another, and the lines joining each track's observations
    /// with a third.
    /// </summary>
    public interface ITemporalRenderer : IRenderer
    {
        /// <summary>
        /// Gets the renderer of the observations.
        /// </summary>
        IRenderer ObservationRenderer { get; }

        /// <summary>
        /// Gets the renderer of the track lines, or null to draw no tracks.
        /// </summary>
        IRenderer TrackRenderer { get; }

        /// <summary>
        /// Gets the renderer of each track's latest observation, or null to draw it as any other.
        /// </summary>
        IRenderer LatestObservationRenderer { get; }

        /// <summary>
        /// Gets the identifier of the track the graphic belongs to.
        /// </summary>
        /// <param name="graphic">An observation.</param>
        /// <param name="layer">The layer holding the observation.</param>
        object GetTrackID(Graphic graphic, GraphicsLayer layer);
    }
}
