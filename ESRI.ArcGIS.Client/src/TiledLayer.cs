using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ESRI.ArcGIS.Client.Geometry;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Net;
using System.IO;
using System.Windows.Media;
using System.Net.NetworkInformation;
using ESRI.ArcGIS.Client.Projection;
using System.Windows.Resources;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client
{
	/// <summary>
	/// Provides common functionality for tiled layers.
	/// </summary>
	public abstract class TiledLayer : Layer, IDisposable
	{
		bool isNetworkAvailable = true;

		// Private variables

		private class DistanceTile : IComparable<DistanceTile>
		{
			public int Row { get; set; }
			public int Column { get; set; }
			public double Distance { get; set; }

			public int CompareTo(DistanceTile other)
			{
				// Sorting by this squared distance puts tiles nearest the view centre first, so
				// they are requested first.
				return Distance.CompareTo(other.Distance);
			}
		}

		private class ImageTileInfo
		{
			public Image Image { get; set; }
			public int Row { get; private set; }
			public int Column { get; private set; }
			public int WrapColumn { get; set; }
			public int Level { get; private set; }
			public ImageSource Source { get; set; }
			public bool UseTransitions { get; private set; }
			public int Progress { get; set; }
			public int RequestID { get; set; }
			public ImageTileInfo(int row, int col, int level, ImageSource source, bool useTransitions)
			{
				Row = row;
				WrapColumn = Column = col;
				Level = level;
				Source = source;
				UseTransitions = useTransitions;
				Progress = 0;
			}

			public string TileKey { get { return GetTileKey(Row, Column, Level); } }
			public static string GetTileKey(int Row, int Column, int Level)
			{
				// Builds keys such as "2_n3_5" for row 2, column -3, level 5; minus signs become
				// "n" because wrapped layers can request negative columns.
				return string.Format("{0}_{1}_{2}", Row, Column, Level).Replace("-", "n");
			}
		}

		private static int __uniqueId;

		private string uniqueLayerId;

		private Dictionary<string, ImageTileInfo> pendingTiles = new Dictionary<string, ImageTileInfo>();

		private WeakEventListener<TiledLayer, object, NetworkAvailabilityEventArgs> tiledLayerWeakEventListener;

		/// <summary>
		/// Initializes a new instance of the <see cref="TiledLayer"/> class.
		/// </summary>
		public TiledLayer()
		{
			progressWeight = 0;
			uniqueLayerId = string.Format("_esrilayer_{0}", __uniqueId++);
		}

		/// <summary>
		/// Gets the tiling scheme of the layer.
		/// </summary>
		public TileInfo TileInfo { get; protected set; }

		internal override bool ContinuousPan
		{
			get { return true; }
		}

		/// <summary>
		///  WEAK EVENT PATTERN : Reset the WeakEventListener to prevent leak
		/// </summary>
		/// <param name="oldMap"></param> 
		/// <param name="newMap"></param>
		protected override void OnMapChanged(Map oldMap, Map newMap)
		{
			// The old listener is detached before a new one is created. A layer moved between maps
			// then never holds two subscriptions to the static NetworkAvailabilityChanged event.
			if (oldMap != null && tiledLayerWeakEventListener != null)
			{
				tiledLayerWeakEventListener.Detach();
				tiledLayerWeakEventListener = null;
			}

			if (newMap != null && tiledLayerWeakEventListener == null)
			{
				this.tiledLayerWeakEventListener = new WeakEventListener<TiledLayer, object, NetworkAvailabilityEventArgs>(this);

				//Define the connection to listen to and the action to take whenever the event's OnEvent function fires.
				tiledLayerWeakEventListener.OnEventAction = (instance, source, eventArgs) => instance.NetworkChange_NetworkAvailabilityChanged(source, eventArgs);
				// Detaching must unsubscribe from the static event. Otherwise the listener would
				// stay attached for the process lifetime.
				tiledLayerWeakEventListener.OnDetachAction = (weakEventListener) => NetworkChange.NetworkAvailabilityChanged -= weakEventListener.OnEvent;

				//Subscribe to the event using the WeakEventListener
				NetworkChange.NetworkAvailabilityChanged += tiledLayerWeakEventListener.OnEvent;
			}

			base.OnMapChanged(oldMap, newMap);
		}

		public override void Initialize()
		{
			// The initial state is read once here. Later changes arrive through the network event
			// while the layer is on a map.
			isNetworkAvailable = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
			base.Initialize();
		}

		private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
		{
			isNetworkAvailable = e.IsAvailable;
		}

		/// <summary>
		/// A reference to the event handler for the TiledMapServiceLayer.TileLoaded event.
		/// </summary>
		private EventHandler<TileLoadEventArgs> _tileLoaded;

		/// <summary>
		/// A reference to the event handler for the ArcGISTiledMapServiceLayer.TileLoading event.
		/// </summary>
		private EventHandler<TileLoadEventArgs> _tileLoading;

		/// <summary>
		/// Raised by the layer when an individual tile has been loaded.
		/// </summary>
		public event EventHandler<TileLoadEventArgs> TileLoaded
		{
			add
			{
				// Lock-free add: the delegate is recombined and swapped until no other thread
				// changed the field in between.
				EventHandler<TileLoadEventArgs> handler = _tileLoaded;
				EventHandler<TileLoadEventArgs> existingHandler;
				do
				{
					existingHandler = handler;
					EventHandler<TileLoadEventArgs> newHandler = (EventHandler<TileLoadEventArgs>)Delegate.Combine(existingHandler, value);
					handler = System.Threading.Interlocked.CompareExchange(ref _tileLoaded, newHandler, existingHandler);
				} while (handler != existingHandler);
			}
			remove
			{
				EventHandler<TileLoadEventArgs> handler = _tileLoaded;
				EventHandler<TileLoadEventArgs> existingHandler;
				do
				{
					existingHandler = handler;
					EventHandler<TileLoadEventArgs> newHandler = (EventHandler<TileLoadEventArgs>)Delegate.Remove(existingHandler, value);
					handler = System.Threading.Interlocked.CompareExchange(ref _tileLoaded, newHandler, existingHandler);
				} while (handler != existingHandler);
			}
		}

		/// <summary>
		/// Raised by the layer during the builk of its tile download operations for each individual tile.
		/// </summary>
		public event EventHandler<TileLoadEventArgs> TileLoading
		{
			add
			{
				EventHandler<TileLoadEventArgs> handler = _tileLoading;
				EventHandler<TileLoadEventArgs> existingHandler;
				do
				{
					existingHandler = handler;
					EventHandler<TileLoadEventArgs> newHandler = (EventHandler<TileLoadEventArgs>)Delegate.Combine(existingHandler, value);
					handler = System.Threading.Interlocked.CompareExchange(ref _tileLoading, newHandler, existingHandler);
				} while (handler != existingHandler);
			}
			remove
			{
				EventHandler<TileLoadEventArgs> handler = _tileLoading;
				EventHandler<TileLoadEventArgs> existingHandler;
				do
				{
					existingHandler = handler;
					EventHandler<TileLoadEventArgs> newHandler = (EventHandler<TileLoadEventArgs>)Delegate.Remove(existingHandler, value);
					handler = System.Threading.Interlocked.CompareExchange(ref _tileLoading, newHandler, existingHandler);
				} while (handler != existingHandler);
			}
		}

		/// <summary>
		/// Class for passing in event data.
		/// </summary>
		public sealed class TileLoadEventArgs : EventArgs
		{
			internal TileLoadEventArgs() { }

			/// <summary>
			/// The zoom level or Lod index of the tile being loaded or requested.
			/// </summary>
			public int Level { get; internal set; }

			/// <summary>
			/// The tile matrix row of the tile being loaded or requested.
			/// </summary>
			public int Row { get; internal set; }

			/// <summary>
			/// The tile matrix column of the tile being loaded or requested.
			/// </summary>
			public int Column { get; internal set; }

			/// <summary>
			/// A tile image that will be displayed if set or has already been set.  Set to null to display no tile or set
			/// to another value to change the displayed tile.
			/// </summary>
			public ImageSource ImageSource { get; set; }

			/// <summary>
			/// The raw image content of the tile.  May be null if tile was generated without a network roundtrip or 
			/// some other additional tile processing.
			/// </summary>
			public Stream ImageStream { get; internal set; }

			/// <summary>
			/// The communication or processing error if the operation fails.
			/// </summary>
			public Exception Error { get; internal set; }
		}

		internal override void Draw(Envelope extent, double resolution, MapPoint canvasOrigin, bool useTransitions, bool isContinuous)
		{
			// Nothing is drawn until the layer is initialised, visible, given an extent and
			// attached to a canvas.
			if (!IsInitialized || !Visible || (extent == null) || (Canvas == null))
				return;

			// Layer spatial reference must match map
			if (!SpatialReference.AreEqual(SpatialReference, extent.SpatialReference, true))
				return;

			int level = getLevelByNearestPixelsize(resolution);
			// Add tiles
			int[] tileSpan = getTileSpanWithin(extent, level);
			if (tileSpan[2] < 0 && tileSpan[3] < 0)
				return;

			// Tiles are added before stale ones are removed, so tiles kept in view get their
			// outdated flag cleared first.
			addTiles(level, resolution, canvasOrigin, tileSpan[0], tileSpan[1], tileSpan[2], tileSpan[3], useTransitions);

			// Remove tiles
			removeTiles(extent, resolution);
			OnProgress(getProgress());
		}

		/// <summary>
		/// Stop rendering of a currently drawing layer
		/// </summary>
		protected override void Cancel()
		{
			base.Cancel();

			if (Canvas != null)
			{
				// Cancel pending opacity animations by setting opacity to 1
				foreach (object item in Canvas.Children)
					((FrameworkElement)item).Opacity = 1;
			}

			foreach (var pendingTile in pendingTiles.Values)
			{
				if (pendingTile.Image != null)
				{
					// Remove from canvas first
					if (pendingTile.Image.Parent is Panel)
						(pendingTile.Image.Parent as Panel).Children.Remove(pendingTile.Image);
					// Prevent leaks caused by image still loading and remaining referenced by WebClient threads?
					if (pendingTile.Image.Source is BitmapImage)
						(pendingTile.Image.Source as BitmapImage).UriSource = null;
					pendingTile.Image.Source = null;
					pendingTile.Image = null;
				}
			}
			// Clearing pending makes all in-flight callbacks return early, since they check
			// pendingTiles first.
			pendingTiles.Clear();

		}
		/// <summary>
		/// Cancel tile requests and reload all tiles
		/// </summary>
		public void Refresh()
		{
			Cancel();

			if (Canvas != null)
				Canvas.Children.Clear();

			// Reports completion before redraw, then OnLayerChanged triggers a fresh draw that
			// requests all tiles again.
			OnProgress(100);
			OnLayerChanged();
		}

		/// <summary>
		/// Retrieve the precalculated zoomLevel closest so supplied resolution
		/// </summary>
		/// <param name="resolution">Map units represented by a pixel at current zoom level</param>
		/// <returns>Zoom level</returns>
		internal int getLevelByNearestPixelsize(double resolution)
		{
			// Find index of zoomlevel closer to map resolution
			int level = 0;
			for (int i = 1; i < TileInfo.Lods.Length; i++)
			{
				// The strict comparison keeps the lower level when two resolutions are equally
				// close.
				if (Math.Abs(TileInfo.Lods[i].Resolution - resolution) < Math.Abs(TileInfo.Lods[level].Resolution - resolution))
				{
					level = i;
				}
			}

			return level;
		}

		private Image FindTile(string key)
		{
			foreach (UIElement item in Canvas.Children)
			{
				Image img = item as Image;
				if (img != null && img.Tag is ImageTileInfo && (img.Tag as ImageTileInfo).TileKey == key)
					return img;
			}
			return null;
		}

		private void addTiles(int level, double resolution, MapPoint origin, int startCol, int startRow, int endCol, int endRow, bool useTransitions)
		{
			// Create array for row/col pairs to be added. X=X row
			IList<int> rowsToAdd = new List<int>();

			// Center of interesting area, e.g. to be able to ignore tiles in the corners not part if the center  
			double middleRow = (endRow - startRow) * 0.5 + startRow;
			double middleCol = (endCol - startCol) * 0.5 + startCol;

			// Add Y rows visible
			var sortList = new List<DistanceTile>();
			for (int row = startRow; row <= endRow; row++)
			{
				for (int col = startCol; col <= endCol; col++)
				{
					string key = ImageTileInfo.GetTileKey(row, col, level);
					Image img = FindTile(key);

					if (img == null)
						sortList.Add(new DistanceTile() { Row = row, Column = col, Distance = Math.Pow(row - middleRow, 2) + Math.Pow(col - middleCol, 2) });
					else
						(img as DependencyObject).ClearValue(LayerCanvas.OutdatedProperty);
				}
			}

			sortList.Sort();

			// Add rows to canvas
			int columns = 1;
			bool isWrapped = !double.IsNaN(Dateline);
			int[] worldspan = null;
			if (isWrapped)
			{
				var lod = TileInfo.Lods[level];
				double distanceToDateline = FullExtent.XMax - TileInfo.Origin.X;
				worldspan = GetWorldSpan(level);
				columns = worldspan[1] - worldspan[0] + 1;

				// One extra column is added when the width from the tile origin to the full-extent
				// edge differs from 2 * Dateline by more than 0.01%. Then the tiles do not fit one
				// world exactly.
				if (distanceToDateline / (2 * Dateline) > 1.0001 || distanceToDateline / (2 * Dateline) < 0.9999)
					columns++;
			}
			foreach (var tile in sortList)
			{
				int row = tile.Row;

				// Create image for current tile
				ImageTileInfo data = new ImageTileInfo(row, tile.Column, level, null, useTransitions);

				if (isWrapped)
				{
					// Folds any column, including negative ones, into the range of one world. With
					// worldspan {0,3} and 4 columns, column -1 maps to 3 and column 5 maps to 1.
					int c = tile.Column - worldspan[0];
					while (c < 0)
						c += columns;
					data.WrapColumn = c % columns + worldspan[0];
					// A negative wrap column is skipped, not requested.
					if (data.WrapColumn < 0)
						continue;

					var tileEnvelope = GetTileEnvelope(tile.Row, level, data.WrapColumn, data.WrapColumn);
					// Skips tiles that fall wholly outside ±Dateline or outside the full extent
					// once wrapped.
					if (tileEnvelope.XMax < -Dateline || tileEnvelope.XMin > Dateline || tileEnvelope.XMax < FullExtent.XMin || tileEnvelope.XMin > FullExtent.XMax)
						continue;
				}

				// A tile key is requested only once while it is pending. Redraws during a download
				// do not start a second request.
				if (!pendingTiles.ContainsKey(data.TileKey))
				{
					Action<ImageSource> onComplete = (src) =>
					{
						// ArcGISTiledMapServiceLayer does not get TileLoading raised here. Other
						// layers let handlers replace the source, and a null result keeps the
						// original.
						if (!(this is ArcGISTiledMapServiceLayer))
						{
							src = RaiseTileLoading(level, row, data.WrapColumn, src) ?? src;
						}

						data.Source = src;

						// Continue processing only if the request has not been cancelled before async processing completed
						addTile(data);
					};

					// Registration must come before GetTileSource. A synchronous onComplete calls
					// addTile, which drops any tile not in pendingTiles.
					pendingTiles.Add(data.TileKey, data);
					GetTileSource(level, tile.Row, data.WrapColumn, onComplete);
				}
			}
		}

		private int[] GetWorldSpan(int level)
		{
			var lod = TileInfo.Lods[level];
			double resolution = lod.Resolution;
			// Half a pixel is added at the left edge and subtracted at the right. An edge that
			// lands exactly on a tile border then does not pull in the neighbouring tile. Negative
			// columns are clamped to 0.
			int leftCol = (int)Math.Floor((-Dateline - TileInfo.Origin.X + lod.Resolution * 0.5) / (resolution * TileInfo.Width));
			if (leftCol < 0)
				leftCol = 0;
			int rightCol = (int)Math.Floor((Dateline - TileInfo.Origin.X - lod.Resolution * 0.5) / (resolution * TileInfo.Width));
			if (rightCol < 0)
				rightCol = 0;
			return new int[] { leftCol, rightCol };
		}

		private void addTile(ImageTileInfo data)
		{
			// Quit if the tile has been removed while waiting for the download
			if (!pendingTiles.ContainsKey(data.TileKey))
				return;

			if (data.Source == null)
			{
				data.Progress = -1;
				OnProgress(getProgress());
				return;
			}

			// Assume the tile will be ready immediately...
			bool isTileReady = true;

			// When source is a BitmapImage, if it has not been downloaded (status != Completed)...
			if (data.Source is BitmapImage)
			{
				BitmapImage srcImg = data.Source as BitmapImage;
				bool isNetwork = (srcImg.UriSource != null && !string.IsNullOrEmpty(srcImg.UriSource.OriginalString));
				// A BitmapImage counts as ready for explicit download when it is still
				// downloading, or when it is delay-created with no decode size. Network images in
				// that state are fetched through WebClient. All others go straight to LoadImage.
				isTileReady = srcImg.IsDownloading || srcImg.CreateOptions == BitmapCreateOptions.DelayCreation && srcImg.DecodePixelWidth == 0 && srcImg.DecodePixelHeight == 0;
				if (isNetwork)
				{
					if (isTileReady)
					{
						// ...schedule it for download...
						DownloadTile(srcImg.UriSource, data);
						return;
					}
				}
				LoadImage(data);
			}
			else
			{
				LoadImage(data);
			}
		}

		private void DownloadTile(Uri url, ImageTileInfo data)
		{
			//can't download tile, go ahead and get what's in the cache
			WebClient tileDownload = WebRequest.CreateWebClient();
			// When offline, the request asks for cached content so tiles can still appear from the
			// cache. Otherwise the default cache policy applies.
			if (!isNetworkAvailable)
				tileDownload.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.CacheIfAvailable);
			else
				tileDownload.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.Default);

			tileDownload.DownloadProgressChanged += tileDownload_DownloadProgressChanged;
			// Credentials and the Authorization header are only applied when the layer implements
			// ICredentialsLayer and supplies them.
			if (this is ICredentialsLayer)
			{
				if ((this as ICredentialsLayer).Credentials != null)
					tileDownload.Credentials = (this as ICredentialsLayer).Credentials;
				if (!string.IsNullOrEmpty((this as ICredentialsLayer).AuthorizationHeader))
					tileDownload.Headers.Add("Authorization", (this as ICredentialsLayer).AuthorizationHeader);
			}
			tileDownload.DownloadDataAsync(url, data);
			tileDownload.DownloadDataCompleted += client_DownloadDataCompleted;
		}

		private void bmi_DownloadProgress(object sender, DownloadProgressEventArgs e, ImageTileInfo data, EventHandler<DownloadProgressEventArgs> onProgressEventHandler)
		{
			int value = e.Progress;
			data.Progress = e.Progress;
			// Progress is recorded even when the tile has no source or image yet. The rest of the
			// handler needs both.
			if (data.Source == null || data.Image == null)
					return;

			if (e.Progress == 100)
			{
				(sender as BitmapImage).DownloadProgress -= onProgressEventHandler;

				// Tile no longer requested?
				if (!pendingTiles.ContainsKey(data.TileKey))
				{
					// Remove tile, which is no longer needed
					if (Canvas != null)
						Canvas.Children.Remove(data.Image);
					return;
				}

				// Done - remove pending tile and show tile animated
				bool showTile = data.UseTransitions; // must be extracted before since any future redraw could alter it
				showImage(data.Image, showTile);
				pendingTiles.Remove(data.TileKey);
			}

			OnProgress(getProgress());
		}

		private void tileDownload_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			// Update layer progress
			ImageTileInfo data = e.UserState as ImageTileInfo;
			data.Progress = e.ProgressPercentage;

			if (!pendingTiles.ContainsKey(data.TileKey))
			{
				(sender as WebClient).CancelAsync();
				return;
			}

			OnProgress(getProgress());
		}



		internal ImageSource RaiseTileLoading(int level, int row, int column, ImageSource imgSource)
		{
			// With no handlers, the source is returned unchanged. With handlers, whatever they
			// leave in ImageSource is returned, including null.
			if (_tileLoading != null)
			{
				// Construct loading event
				TileLoadEventArgs tileLoadingEventArgs =
						new TileLoadEventArgs()
						{
							Level = level,
							Row = row,
							Column = column,
							ImageSource = imgSource
						};
				// Raise loading event
				_tileLoading(this, tileLoadingEventArgs);

				// Get the tile image after loading event handlers return
				// and if the image has not been set, just return null.
				return tileLoadingEventArgs.ImageSource;
			}
			return imgSource;
		}

		internal ImageSource RaiseTileLoaded(int level, int row, int column, ImageSource imgSource, Stream imgStream, Exception error)
		{
			if (_tileLoaded != null)
			{
				// The stream is rewound so handlers read it from the start. Its position is
				// restored afterwards so later readers see it as before.
				long previousStreamPosition = 0;
				if (imgStream != null)
				{
					// save the current stream position and rewind
					previousStreamPosition = imgStream.Position;
					imgStream.Seek(0, SeekOrigin.Begin);
				}
				// Construct loaded event
				TileLoadEventArgs tileLoadedEventArgs =
					new TileLoadEventArgs()
					{
						Level = level,
						Row = row,
						Column = column,
						ImageSource = imgSource,
						ImageStream = imgStream,
						Error = error
					};
				// Raise loaded event
				_tileLoaded(this, tileLoadedEventArgs);

				// Get the tile image after loading event handlers return
				// and if the image has not been set, just return null.
				if (imgStream != null)
					imgStream.Seek(previousStreamPosition, SeekOrigin.Begin);
				return tileLoadedEventArgs.ImageSource;
			}
			return imgSource;
		}

		void client_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
		{
			if (e.Cancelled)
				return;

			// The result buffer is wrapped read-only. On error there is no stream, and the error
			// is passed on instead.
			Stream responseStream = e.Error == null ? new MemoryStream(e.Result, false) : null;

			// WebClient may complete off the UI thread. Canvas and tile state must be touched on
			// the dispatcher thread.
			if (!this.Dispatcher.CheckAccess())
			{
				// Run on UI thread
				this.Dispatcher.BeginInvoke(new Action(() =>
				{
					tileLoadCompleted(e.UserState as ImageTileInfo, responseStream, e.Error);
				}));
			}
			else
			{
				// Run inline
				tileLoadCompleted(e.UserState as ImageTileInfo, responseStream, e.Error);
			}
		}

		private void tileLoadCompleted(ImageTileInfo data, Stream imgStream, Exception error)
		{
			// Quit if it the tile was removed from the cache before processing completed
			if (!pendingTiles.ContainsKey(data.TileKey))
				return;

			if (error != null)
			{
				// Determine the image source URL
				BitmapImage bmi = data.Source as BitmapImage;
				if (bmi != null)
				{
					// A failed network tile is dropped from pending first. LoadImage then shows
					// any image a TileLoaded handler supplies, or an empty image when it returns
					// null.
					pendingTiles.Remove(data.TileKey);
					var url = bmi.UriSource.OriginalString;
					Log.Write(string.Format(Properties.Resources.TileLayer_TileDownloadFailed, url, error.Message));
				}

				data.Source = RaiseTileLoaded(data.Level, data.Row, data.WrapColumn, null, null, error);

				LoadImage(data);
				return;
			}


			BitmapImage fetchedImage = null;
			Exception imgLoadingError = null;
			// Decoding errors are not thrown. They become a generic error passed to TileLoaded
			// with a null image, so handlers can substitute a tile.
			try
			{
				fetchedImage = new BitmapImage();
				fetchedImage.BeginInit();
				fetchedImage.StreamSource = imgStream;
				fetchedImage.EndInit();
			}
			catch (Exception)
			{
				fetchedImage = null;
				imgLoadingError = new Exception("Invalid image data");
			}

			data.Source = RaiseTileLoaded(data.Level, data.Row, data.WrapColumn, fetchedImage, imgStream, imgLoadingError);

			LoadImage(data);
		}

		private Envelope GetTileEnvelope(int row, int level, int column, int wrapColumn)
		{
			var lod = TileInfo.Lods[level];
			double resolution = lod.Resolution;
			// The cast to long keeps Width * column from overflowing int for deep levels with
			// large column numbers.
			double left = TileInfo.Origin.X + TileInfo.Width * (long)wrapColumn * resolution;
			if (Map.WrapAroundIsActive)
			{
				// In case the layer is currently on the first globe, the column must be adjusted to after the layer was 
				// drawn to get a correct extent

				double distanceToDateline = FullExtent.XMax - TileInfo.Origin.X;
				int[] worldspan = GetWorldSpan(level);
				double columns = worldspan[1] - worldspan[0] + 1;
				if (distanceToDateline / (2 * Dateline) > 1.0001 || distanceToDateline / (2 * Dateline) < 0.9999)
					columns++;
				// Which world copy the column lies in. With worldspan {0,3} and 4 columns, column
				// 5 gives floor(5/4) = 1, shifting left by 2 * Dateline; column -1 gives -1.
				double glob = Math.Floor((column - worldspan[0]) / (double)columns);
				left += glob * Dateline * 2;
			}
			// Rows grow downward from the origin, so top decreases as row increases.
			double top = TileInfo.Origin.Y - TileInfo.Height * (long)row * resolution;
			double right = left + TileInfo.Width * resolution;
			double bottom = top - TileInfo.Height * resolution;

			return new Envelope(left, bottom, right, top);
		}

		private void LoadImage(ImageTileInfo data)
		{
			double resolution = TileInfo.Lods[data.Level].Resolution;

			// Create tile image
			data.Image = new Image()
			{
				Opacity = 0,
				Tag = data,
				IsHitTestVisible = false
			};
			LayerCanvas.SetExtent(data.Image, GetTileEnvelope(data.Row, data.Level, data.Column, data.WrapColumn));

			data.Image.SetValue(Image.StretchProperty, System.Windows.Media.Stretch.Fill);

			data.Image.ImageFailed += img_ImageFailed;

			var showTile = true;

			// try to download the image
			if (data.Source is BitmapImage)
			{
				bool isNetwork;
				{
					var bmi = data.Source as BitmapImage;
					isNetwork = bmi.UriSource != null && !string.IsNullOrEmpty(bmi.UriSource.OriginalString);
					var isDownloading = bmi.IsDownloading;
					if (isNetwork)
					{
						if (isDownloading)
						{
							// Register an event to update the feedback bar
							EventHandler<DownloadProgressEventArgs> onProgressEventHandler = null;
							onProgressEventHandler = (object sender, DownloadProgressEventArgs e) =>
							{
								bmi_DownloadProgress(sender, e, data, onProgressEventHandler);
							};
							(data.Source as BitmapImage).DownloadProgress += onProgressEventHandler;
							// The image is still downloading, so it is shown by the progress event handler once it completes.
							showTile = false;
						}
					}
				}
			}

			data.Image.Source = data.Source;
			Canvas.Children.Add(data.Image);

			if (showTile)
			{
				data.Progress = 100;
				// Ready tiles leave pending with full progress before fading in, so getProgress
				// counts them through their opacity.
				pendingTiles.Remove(data.TileKey);
				showImage(data.Image, data.UseTransitions);
			}
		}

		void img_ImageFailed(object sender, ExceptionRoutedEventArgs e)
		{
			Image img = sender as Image;
			ImageTileInfo tileinfo = img.Tag as ImageTileInfo;
			Log.Write(string.Format(Properties.Resources.TileLayer_TileLoadFailed, tileinfo.Level, tileinfo.Row, tileinfo.Column));
		}

		private void showImage(Image img, bool enableFading)
		{
			if (enableFading)
			{
				// Create fade-in animation for the supplied tile image...
				var sb = new Storyboard();
				// Fade opacity
				var doubleAnimation = new DoubleAnimation();
				doubleAnimation.From = img.Opacity;
				doubleAnimation.To = 1;
				doubleAnimation.Duration = TimeSpan.FromSeconds(0.5);

				doubleAnimation.SetValue(Storyboard.TargetPropertyProperty, new PropertyPath("Opacity"));
				sb.Children.Add(doubleAnimation);
				Storyboard.SetTarget(doubleAnimation, img);

				// ...add event handler to update the feedback bar when animation has finished...
				sb.Completed += (s, e) =>
				{
					// Progress is recomputed after the fade ends, because getProgress counts
					// opacity toward completion.
					this.Dispatcher.BeginInvoke(new Action(() =>
					{
						// call this AFTER we finish expressing the tile since it uses the opacity to determine remaining progress
						OnProgress(getProgress());
					}));
				};
				// ...and start immediately
				sb.Begin();
			}
			else
			{
				// No fade animation desired
				img.Opacity = 1;
			}

			// Call when we finish updating this layer.
			OnProgress(getProgress());
		}

		/// <summary>
		/// Calculate normalized progress
		/// </summary>
		/// <returns>Number in range from 0..100</returns>
		private int getProgress()
		{
			double progress = 0;
			// Each tile weighs 1. A visible tile contributes Progress * 0.99 + Opacity, so a
			// loaded, fully opaque tile gives 100 * 0.99 + 1 = 100.
			progressWeight = 0;
			if (Canvas == null)
				return 100;

			foreach (object o in Canvas.Children)
			{
				Image img = o as Image;
				// Outdated tiles and images without a source are left out of the progress.
				if (img != null && img.Source != null && (!(bool)img.GetValue(LayerCanvas.OutdatedProperty)))
				{
					ImageTileInfo t = img.Tag as ImageTileInfo;
					if (t != null)
					{
						progressWeight += 1;
						progress += t.Progress * 0.99 + img.Opacity;
					}
				}
			}

			// Pending tiles add weight but no progress, which lowers the average until they load.
			// Failed tiles (Progress -1) are excluded.
			foreach (var item in pendingTiles.Where(a => (a.Value.Progress >= 0)))
				progressWeight += 1;
				
			// With nothing to load, the layer reports complete.
			if (progressWeight == 0) 
				return 100;

			// Floors the average. Two opaque loaded tiles plus one pending tile give floor(200 /
			// 3) = 66.
			int result = (int)Math.Floor(progress / progressWeight);
			if (result < 0)
				return 0;
			else
				return result;
		}

		/// <summary>
		/// Remove rows/cols with no data
		/// </summary>
		/// <param name="extent">Extent of the map after zooming and panning has been performed</param>
		/// <param name="resolution">Map units corresponding to a pixel after zooming and panning has been performed</param>
		private void removeTiles(Envelope extent, double resolution)
		{
			if (extent == null)
				return;

			if (Canvas == null)
			{
				// Remove always
				pendingTiles.Clear();
				return;
			}


			// Determine level based on resolution
			int level = getLevelByNearestPixelsize(resolution);

			// Determine visible tile span
			int[] tileSpan = getTileSpanWithin(extent, level);

			// (Back end services may impose limits to valid extent)
			if (tileSpan[2] < 0 && tileSpan[3] < 0)
				return;

			int startRow = tileSpan[1];
			int endRow = tileSpan[3];
			int startCol = tileSpan[0];
			int endCol = tileSpan[2];


			// Remove non-visible tiles from pending
			foreach (ImageTileInfo data in new List<ImageTileInfo>(pendingTiles.Values))
			{
				// One extra row and column of margin around the visible span is kept, so small
				// pans do not drop and re-request edge tiles. Tiles from other levels are always
				// dropped.
				if (data.Row < (startRow - 1) ||
					data.Row > (endRow + 1) ||
					data.Column < (startCol - 1) ||
					data.Column > (endCol + 1) ||
					(level != data.Level))
				{
					if (pendingTiles.ContainsKey(data.TileKey))
						pendingTiles.Remove(data.TileKey);
				}
			}

			// Loop backwards
			for (int i = Canvas.Children.Count - 1; i >= 0; i--)
			{
				UIElement element = Canvas.Children[i];
				Image img = element as Image;

				// Remove tiles that are not within bounds (or extended outer row or col) 
				if (img != null)
				{
					ImageTileInfo data = img.Tag as ImageTileInfo;
					if (
						data.Row < (startRow - 1) ||
						data.Row > (endRow + 1) ||
						data.Column < (startCol - 1) ||
						data.Column > (endCol + 1) ||
						(level != data.Level)
						)
					{
						if (pendingTiles.ContainsKey(data.TileKey))
							pendingTiles.Remove(data.TileKey);

						// Mark non-completed tiles for cancellation OR remove complete tiles
						if (data.Progress < 100 && data.Progress >= 0)
						{
							// Remove from canvas
							// - NOTE  when a tile that is loading is no longer wanted, it may throw when trying to load the bitmap - this should have no
							//   effect though, since the Image will no longer be part of the visual tree by the time the exception is thrown
							// - NOTE when a tile that is loading is no longer wanted, it may still hold references/locks on the cache files.
							//   These files are removed when the application is closed.
							img.ImageFailed -= img_ImageFailed;
							if (img.Source is BitmapImage)
								(img.Source as BitmapImage).UriSource = null;
							img.Source = null;
							Canvas.Children.Remove(img);
						}
						else
						{
							// Mark as outdated, removed when map is stationary after zooming/panning
							img.SetValue(LayerCanvas.OutdatedProperty, true);
						}
					}
				}
			}
		}
		/// <summary>
		/// Gets the number of first and the last tile required to fill screen at the given map view parameters.
		/// </summary>
		/// <param name="envelope">Extent</param>
		/// <param name="level">Level (lod)</param>
		/// <returns>Tile matrix span in the following indexes in the array and their contents is startCol, startRow, endCol, endRow</returns>
		private int[] getTileSpanWithin(Envelope envelope, int level)
		{
			Envelope tileEnvelope = FullExtent;
			bool isWrapped = false;
			if (!double.IsNaN(Dateline))
			{
				isWrapped = true;
				// For wrapped layers only the Y range is clipped, so the view can extend past the
				// dateline in X.
				tileEnvelope = new Envelope(double.NegativeInfinity, tileEnvelope.YMin, double.PositiveInfinity, tileEnvelope.YMax);
			}

			// Clip supplied envelope (Back end services may impose limits to valid extent)
			envelope = envelope.Intersection(tileEnvelope);
			// An empty intersection yields {0,0,-1,-1}. Callers treat end values below 0 as
			// nothing to draw.
			if (envelope != null)
			{
				if (isWrapped)
				{
					var worldspan = GetWorldSpan(level);
					double minCol = GetTileEnvelope(0, level, worldspan[0], worldspan[0]).XMin;
					double maxCol = GetTileEnvelope(0, level, worldspan[1], worldspan[1]).XMax;
					// Shifts each X coordinate by its frame number past the dateline times this
					// offset, so views beyond ±Dateline map onto the tile grid.
					double offset = minCol - TileInfo.Origin.X + maxCol - Dateline;
					if (envelope.XMin < Dateline)
						envelope.XMin += Envelope.GetFrame(envelope.XMin, Dateline) * offset;
					if (envelope.XMax > Dateline)
						envelope.XMax += Envelope.GetFrame(envelope.XMax, Dateline) * offset;
					// Greenland ocean downsize clipping
					else if (envelope.XMax < -Dateline)
						envelope.XMax -= Envelope.GetFrame(envelope.XMax, Dateline) * ((maxCol - Dateline) + 1);
				}

				double x0 = 0.0, y0 = 0.0;
				// Without a tiling origin, the top-left corner of the full extent is used instead.
				if (TileInfo.Origin != null)
				{
					x0 = TileInfo.Origin.X;
					y0 = TileInfo.Origin.Y;
				}
				else
				{
					x0 = FullExtent.XMin;
					y0 = FullExtent.YMax;
				}

				var lod = TileInfo.Lods[level];
				double resolution = lod.Resolution;

				// Adjust for radius of centered point when determining col/row of tile-index, e.g. origin is at TL corner of (0,0,z) tile
				// and rows and cols drawn from there, as old tile based draw code did.

				int startCol = (int)Math.Floor((envelope.XMin - x0 + lod.Resolution * 0.5) / (resolution * TileInfo.Width));
				// Rows count downward from the origin's Y. Negative rows are clamped to 0, and
				// columns are clamped too unless the layer wraps.
				int startRow = (int)Math.Floor((y0 - envelope.YMax + lod.Resolution * 0.5) / (resolution * TileInfo.Height));
				// Fix for panning centergrid to far down from origin, rows gets negative
				if (startRow < 0)
					startRow = 0;

				// For wrapped layers the wrapping is done around the Dateline (from any x-coordinate)
				if (!isWrapped && startCol < 0)
					startCol = 0;

				// Calculate matrix extents
				int endCol = (int)Math.Floor((envelope.XMax - x0 - lod.Resolution * 0.5) / (resolution * TileInfo.Width));
				int endRow = (int)Math.Floor((y0 - envelope.YMin - lod.Resolution * 0.5) / (resolution * TileInfo.Height));

				return new int[] { startCol, startRow, endCol, endRow };
			}
			return new int[] { 0, 0, -1, -1 };
		}


		/// <summary>
		/// Gets the source of a tile at the specified position. (Invokes the asynchronous GetTileSourceAsync method)
		/// </summary>
		/// <param name="level">Level, also denoted lod</param>
		/// <param name="row">Row as specified by the tiling scheme</param>
		/// <param name="col">Column as specified by the tiling scheme</param>
		/// <param name="onComplete">Delegate which is called to return the loaded tile</param>
		protected abstract void GetTileSource(int level, int row, int col, Action<ImageSource> onComplete);

		public void Dispose()
		{
			// Detaches the network listener so a disposed layer no longer receives availability
			// changes.
			if (tiledLayerWeakEventListener != null)
			{
				tiledLayerWeakEventListener.Detach();
				tiledLayerWeakEventListener = null;
			}
		}
   }
}
