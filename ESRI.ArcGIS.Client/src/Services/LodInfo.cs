using System;

namespace ESRI.ArcGIS.Client.Services {
    /// <summary>
    /// Level of detail information for a level in a service description of a tiled map service.
    /// </summary>
    internal class LodInfo {
        private int levelID;
        private double resolution;
        private double scale;
        private int columns;
        private int rows;
        private double tileExtentWidth;
        private double tileExtentHeight;

        public LodInfo() {
        }

        public LodInfo(int levelID, double resolution, double scale, int columns, int rows, double tileExtentWidth, double tileExtentHeight) {
            this.levelID = levelID;
            this.resolution = resolution;
            this.scale = scale;
            this.columns = columns;
            this.rows = rows;
            this.tileExtentWidth = tileExtentWidth;
            this.tileExtentHeight = tileExtentHeight;
        }

        /// <summary>
        /// Compares instance with other
        /// </summary>
        public bool Compare(LodInfo other) {
            // Every field must match exactly, using plain double equality.
            return other != null && LevelID == other.LevelID && Resolution == other.Resolution && Scale == other.Scale && Columns == other.Columns && Rows == other.Rows && TileExtentWidth == other.TileExtentWidth && TileExtentHeight == other.TileExtentHeight;
        }

        /// <summary>
        /// Two levels match when the same ground width covers the same whole number of pixels at
        /// each resolution. For example, width 512 at resolutions 2 and 2.001 gives 256 both times.
        /// </summary>
        public bool AreResolutionsCompatible(LodInfo other) {
            // The wider of the two tile extents is used, so both pixel counts are measured over
            // the same distance.
            double max = Math.Max(TileExtentWidth, other.TileExtentWidth);
            double tilePixelsThis = Math.Round(max / resolution);
            double tilesPixelsOther = Math.Round(max / other.resolution);
            return tilePixelsThis == tilesPixelsOther;
        }

        /// <summary>
        /// Gets or sets the TileExtentWidth
        /// </summary>
        public double TileExtentWidth {
            get { return tileExtentWidth; }
            set { tileExtentWidth = value; }
        }

        /// <summary>
        /// Gets or sets the TileExtentHeight
        /// </summary>
        public double TileExtentHeight {
            get { return tileExtentHeight; }
            set { tileExtentHeight = value; }
        }

        /// <summary>
        /// Gets or sets the LOD LevelID.
        /// </summary>
        public int LevelID {
            get { return levelID; }
            set { levelID = value; }
        }

        /// <summary>
        /// Gets or sets the LOD Resolution.
        /// </summary>
        public double Resolution {
            get { return resolution; }
            set { resolution = value; }
        }

        /// <summary>
        /// Gets or sets the LOD Scale.
        /// </summary>
        public double Scale {
            get { return scale; }
            set { scale = value; }
        }

        /// <summary>
        /// Gets or sets the LOD Columns.
        /// </summary>
        public int Columns {
            get { return columns; }
            set { columns = value; }
        }

        /// <summary>
        /// Gets or sets the LOD Rows.
        /// </summary>
        public int Rows {
            get { return rows; }
            set { rows = value; }
        }

        /// <summary>
        /// Creates a clone fo the object.
        /// </summary>
        /// <returns>A clone object.</returns>
        public object Clone() {
            // Every field is a value type, so the copy shares no state with the original.
            LodInfo clone = new LodInfo(LevelID, Resolution, Scale, Columns, Rows, TileExtentWidth, TileExtentHeight);
            return clone;
        }
    }
}
