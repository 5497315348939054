using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// A layer that contains visual content.  Elements can be added to the layer's children collection or
    /// data bound to the ItemsSource property.
    /// </summary>
    [ContentProperty("Children")]
    public class ElementLayer : Layer, ITimeAwareLayer
    {
        /// <summary>
        /// Creates an instance of the ElementLayer class.
        /// </summary>
        public ElementLayer()
        {
            // The collection is set per instance rather than as a metadata default, because a
            // reference-type default in property metadata would be shared by every ElementLayer.
            this.SetValue(ChildrenProperty, new ObservableCollection<UIElement>());
            this.Children.CollectionChanged += new NotifyCollectionChangedEventHandler(children_CollectionChanged);
        }

        /// <summary>
        /// Keeps Canvas in step with Children. Added and replacing items are not put on Canvas
        /// here; they reach it only when Draw runs PutInCanvas.
        /// </summary>
        void children_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                Canvas.Children.Clear();
                return;
            }

            // ObservableCollection raises Remove for one item at a time, so only the first old
            // item needs removing. Reset and Remove return without raising a layer change.
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                Canvas.Children.Remove(e.OldItems[0] as UIElement);
                return;
            }
            else if(e.Action == NotifyCollectionChangedAction.Replace)
                Canvas.Children.Remove(e.OldItems[0] as UIElement);

            OnLayerChanged();
        }

        #region LayerCanvas.Envelope Attached Property
        /// <summary>
        /// Envelope Attached DependencyProperty
        /// </summary>
        /// <remarks>This is used to place elements in the map at a specified envelope</remarks>
        public static readonly DependencyProperty EnvelopeProperty
            = DependencyProperty.RegisterAttached(
                "Envelope", 
                typeof(Envelope), 
                typeof(ElementLayer),
                new PropertyMetadata(OnElementExtentChanged));

        /// <summary>
        /// Copies the envelope into LayerCanvas.ExtentProperty, so every change of Envelope moves
        /// the element on the canvas.
        /// </summary>
        private static void OnElementExtentChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            d.SetValue(LayerCanvas.ExtentProperty, args.NewValue);
        }

        /// <summary>
        /// Sets the extent of the child element
        /// </summary>
        /// <param name="element">Child element</param>
        /// <param name="envelope">Envelope value</param>
        public static void SetEnvelope(UIElement element, Envelope envelope)
        {
            element.SetValue(EnvelopeProperty, envelope);
        }

        /// <summary>
        /// Gets the extent of the child element
        /// </summary>
        /// <param name="element">Child element</param>
        /// <returns>Envelope on the child element</returns>
        public static Envelope GetEnvelope(UIElement element)
        {
            return element.GetValue(EnvelopeProperty) as Envelope;
        }
        #endregion

        // Dependency property is readonly and unattached because it's 
        // not necessary to modify this property throughout off this class
        private static readonly DependencyProperty ChildrenProperty =
            DependencyProperty.Register("Children", typeof(ObservableCollection<UIElement>), typeof(ElementLayer), null);

        /// <summary>
        /// Gets a list containing the elements to render.
        /// </summary>
        public ObservableCollection<UIElement> Children
        {
            get { return (ObservableCollection<UIElement>)GetValue(ChildrenProperty); }
        }

        /// <summary>
        /// Gets the fullextent of the layer
        /// </summary>
        public override Envelope FullExtent
        {
            // Union of all child envelopes. Children without an envelope are skipped. Returns null
            // when Children is empty or no child has an envelope.
            get 
            {
                Envelope envelope = null;
                foreach (System.Windows.UIElement child in this.Children)
                {
                    var childEnvelope = ElementLayer.GetEnvelope(child);
                    if (childEnvelope != null)
                    {
                        if (envelope == null)
                            envelope = childEnvelope;
                        else
                            envelope = envelope.Union(childEnvelope);
                    }
                }
                return envelope;
            }
            // The extent is always derived from the children, so it cannot be set.
            protected set
            {
                throw new NotSupportedException();
            }
        }
        
        /// <summary>
        /// Every child must carry an Envelope. The first child without one throws, and the children
        /// after it are not placed in that pass.
        /// </summary>
        internal override void Draw(Envelope extent, double resolution, MapPoint canvasOrigin, bool useTransitions, bool isContinuous)
        {
            if (this.Canvas == null) return;

            TimeExtent timeInterval = (this as ITimeAwareLayer).TimeInterval;
            foreach (UIElement child in this.Children)
            {
                Envelope envelope = child.GetValue(ElementLayer.EnvelopeProperty) as Envelope;
                if (envelope == null)
                    throw new ArgumentException(Properties.Resources.ElementLayer_MissingEnvelopeProperty);

                PutInCanvas(child, timeInterval);
            }
        }

        /// <summary>
        /// A child is shown when the layer has no time interval, the child has no TimeExtent, or
        /// the two extents intersect; otherwise it is taken off Canvas. The Contains checks keep
        /// Add from running on an element that is already a child, which the panel would reject.
        /// </summary>
        private void PutInCanvas(UIElement child, TimeExtent timeInterval)
        {
            bool intersects = true;
            if(timeInterval != null) {
                TimeExtent envelope = child.GetValue(ElementLayer.TimeExtentProperty) as TimeExtent;
                intersects = envelope == null || envelope.Intersects(timeInterval);
            }

            if(intersects) {
                if(!Canvas.Children.Contains(child))
                    Canvas.Children.Add(child);
            } else {
                if(Canvas.Children.Contains(child))
                    Canvas.Children.Remove(child);
            }
        }

        /// <summary>
        /// Re-filters a single child when its TimeExtent changes. Only children that currently sit
        /// in an ElementLayer's canvas are reached this way; a child already filtered out has no
        /// parent and is re-evaluated at the next Draw.
        /// </summary>
        private static void OnElementTimeExtentChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            if(d is FrameworkElement) {
                FrameworkElement element = d as FrameworkElement;
                LayerCanvas canvas = element.Parent as LayerCanvas;
                if(canvas != null && canvas.Layer is ElementLayer) {
                    var timeInterval = (canvas.Layer as ITimeAwareLayer).TimeInterval;
                    // Without a layer interval every child stays shown, so there is nothing to
                    // re-filter.
                    if(timeInterval != null)
                        (canvas.Layer as ElementLayer).PutInCanvas(element, timeInterval);
                }
            }
        }

        #region TimeExtent attached property
        /// <summary>
        /// TimeExtent Attached DependencyProperty
        /// </summary>
        /// <remarks>This is used to time enable child items</remarks>
        public static readonly DependencyProperty TimeExtentProperty =
            DependencyProperty.RegisterAttached(
                "TimeExtent",
                typeof(TimeExtent),
                typeof(ElementLayer),
                new PropertyMetadata(OnElementTimeExtentChanged));

        /// <summary>
        /// Sets the TimeExtent attached property on the given object.
        /// This property is a TimeExtent that is used to filter the items from being displayed on the map.
        /// </summary>
        /// <param name="element">UIElement that is the item in this layer</param>
        /// <param name="timeExtent">The new value</param>
        public static void SetTimeExtent(UIElement element, TimeExtent timeExtent)
        {
            element.SetValue(TimeExtentProperty, timeExtent);
        }

        /// <summary>
        /// Gets the TimeExtent attached property from the given object.
        /// This property is a TimeExtent that is used to filter the items from being displayed on the map.
        /// </summary>
        /// <param name="element">UIElement that is the item in this layer</param>
        public static TimeExtent GetTimeExtent(UIElement element)
        {
            return element.GetValue(TimeExtentProperty) as TimeExtent;
        }
        #endregion

        #region ITimeAwareLayer Members

        /// <summary>
        /// Set only through the explicit ITimeAwareLayer.TimeInterval implementation.
        /// </summary>
        internal static readonly DependencyProperty TimeIntervalProperty = DependencyProperty.Register(
            "TimeInterval", typeof(TimeExtent), typeof(ElementLayer),
            new PropertyMetadata(OnTimeIntervalPropertyChanged)
            );

        TimeExtent ITimeAwareLayer.TimeInterval
        {
            get { return (TimeExtent)GetValue(TimeIntervalProperty); }
            set { SetValue(TimeIntervalProperty, value); }
        }

        /// <summary>
        /// A new interval triggers a layer change only once the layer has a canvas.
        /// </summary>
        private static void OnTimeIntervalPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if(d is ElementLayer && (d as ElementLayer).Canvas != null)
                (d as ElementLayer).OnLayerChanged();
        }
        #endregion
    }
}
