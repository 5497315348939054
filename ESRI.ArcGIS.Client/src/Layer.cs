using System;
using System.Windows;
using System.ComponentModel;
using System.Windows.Media.Animation;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;

using ESRI.ArcGIS.Client.Geometry;
using System.Windows.Media.Effects;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Layer is an abstract base class for all layer classes.  A layer is a
    /// component (or element) of a map only.
    /// </summary>
    public abstract class Layer : DependencyObject, INotifyPropertyChanged
    {
        internal delegate void LayerChangedHandler(object sender, EventArgs args);

        internal delegate void ProgressHandler(object sender, ProgressEventArgs args);

        // used to determine how far this layer is through the rendering cycle
        internal int progress = 100;                // in %

        // used to determine how much each layer affects the total load progress
        internal double progressWeight = 1;

        /// <summary>
        /// Creates the layer and its rendering visual.
        /// </summary>
        internal Layer()
        {
            // The canvas exists from construction on, so the Effect callback and
            // Map_PropertyChanged use it without a null check.
            Canvas = new LayerCanvas(this);
        }

#pragma warning disable 1591

        /// <summary>
        /// Identifies the Opacity dependency property.
        /// </summary>
        public static readonly DependencyProperty OpacityProperty =
            DependencyProperty.Register("Opacity", typeof(double), typeof(Layer), new PropertyMetadata((double)1.0, OnOpacityPropertyChanged));
        /// <summary>
        /// Identifies the Visible dependency property.
        /// </summary>
        public static readonly DependencyProperty VisibleProperty =
            DependencyProperty.Register("Visible", typeof(bool), typeof(Layer), new PropertyMetadata((bool)true, OnVisiblePropertyChanged));
        /// <summary>
        /// Identifies the MinimumResolution dependency property.
        /// </summary>
        public static readonly DependencyProperty MinimumResolutionProperty =
            DependencyProperty.Register("MinimumResolution", typeof(double), typeof(Layer), new PropertyMetadata((double)0.0));
        /// <summary>
        /// Identifies the MaximumResolution dependency property.
        /// </summary>
        public static readonly DependencyProperty MaximumResolutionProperty =
            DependencyProperty.Register("MaximumResolution", typeof(double), typeof(Layer), new PropertyMetadata(Double.PositiveInfinity));
        /// <summary>
        /// Scale bounds, where 0 means no bound. IsLayerVisible hides the layer when the scale is
        /// above MinimumScale or below MaximumScale. For example, with MinimumScale 100000 and
        /// MaximumScale 5000, 50000 is visible, 200000 is hidden and 2000 is hidden.
        /// </summary>
        internal double MinimumScale;
        internal double MaximumScale;

        /// <summary>
        /// Identifies the ID dependency property.
        /// </summary>
        public static readonly DependencyProperty IDProperty =
            DependencyProperty.Register("ID", typeof(string), typeof(Layer), null);
        /// <summary>
        /// Identifies the DisplayName dependency property.
        /// </summary>
        public static readonly DependencyProperty DisplayNameProperty =
            DependencyProperty.Register("DisplayName", typeof(string), typeof(Layer), null);
        /// <summary>
        /// Identifies the VisibleTimeExtent dependency property.
        /// </summary>
        public static readonly DependencyProperty VisibleTimeExtentProperty =
            DependencyProperty.Register("VisibleTimeExtent", typeof(ESRI.ArcGIS.Client.TimeExtent), typeof(Layer),
            new PropertyMetadata(OnVisibleTimeExtentChanged));

#pragma warning restore 1591

        /// <summary>
        /// A layer's full extent.
        /// </summary>
        public virtual Envelope FullExtent
        {
            get;
            protected set;
        }
        
        /// <summary>
        /// Event handler specified in XAML when the layer has been initialized.
        /// </summary>
        public event EventHandler<EventArgs> Initialized;

        /// <summary>
        /// Event handler specified in XAML when the layer initialization failed.
        /// </summary>
        public event EventHandler<EventArgs> InitializationFailed;

        /// <summary>
        /// Fires when a layer has progressed while drawing.
        /// </summary>
        internal event ProgressHandler Progress;

        /// <summary>
        /// Event handler raised when the layer properties change.
        /// </summary>
        internal event LayerChangedHandler LayerChanged;

        /// <summary>
        /// positive=to the east, negative=to the west
        /// </summary>
        internal double Dateline
        {
            get
            {
                // NaN while the layer is not attached to a map.
                if (Map != null)
                {
                    return Map.Dateline;
                }
                return double.NaN;
            }
        }

        /// <summary>
        /// Used internally to generate the render tree and update the
        /// visuals.
        /// </summary>
        /// <param name="extent">Extent to display.</param>
        /// <param name="resolution">Resolution.</param>
        /// <param name="canvasOrigin">Origin for postioning </param>
        /// <param name="useTransitions">Whether transitions should be used while generating the tree.</param>
        /// <param name="isContinuous">Determines whether or not this is part of a continuous map</param>
        internal abstract void Draw(Envelope extent, double resolution, MapPoint canvasOrigin, bool useTransitions, bool isContinuous);

        private static void OnOpacityPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            Layer layer = d as Layer;
            // This only notifies. Opacity has no other side effect here.
            if (layer != null && (e.NewValue != e.OldValue))
                layer.OnPropertyChanged("Opacity");
        }

        private static void OnVisiblePropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            Layer layer = d as Layer;
            if (layer != null && (e.NewValue != e.OldValue))
            {
                layer.OnPropertyChanged("Visible");
                // Hiding cancels pending work, but only once initialized. Showing raises
                // LayerChanged instead. Both cases first raise PropertyChanged.
                if (!(bool)e.NewValue)
                {
                    if (layer.IsInitialized)
                    {
                        layer.Cancel();
                    }
                }
                else
                {
                    layer.OnLayerChanged();
                }
            }
        }

        /// <summary>
        /// Gets or sets the friendly name for this layer to display.
        /// </summary>
        public string DisplayName
        {
            get { return (string)GetValue(DisplayNameProperty); }
            set { SetValue(DisplayNameProperty, value); }
        }

        /// <summary>
        /// Gets or sets the visible range of the layer.
        /// </summary>
        public TimeExtent VisibleTimeExtent
        {
            get { return (TimeExtent)GetValue(VisibleTimeExtentProperty); }
            set { SetValue(VisibleTimeExtentProperty, value); }
        }

        /// <summary>
        /// Instance forwarding of the DP callback. A time-extent change only raises PropertyChanged
        /// and not LayerChanged.
        /// </summary>
        private static void OnVisibleTimeExtentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Layer layer = d as Layer;
            if (layer != null)
            {
                layer.OnVisibleTimeExtentChanged(e.NewValue as TimeExtent);
            }
        }

        private void OnVisibleTimeExtentChanged(TimeExtent newTimeExtent)
        {
            OnPropertyChanged("VisibleTimeExtent");
        }

        /// <summary>
        /// Defaults to off. Layer types override this.
        /// </summary>
        internal virtual bool ContinuousPan
        {
            get { return false; }
        }

        internal virtual bool ContinuousZoom
        {
            get { return false; }
        }

        /// <summary>
        /// Lets code inside the assembly reach the protected Cancel.
        /// </summary>
        internal void CancelLoad()
        {
            Cancel();
        }

        /// <summary>
        /// Method to support cancel operation for a layer.
        /// </summary>
        protected virtual void Cancel()
        {
        }

        /// <summary>
        /// Gets or sets the layer's opacity.
        /// </summary>
        public double Opacity
        {
            get { return (double)GetValue(OpacityProperty); }
            set { SetValue(OpacityProperty, value); }
        }

        /// <summary>
        /// Returns true if the layer should be visible
        /// </summary>
        /// <param name="resolution">resolution to check</param>
        /// <param name="scale">scale to check</param>
        /// <returns>True if the layer is visible at the indicated resolution.</returns>
        internal bool IsLayerVisible(double resolution, double scale)
        {
            // Checks run in this order: the Visible flag, then resolution, then scale, then time.
            // The first failing check hides the layer.
            if (!Visible)
            {
                return false;
            }

            // A NaN bound is ignored. With the default range of 0 to +Infinity every finite
            // resolution passes. With a maximum of 10, a resolution of 12 hides the layer.
            if ((resolution < MinimumResolution && !Double.IsNaN(MinimumResolution)) ||
                (resolution > MaximumResolution && !Double.IsNaN(MaximumResolution)))
            {
                return false;
            }

            // A NaN scale skips the scale test entirely.
            if (!double.IsNaN(scale))
            {
                if ((MinimumScale != 0 && scale > MinimumScale) || (MaximumScale != 0 && scale < MaximumScale))
                {
                    return false;
                }
            }

            // Time filters only when both the layer and its map have a time extent. Without a map
            // the test passes.
            var timeExtent = (Map == null) ? null : Map.TimeExtent;
            if (VisibleTimeExtent != null && timeExtent != null && !VisibleTimeExtent.Intersects(timeExtent))
            {
                return false;
            }

            return true;
        }

        #region Public Properties

        /// <summary>
        /// Gets or sets the minimum resolution at which the layer is visible.
        /// </summary>
        /// <remarks>
        /// A value of zero indicates that the layer is visible regardless
        /// of resolution.
        /// </remarks>
        [Category("Map")]
        [DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public double MinimumResolution
        {
            get { return (double)GetValue(MinimumResolutionProperty); }
            // Only sets through this CLR setter raise PropertyChanged. A direct SetValue or a
            // binding on the DP does not, because the DP has no change callback.
            set
            {
                SetValue(MinimumResolutionProperty, value);
                OnPropertyChanged("MinimumResolution");
            }
        }

        /// <summary>
        /// Gets or sets the maximum resolution at which the layer is visible.
        /// </summary>
        [Category("Map")]
        [DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public double MaximumResolution
        {
            get { return (double)GetValue(MaximumResolutionProperty); }
            // Same as MinimumResolution: notification comes from this setter, not from the DP.
            set { SetValue(MaximumResolutionProperty, value); OnPropertyChanged("MaximumResolution"); }
        }

        /// <summary>
        /// Gets or sets the unique name of this layer.
        /// </summary>
        /// <remarks>
        /// This name is arbitrary and does not affect the behavior or usage
        /// of the layer instance in any way. It is assigned to the
        /// <see cref="Map" /> generated element so that it can be referenced
        /// in script.
        /// </remarks>
        [Category("Map")]
        public string ID
        {
            get { return (string)GetValue(IDProperty); }
            // Same as MinimumResolution: notification comes from this setter, not from the DP.
            set { SetValue(IDProperty, value); OnPropertyChanged("ID"); }
        }

        /// <summary>
        /// Gets a value indicating whether the layer has been initialized and is ready for rendering.
        /// </summary>
        /// <value><c>true</c> if success; otherwise, <c>false</c>.</value>
        public bool IsInitialized { get; protected set; }

        /// <summary>
        /// Gets the spatial reference of the layer.
        /// </summary>
        public SpatialReference SpatialReference { get; protected set; }

        /// <summary>
        /// Gets a value indicating the error encountered during layer 
        /// initialization, if any.
        /// </summary>
        /// <remarks>
        /// This property may be referenced when initialization failure is
        /// detected. If the <see cref="Layer">Layer</see> object is used 
        /// outside the tag of the <see cref="Map">Map</see> object, or the
        /// InitializationFailed event has a handler, then the exception
        /// is expected to be handled by the developer by catching the
        /// exception when the <see cref="Map">Map</see> object is initialized
        /// or when the event is raised.
        /// </remarks>
        public Exception InitializationFailure { get; protected set; }

        /// <summary>
        /// Gets or sets a value indicating whether the layer is visible.
        /// </summary>
        [Category("Map")]
        public bool Visible
        {
            get { return (bool)GetValue(VisibleProperty); }
            // Notification and cancel or redraw come from OnVisiblePropertyChanged, so they also
            // run for a direct SetValue or a binding.
            set { SetValue(VisibleProperty, value); }
        }

        /// <summary>
        /// Gets the map that is referencing this layer.
        /// </summary>
        /// <value>The map.</value>
        [DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        protected internal Map Map
        {
            get { return _map; }
        }


        /// <summary>
        /// Notification of an change in the map reference by this layer.
        /// </summary>
        /// <param name="oldValue"></param>
        /// <param name="newValue"></param>
        protected virtual void OnMapChanged(Map oldValue, Map newValue)
        {
            // base implementation does nothing
        }

        /// <summary>
        /// The old map is detached before the new one is attached, so the layer never listens to
        /// two maps. Passing the same map twice leaves exactly one subscription.
        /// </summary>
        internal void RaiseMapChanged(Map oldMap, Map newMap)
        {
            if (oldMap != null)
            {
                oldMap.PropertyChanged -= Map_PropertyChanged;
            }
            if (newMap != null)
            {
                newMap.PropertyChanged += Map_PropertyChanged;
            }
            // _map is set before OnMapChanged, so overrides already see the new Map.
            _map = newMap;
            OnMapChanged(oldMap, newMap);
        }

        private void Map_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Map time only affects layers with their own VisibleTimeExtent, as IsLayerVisible
            // shows, so other layers skip the check.
            if (e.PropertyName == "TimeExtent" && VisibleTimeExtent != null)
            {
                //update layer visibility because timeExtent has changed
                this.Canvas.VerifyVisibility();
            }
        }

        #endregion

        internal Map _map;

        /// <summary>
        /// The rendering visual
        /// </summary>
        internal LayerCanvas Canvas
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public virtual void Initialize()
        {
            // This runs at most once. IsInitialized is set before Initialized is raised, so
            // handlers see true. Initialized is raised even when InitializationFailure is set, and
            // InitializationFailed follows.
            if (!IsInitialized)
            {
                IsInitialized = true;
                OnInitialized(new EventArgs());

                if (InitializationFailure != null)
                {
                    OnInitializationFailed(new EventArgs());
                }
            }
        }
    
        /// <summary>
        /// Called when a layer has been successfully initialized.
        /// </summary>
        /// <param name="e">EventArgs.</param>
        internal void OnInitialized(EventArgs e)
        {
            EventHandler<EventArgs> handler = Initialized;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    
        /// <summary>
        /// Called when a failure has occurred while initializing a layer.
        /// </summary>
        /// <param name="e">EventArgs.</param>
        internal void OnInitializationFailed(EventArgs e)
        {
            EventHandler<EventArgs> handler = InitializationFailed;
            // The failure is always logged, whether or not a handler exists.
            Log.Write(string.Format(Properties.Resources.Layer_IntializeFailed, this.GetType().FullName, ID), InitializationFailure);
            if (handler != null)
            {
                handler(this, e);
            }
            else if (!DesignerProperties.GetIsInDesignMode(this))
            {
                throw InitializationFailure;
            }
            OnPropertyChanged("InitializationFailure");
        }

        /// <summary>
        /// Called when progress has been made while drawing the layer
        /// </summary>
        /// <param name="progress"></param>
        internal void OnProgress(int progress)
        {
            // The percentage is stored before the event so handlers read the new value.
            this.progress = progress;
            if (Progress != null)
            {
                Progress(this, new ProgressEventArgs(progress));
            }
        }

        /// <summary>
        /// Identifies the Effect dependency property.
        /// </summary>
        public static readonly DependencyProperty EffectProperty =
            DependencyProperty.Register("Effect", typeof(Effect), typeof(Layer),
            new PropertyMetadata(null, OnEffectPropertyChanged));

        /// <summary>
        /// Gets or sets the shader effect applied to a layer.
        /// </summary>
        public Effect Effect
        {
            get
            {
                return (Effect)GetValue(EffectProperty);
            }
            set
            {
                SetValue(EffectProperty, value);
            }
        }

        private static void OnEffectPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A direct cast is used because this callback is registered only on Layer. The effect
            // is applied to the canvas that renders the layer.
            Layer layer = (Layer)d;
            layer.Canvas.Effect = e.NewValue as Effect;
        }

        /// <summary>
        /// Called when the layer properties' have changed.
        /// </summary>
        protected void OnLayerChanged()
        {
            if (LayerChanged != null)
            {
                LayerChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Notifies clients that a layer property has changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notifies the property change for a particular property.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
