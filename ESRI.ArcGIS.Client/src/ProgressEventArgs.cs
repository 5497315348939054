using System;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Event data of a layer's drawing progress.
    /// </summary>
    public sealed class ProgressEventArgs : EventArgs
    {
        internal ProgressEventArgs(int progress)
        {
            Progress = progress;
        }

        /// <summary>
        /// Gets the progress in percent, from 0 to 100.
        /// </summary>
        public int Progress { get; private set; }
    }
}
