using System;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Event class that holds Extent related Event Arguments for the service
    /// specific events.
    /// </summary>
    public sealed class ExtentEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ExtentEventArgs"/> class.
        /// </summary>
        /// <param name="oldExtent">Old extent of the map(set to null if invalid).</param>
        /// <param name="newExtent">New extent of the map.</param>
        internal ExtentEventArgs(Envelope oldExtent, Envelope newExtent)
        {
            // OldExtent may be null when the previous extent was not valid, so handlers must check
            // it before use.
            OldExtent = oldExtent;
            NewExtent = newExtent;
        }
        /// <summary>
        /// Gets New Extent of the Map.
        /// </summary>
        /// <value>Envelope representing the new extent of Map.</value>
        public Envelope NewExtent { get; private set; }

        /// <summary>
        /// Gets old extent of the Map object.
        /// </summary>
        /// <value>Envelope representing the old extent of the Map.</value>
        public Envelope OldExtent { get; private set; }
    }
} 
