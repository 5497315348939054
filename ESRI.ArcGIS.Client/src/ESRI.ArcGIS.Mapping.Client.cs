namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// A base type of map services that include map services and image services.
    /// </summary>
    public abstract class TiledMapServiceLayer : ESRI.ArcGIS.Client.TiledLayer
    {
        public TiledMapServiceLayer() { }
        /// <summary>
        /// Returns the Url of the tile to display for the specified level, row, and column.
        /// </summary>
        /// <param name="level">The level of tile detail</param>
        /// <param name="row">The row coordinate of the tile</param>
        /// <param name="col">The column coordinate of the tile</param>
        /// <returns>A string containing the Url of a tile on the server</returns>
        public abstract string GetTileUrl(int level, int row, int col);
        /// <summary>
        /// Asynchronously returns the tile for the specified level, row, and column.
        /// </summary>
        /// <param name="level">The level of tile detail</param>
        /// <param name="row">The row coordinate of the tile</param>
        /// <param name="col">The column coordinate of the tile</param>
        /// <param name="onComplete">When loading is complete, the onComplete callback will be invoked with an appropiate ImageSource for the tile</param>
        protected override void GetTileSource(int level, int row, int col, System.Action<System.Windows.Media.ImageSource> onComplete)
        {
            // A new image is created per call, so each tile gets its own BitmapImage and no state
            // is shared between requests.
            System.Windows.Media.Imaging.BitmapImage imgTile = new System.Windows.Media.Imaging.BitmapImage();
            string tileurl = GetTileUrl(level, row, col);
            // A null or empty URL is treated as "no tile here": the callback still fires, with
            // null, so callers always get exactly one completion.
            if (!string.IsNullOrEmpty(tileurl))
            {
                imgTile.BeginInit();
                // DelayCreation defers decoding until the image is first needed, so the bitmap is
                // not built when this method returns.
                imgTile.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation;
                // The URL must be absolute; a relative or malformed string makes the Uri
                // constructor throw instead of reaching the null branch.
                imgTile.UriSource = new System.Uri(tileurl, System.UriKind.Absolute);
                imgTile.EndInit();
                // The callback runs before the download finishes, so the ImageSource may still be
                // loading when it is handed back.
                onComplete.Invoke(imgTile);
            }
            else
            {
                onComplete.Invoke(null);
            }
        }
    }
}
namespace ESRI.ArcGIS.Client.FeatureService.Symbols
{
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    public sealed class DashArrayConverter : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// Returns a Dasharray value for a specified line style
        /// </summary>
        /// <param name="value">enum LineStyle</param>
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null)
            {
                // Parsing goes through ToString and ignores case, so either the enum value or its
                // name as a string is accepted; an unknown name makes Enum.Parse throw.
                ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle style = (ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle)System.Enum.Parse(typeof(ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle), value.ToString(), true);
                System.Windows.Media.DoubleCollection dasharray = new System.Windows.Media.DoubleCollection();
                // Entries alternate dash length and gap length, in multiples of the stroke
                // thickness. For example, Dash gives {5, 1}, a dash five thicknesses long and then
                // a gap one thickness long.
                switch (style)
                {
                    case ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle.Dash:
                        dasharray.Add(5);
                        dasharray.Add(1);
                        break;
                    case ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle.DashDot:
                        dasharray.Add(2);
                        dasharray.Add(1);
                        dasharray.Add(1);
                        dasharray.Add(1);
                        break;
                    case ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle.DashDotDot:
                        dasharray.Add(2);
                        dasharray.Add(1);
                        dasharray.Add(1);
                        dasharray.Add(1);
                        dasharray.Add(1);
                        dasharray.Add(1);
                        break;
                    case ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle.Dot:
                        dasharray.Add(1);
                        dasharray.Add(1);
                        break;
                    case ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol.LineStyle.Solid:
                    // Null means no dash pattern, so the line is drawn solid. Any style not listed
                    // here also falls back to solid.
                    default:
                        return null;
                }

                return dasharray;
            }
            return null;
        }
        /// <summary>
        /// NOT Implemented
        /// </summary>
        /// <returns>NotImplementedException </returns>
        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The converter is one-way, so a two-way binding that writes back will throw.
            throw new System.NotImplementedException();
        }
    }
}
