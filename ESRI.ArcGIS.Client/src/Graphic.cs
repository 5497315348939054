using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Tasks;
using ESRI.ArcGIS.Client.Graphics;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Represents a graphic on the map or in a graphics layer and includes a geometry, symbol, and attributes.
    /// </summary>
    [ContentProperty("Geometry")]
    public class Graphic : DependencyObject, INotifyPropertyChanged
    {
        private FrameworkElement mapTip; // Associated MapTip
        private global::ESRI.ArcGIS.Client.Geometry.Geometry geometry;
        private int zIndex;
        private Symbol symbol;
        internal bool IsGeometryDirty;
        internal bool _isDrawn;
        internal DataBinding _dataContext = new DataBinding();

        /// <summary>
        /// Initializes a new instance of the Graphic class.
        /// </summary>
        public Graphic()
        {
            Attributes = new ObservableDictionary();
        }

        /// <summary>
        /// Graphic finalizer
        /// </summary>
        ~Graphic()
        {
            // Detach symbol propertychanged
            if (_symbolPropertyChangedWeakEventListener != null)
            {
                _symbolPropertyChangedWeakEventListener.Detach();
                _symbolPropertyChangedWeakEventListener = null;
            }
        }

        /// <summary>
        /// Gets or sets the geometry to be used to draw the graphic.
        /// </summary>
        public global::ESRI.ArcGIS.Client.Geometry.Geometry Geometry
        {
            get
            {
                return geometry;
            }
            set
            {
                // Handlers move from the old geometry to the new one, so changes to a replaced
                // geometry raise no events here.
                if (geometry != value)
                {
                   
                    if (geometry!=null)
                    {
                       geometry.GeometryChanged -= geometry_GeometryChanged;
                    }

                    // The old geometry is captured before the field is overwritten, so listeners
                    // get both instances.
                    var e = new GeometryInstanceChangeEventArgs();
                    e.NewGeometry = value;
                    e.OldGeometry = geometry;

                    geometry = value;

                    if (geometry != null)
                        geometry.GeometryChanged += new EventHandler(geometry_GeometryChanged);

                    // PropertyChanged goes out first, then the internal instance change event.
                    raisePropertyChanged("Geometry");
                    raiseGeometryInstanceChanged(e);
                }
            }
        }

        internal class GeometryInstanceChangeEventArgs : EventArgs
        {
            public global::ESRI.ArcGIS.Client.Geometry.Geometry OldGeometry { get; set; }
            public global::ESRI.ArcGIS.Client.Geometry.Geometry NewGeometry { get; set; }
        }

        internal event EventHandler<GeometryInstanceChangeEventArgs> GeometryInstanceChanged;

        private void raiseGeometryInstanceChanged(GeometryInstanceChangeEventArgs e)
        {
            if (GeometryInstanceChanged != null)
            {
                GeometryInstanceChanged(this, e);
            }
        }

        /// <summary>
        /// A change inside the same geometry instance is reported under the same property name as a
        /// new instance.
        /// </summary>
        private void geometry_GeometryChanged(object sender, EventArgs e)
        {
            raisePropertyChanged("Geometry");
        }


        /// <summary>
        /// Gets or sets the symbol used to draw the graphic.
        /// </summary>
        public Symbol Symbol
        {
            get { return symbol; }
            set
            {
                if (symbol != value)
                {
                    // Do not raise symbol property changed if it is bound
                    // because it will be seen afterwards by the data context
                    if (_dataContext.Symbol == symbol)
                    {
                        symbol = value;
                        SetBoundedSymbol(value);
                    }
                    else
                        symbol = value;
                }
            }
        }
        internal void symbol_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Offsetting the marker symbol
            if (sender is MarkerSymbol)
            {
                // If we have OffsetX or OffsetY change, update the RenderTransform accordingly
                if (e.PropertyName == "OffsetX" || e.PropertyName == "OffsetY")
                {
                    GraphicElement element = GetElementReference();
                    if (element != null)
                    {
                        MarkerSymbol mSymbol = sender as MarkerSymbol;
                        TranslateTransform translate = element.RenderTransform as TranslateTransform;
                        // The cast assumes every drawn marker element carries a TranslateTransform
                        // as its RenderTransform; the negated offsets shift the element so an
                        // OffsetX of 5 moves it 5 pixels left.
                        translate.X = -mSymbol.OffsetX;
                        translate.Y = -mSymbol.OffsetY;
                    }
                    // Offset changes on a marker symbol end here, so they never fall through to
                    // the template check below.
                    return;
                }
            }

            // Recreate the symbol bindings if the control template property changes.
            //-----------------------------------------------------------------
            if (e.PropertyName == "ControlTemplate")
            {
                GraphicElement element = GetElementReference();
                if (element != null)
                {
                    // Control Template has changed - set new Template to get new control and bindings.
                    //---------------------------------------------------------------------------------
                    element.Template = ((Symbol)sender).ControlTemplate;
                }
            }
        }

        /// <summary>
        /// Updates the symbol exposed to bindings through the data context. Nothing happens when it
        /// is already current, so repeated calls raise no event and keep the element. Otherwise the
        /// element reference is cleared, so the graphic is drawn again with the new symbol.
        /// </summary>
        internal void SetBoundedSymbol(Symbol symbol, bool suppressEvent = false)
        {
            // If the symbol where changed by binding, do not raise symbol property changed,
            // just clear the graphic element and replace it the datacontext symbol
            if (_dataContext.Symbol != symbol)
            {
                _dataContext.Symbol = symbol;
                if (!suppressEvent)
                    raisePropertyChanged("Symbol");
                SetElementReference(null);
            }
        }

        /// <summary>
        /// Gets or sets a collection of attributes that are assigned to the graphic.
        /// </summary>
        public IDictionary<string, object> Attributes
        {
            get
            {
                return _dataContext.Attributes;
            }
            internal set
            {
                // The type check runs before the null check, so a null value is rejected here as
                // not observable and the null check below is never reached.
                if (!(value is ObservableDictionary))
                    throw new ArgumentException(Properties.Resources.Graphic_AttributesNotObservableDictionary, "Attributes");

                if (value == null)
                    throw new NullReferenceException(Properties.Resources.Graphic_AttributesIsNull);

                // Handlers move from the old dictionary to the new one, so edits to a replaced
                // dictionary no longer raise AttributeValueChanged.
                if (_dataContext.Attributes != value)
                {
                    if (_dataContext.Attributes != null)
                        (_dataContext.Attributes as ObservableDictionary).ValueChanged -= Graphic_ValueChanged;

                    _dataContext.Attributes = value;

                    if (_dataContext.Attributes != null)
                        (_dataContext.Attributes as ObservableDictionary).ValueChanged += Graphic_ValueChanged;

                    raisePropertyChanged("Attributes");
                }
            }
        }

        /// <summary>
        /// Raised when attribute value changed
        /// </summary>
        public event EventHandler<DictionaryChangedEventArgs> AttributeValueChanged;

        void Graphic_ValueChanged(object sender, DictionaryChangedEventArgs e)
        {
            // The handler is copied to a local so an unsubscribe on another thread between the
            // check and the call cannot leave a null delegate.
            EventHandler<DictionaryChangedEventArgs> temp = AttributeValueChanged;
            if (temp != null)
                temp(this, e);
        }

        /// <summary>
        /// Null when the attributes are not an ObservableDictionary; the setter above prevents that
        /// for anything set through it.
        /// </summary>
        internal ObservableDictionary ObservableAttributes { get { return _dataContext.Attributes as ObservableDictionary; } }

        /// <summary>
        /// Held weakly so the graphic does not keep its drawn element alive.
        /// </summary>
        private WeakReference elementReference; // GraphicElement instance
        private WeakEventListener<Graphic, object, PropertyChangedEventArgs> _symbolPropertyChangedWeakEventListener;
        private WeakReference ElementReference
        {
            get { return elementReference; }
            // Every assignment, even of the same reference, tears down the old element: it is
            // removed from its panel, its template and data context are cleared, and the symbol
            // listener is detached before the new element is wired up.
            set
            {
                // Subscribers are told before anything is torn down, so they still see the old
                // element.
                if (ElementReferenceChanging != null)
                    ElementReferenceChanging(this, EventArgs.Empty);

                // Detach symbol propertychanged
                if (_symbolPropertyChangedWeakEventListener != null)
                {
                    _symbolPropertyChangedWeakEventListener.Detach();
                    _symbolPropertyChangedWeakEventListener = null;
                }

                // Release key bindings for old GraphicElement and detach the binding source
                if (elementReference != null && elementReference.IsAlive && elementReference.Target != null)
                {
                    GraphicElement oldElement = elementReference.Target as GraphicElement;
                    // Assumes any parent of the element is a Panel.
                    if (oldElement.Parent != null)
                        (oldElement.Parent as Panel).Children.Remove(oldElement);

                    // Detach symbol bindings from the old instance
                    if (oldElement.Template != null)
                    {
                        // Clearing the template can throw for an element in the middle of layout;
                        // the error is ignored so the old element still loses its data context.
                        try
                        {
                            oldElement.Template = null; 
                        }
                        catch { }
                    }
                    (oldElement as FrameworkElement).DataContext = null;
                }

                // Update reference
                elementReference = value;

                // Bind to attributes for the new GraphicElement instance
                if (elementReference != null && elementReference.IsAlive && elementReference.Target != null)
                {
                    (elementReference.Target as FrameworkElement).DataContext = _dataContext;

                    // Link PropertyChange events to the symbol, to update render transform when
                    //    marker symbol offset changes
                    GraphicElement element = elementReference.Target as GraphicElement;
                    // The listener watches the symbol that the element holds, which may differ
                    // from the Symbol property when that one was never pushed to the data context.
                    if (element.Symbol != null)
                    {
                        var symb = element.Symbol;
                        // The weak listener lets the symbol raise events without keeping this
                        // graphic alive through the subscription.
                        _symbolPropertyChangedWeakEventListener = new WeakEventListener<Graphic, object, PropertyChangedEventArgs>(this);
                        _symbolPropertyChangedWeakEventListener.OnEventAction = (instance, source, eventArgs) => instance.symbol_PropertyChanged(source, eventArgs);

                        // OnDetachAction is executed when the listener is detached and should remove the original event handler
                        _symbolPropertyChangedWeakEventListener.OnDetachAction = (weakEventListener) => symb.PropertyChanged -= weakEventListener.OnEvent;
                        
                        symb.PropertyChanged += _symbolPropertyChangedWeakEventListener.OnEvent;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the GraphicElement instance
        /// </summary>
        internal GraphicElement GetElementReference()
        {
            // Returns null when no element was set or when it has already been collected.
            if (elementReference == null || !elementReference.IsAlive) return null;
            return elementReference.Target as GraphicElement;
        }

        /// <summary>
        /// Sets the GraphicElement instance
        /// </summary>
        internal void SetElementReference(GraphicElement element)
        {
            // Passing null detaches the current element without creating a new reference.
            if (element == null)
            {
                ElementReference = null;
                return;
            }

            // Create WeakReference for element.
            ElementReference = new WeakReference(element);

            // A new element takes the stored z-order, so a value set with SetZIndex before drawing
            // still applies.
            Canvas.SetZIndex(element, zIndex);
            if (element.Geometry != null)
                LayerCanvas.SetExtent(element, element.Geometry.Extent); 
        }
        
        /// <summary>
        /// Gets or sets a Feature maptip.
        /// </summary>
        public FrameworkElement MapTip
        {
            get { return mapTip; }
            set
            {
                if (mapTip != value)
                {
                    mapTip = value;
                    raisePropertyChanged("MapTip");
                }
            }
        }

        /// <summary>
        /// Occurs when the value of a graphic property changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private void raisePropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Gets or sets the temporal range of the graphic.
        /// </summary>
        public TimeExtent TimeExtent
        {
            get { return _dataContext.TimeExtent; }
            set
            {
                if (_dataContext.TimeExtent != value)
                {
                    _dataContext.TimeExtent = value;
                    raisePropertyChanged("TimeExtent");
                }
            }
        }

        #region Input events
        /// <summary>
        /// Occurs when the mouse pointer enters a graphic.
        /// </summary>
        public event MouseEventHandler MouseEnter;

        /// <summary>
        /// Occurs when the mouse pointer leaves a graphic.
        /// </summary>
        public event MouseEventHandler MouseLeave;

        /// <summary>
        /// Occurs when the mouse pointer moves while it is within the graphic.
        /// </summary>
        public event MouseEventHandler MouseMove;

        /// <summary>
        /// Occurs when the left mouse button is pressed within a graphic.
        /// </summary>
        public event MouseButtonEventHandler MouseLeftButtonDown;

        /// <summary>
        /// Occurs when the left mouse button is released while the pointer is within a graphic.
        /// </summary>
        public event MouseButtonEventHandler MouseLeftButtonUp;

        /// <summary>
        /// Occurs when the right mouse button is pressed while the pointer is within a graphic
        /// </summary>
        public event MouseButtonEventHandler MouseRightButtonDown;

        /// <summary>
        /// Occurs when the right mouse button is released while the pointer is within a graphic
        /// </summary>
        public event MouseButtonEventHandler MouseRightButtonUp;

        internal void RaiseMouseEnter(MouseEventArgs args)
        {
            if (MouseEnter != null)
                MouseEnter(this, args);
        }
        internal void RaiseMouseLeave(MouseEventArgs args)
        {
            if (MouseLeave != null)
                MouseLeave(this, args);
        }
        internal void RaiseMouseMove(MouseEventArgs args)
        {
            if (MouseMove != null)
                MouseMove(this, args);
        }
        internal void RaiseMouseLeftButtonDown(MouseButtonEventArgs args)
        {
            if (MouseLeftButtonDown != null)
                MouseLeftButtonDown(this, args);
        }
        internal void RaiseMouseLeftButtonUp(MouseButtonEventArgs args)
        {
            if (MouseLeftButtonUp != null)
                MouseLeftButtonUp(this, args);
        }
        internal void RaiseMouseRightButtonDown(MouseButtonEventArgs args)
        {
            if (MouseRightButtonDown != null)
                MouseRightButtonDown(this, args);
        }
        internal void RaiseMouseRightButtonUp(MouseButtonEventArgs args)
        {
            if (MouseRightButtonUp != null)
                MouseRightButtonUp(this, args);
        }

        #endregion

        /// <summary>
        /// Occurs when the graphic element is changed
        /// </summary>
        internal event EventHandler ElementReferenceChanging;

        /// <summary>
        /// Gets or sets a value indicating whether the graphic is highlighted.
        /// </summary>
        public bool Selected
        {
            get { return (bool)GetValue(SelectedProperty); }
            set { SetValue(SelectedProperty, value); }
        }

        /// <summary>
        /// Identifies the Selected DependencyProperty
        /// </summary>
        public static readonly DependencyProperty SelectedProperty =
            DependencyProperty.Register("Selected", typeof(bool), typeof(Graphic), new PropertyMetadata(false, OnSelectedPropertyChanged));

        private static void OnSelectedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Graphic graphic = d as Graphic;
            if (graphic != null)
            {
                // The visual state is updated before listeners hear of the change, so they see the
                // element already in its new state.
                graphic.ChangeVisualState(true);
                graphic.raisePropertyChanged("Selected");
            }
        }

        /// <summary>
        /// Selects the graphic
        /// </summary>
        public void Select()
        {
            SetValue(SelectedProperty, true);
        }

        /// <summary>
        /// Un selects the graphic
        /// </summary>
        public void UnSelect()
        {
            SetValue(SelectedProperty, false);
        }

        private void ChangeVisualState(bool useTransition)
        {
            GraphicElement element = GetElementReference();
            if (element != null)
            {
                element.ChangeVisualState(useTransition);
            }
        }

        /// <summary>
        /// Sets the z-order of the Graphic. The z-order determines the drawing order of graphics.  Graphics with a higher z-order are drawn in front of graphics with a lower z-order.
        /// </summary>
        public void SetZIndex(int value)
        {
            // The value is stored even with no element, so it can be applied when one is set
            // later.
            zIndex = value;

            GraphicElement element = GetElementReference();
            if (element != null)
                Canvas.SetZIndex(element, value);
        }

        /// <summary>
        /// Gets the value of the current drawing order (z-order) of the Graphic.
        /// </summary>
        public int GetZIndex()
        {
            return zIndex;
        }

        /// <summary>
        /// Stops the map from showing MapTip for this graphic
        /// </summary>
        internal bool DisableMapTip { get; set; }

        /// <summary>
        /// Gets the graphic layer to which the graphic is added. If not added, null is returned.
        /// </summary>
        internal GraphicsLayer Layer
        {
            get { return GetValue(GraphicsLayer.GraphicsLayerProperty) as GraphicsLayer; }
        }

        private Visibility visibility;
        internal Visibility Visibility
        { 
            get { return visibility; }
            set
            {
                // Assigning the same value does nothing and does not notify the layer.
                if (visibility != value)
                {
                    visibility = value;
                    GraphicElement element = GetElementReference();
                    if (element != null)
                    {
                        element.Visibility = visibility;
                        // Only visible graphics build their path, so hidden graphics skip that
                        // drawing work until they are shown.
                        if (visibility == Visibility.Visible)
                            element.SetPath();//optimization - draw on map only visible graphics
                    }
                    // The layer is told whether or not an element exists.
                    if (Layer != null)
                        Layer.OnGraphicVisibilityChanged(this);
                }
            }
        }
    }
}
