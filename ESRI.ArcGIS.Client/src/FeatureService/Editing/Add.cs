using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Tasks;

namespace ESRI.ArcGIS.Client.FeatureService.Editing
{
    /// <summary>
    /// Add is an EditTool that permits the addition of new Graphics to a FeatureLayer.
    /// </summary>
    /// <example>
    /// <code>
    /// //Example 1: Enable the Add control so that new features can be added to the FeatureLayer.
    /// private void Add_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    /// {
    ///   //Tell the Add control which Map Control and FeatureLayer to use.
    ///   xaml_add.Map = MyMap;
    ///   xaml_add.Layer = MyFeatureLayer;
    /// 
    ///   //Enable the xaml_add control so it waits for geometry to be added.
    ///   xaml_add.IsEnabled = true;
    /// }
    /// </code>
    /// <code>
    /// //Example 2: Use the Add control's object model to add a map point.
    /// //Note, assume _layer is a valid FeatureLayer that exists in the current context.
    /// Add edit = new Add();
    /// edit.Layer = _layer;
    /// edit.Execute(new MapPoint(50, 50));
    /// </code>
    /// </example>
    /// <remarks>
    /// In order to use the Add control, a valid FeatureLayer that allows additions must be set
    /// on the Layer property.
    /// 
    /// When enabled, the control waits for the user to draw a shape on the map control,
    /// which is then added to the feature layer. The attributes of the new feature are taken
    /// from the selected feature type and feature template, and from the default values of
    /// non-nullable editable fields.
    /// 
    /// After the graphic has been added to the layer, the AddCompleted event is raised
    /// with the added graphic.
    /// </remarks>
    ///  <since>2.2</since>
    internal sealed class Add : EditTool
    {
        private Draw _draw;
        private bool freehand = false;
        private bool autoComplete = false;
        private object featureType;

        private int layersQueried;
        private int layersToQuery;
        private List<Graphic> selectedGraphics = new List<Graphic>();
        
        /// <summary>
        /// Initializes a new instance of the Add class.
        /// </summary>
        public Add()
        {
        }

        private Draw draw
        {
            // The Draw control is created lazily and disabled, with its completion handler
            // attached exactly once. Every later access reuses the same instance.
            get
            {
                if (_draw == null)
                {
                    _draw = new Draw() { IsEnabled = false };
                    _draw.DrawComplete += new EventHandler<DrawEventArgs>(draw_DrawComplete);
                }
                return _draw;
            }
        }

        /// <summary>
        /// Get the symbol for the selected feature type and/or feature template
        /// </summary>
        /// <param name="Layer">The feature layer</param>
        /// <param name="featureType">The feature type</param>
        /// <param name="featureTemplate">The feature template</param>
        /// <param name="template">Optional. The resolved template.  If not specified it will be looked up using the other arguments.</param>
        /// <returns>The symbol</returns>
        internal static Symbol GetSymbol(FeatureLayer Layer, object featureType, string featureTemplate, FeatureTemplate template = null)
        {
            Symbol symbol = null;
            // A null symbol is returned for a missing layer or layer info, or for a layer that
            // does not allow adds. No exception is thrown here.
            if (Layer != null && Layer.LayerInfo != null && Layer.LayerInfo.IsAddAllowed)
            {
                //Set the prototype symbol.
                template = template ?? GetTemplate(Layer, featureType, featureTemplate);
                
                //Prototype symbol from template drawing tool
                if (template != null)
                {
                    // The template symbol is resolved against the layer's renderer. Only if that
                    // gives nothing is the renderer's default symbol used.
                    symbol = template.GetSymbol(Layer.Renderer);
                }

                //if symbol is null try use the renderer
                if (symbol == null && Layer.Renderer != null)
                {
                    symbol = Layer.Renderer.GetSymbol(null);
                }
            }
            return symbol;
        }

        private void SetDrawModeAndSymbol()
        {
            // A missing layer is a silent no-op. A layer that does exist but forbids adds throws
            // in the else branch below. The property setters that call this method can therefore
            // throw.
            if (Layer == null) return;

            if (Layer != null && Layer.LayerInfo != null && Layer.LayerInfo.IsAddAllowed)
            {
                FeatureTemplate template = GetTemplate(Layer, FeatureType, FeatureTemplate);
                Symbol symbol = GetSymbol(Layer, FeatureType, FeatureTemplate, template);
                if (draw != null)
                {
                    // A template's drawing tool takes precedence over the layer geometry type when
                    // choosing the draw mode.
                    if (template != null && template.DrawingTool != FeatureEditTool.None)
                    {
                        // Freehand overrides every template tool except Point, since a point
                        // cannot be drawn freehand.
                        if (Freehand && template.DrawingTool != FeatureEditTool.Point)
                        {
                            draw.DrawMode = ESRI.ArcGIS.Client.DrawMode.Freehand;
                        }
                        else
                        {
                            switch (template.DrawingTool)
                            {
                                case FeatureEditTool.Point:
                                    draw.DrawMode = ESRI.ArcGIS.Client.DrawMode.Point;
                                    break;
                                case FeatureEditTool.Line:
                                    draw.DrawMode = ESRI.ArcGIS.Client.DrawMode.Polyline;
                                    break;
                                case FeatureEditTool.Polygon:
                                case FeatureEditTool.AutoCompletePolygon:
                                    if (template.DrawingTool == FeatureEditTool.AutoCompletePolygon)
                                    {
                                        // This method only ever sets the autoComplete and freehand
                                        // fields to true. It does not clear them when the template
                                        // changes.
                                        this.autoComplete = true;
                                    }
                                    draw.DrawMode = ESRI.ArcGIS.Client.DrawMode.Polygon;
                                    break;
                                case FeatureEditTool.Ellipse:
                                    draw.DrawMode = ESRI.ArcGIS.Client.DrawMode.Ellipse;
                                    break;
                                case FeatureEditTool.Circle:
                                    draw.DrawMode = ESRI.ArcGIS.Client.DrawMode.Circle;
                                    break;
                                case FeatureEditTool.Rectangle:
                                    draw.DrawMode = ESRI.ArcGIS.Client.DrawMode.Rectangle;
                                    break;
                                case FeatureEditTool.Freehand:
                                case FeatureEditTool.AutoCompleteFreehand:
                                    if (template.DrawingTool == FeatureEditTool.AutoCompleteFreehand)
                                    {
                                        this.autoComplete = true;
                                    }
                                    // Setting the field directly, rather than the Freehand
                                    // property, avoids re-entering this method through the
                                    // property setter.
                                    this.freehand = true;
                                    draw.DrawMode = ESRI.ArcGIS.Client.DrawMode.Freehand;
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // Without a usable template, the mode follows the layer geometry type.
                        // Multipoint layers are drawn one point at a time. Any other type leaves
                        // the previous draw mode in place.
                        switch (Layer.LayerInfo.GeometryType)
                        {
                            case GeometryType.Envelope:
                                draw.DrawMode = ESRI.ArcGIS.Client.DrawMode.Rectangle;
                                break;
                            case GeometryType.MultiPoint:
                                draw.DrawMode = ESRI.ArcGIS.Client.DrawMode.Point;
                                break;
                            case GeometryType.Point:
                                draw.DrawMode = ESRI.ArcGIS.Client.DrawMode.Point;
                                break;
                            case GeometryType.Polygon:

                                if (Freehand)
                                {
                                    draw.DrawMode = ESRI.ArcGIS.Client.DrawMode.Freehand;
                                }
                                else
                                {
                                    draw.DrawMode = ESRI.ArcGIS.Client.DrawMode.Polygon;
                                }

                                break;
                            case GeometryType.Polyline:

                                if (Freehand)
                                {
                                    draw.DrawMode = ESRI.ArcGIS.Client.DrawMode.Freehand;
                                }
                                else
                                {
                                    draw.DrawMode = ESRI.ArcGIS.Client.DrawMode.Polyline;
                                }

                                break;
                        }
                    }

                    //Set the Draw control to use the same symbol.
                    if (symbol is FillSymbol)
                    {
                        FillSymbol fillSymbol = symbol as FillSymbol;

                        if (this.AutoComplete)
                        {
                            // In autocomplete mode only the template's outline is kept and the
                            // fill is made transparent, so features underneath stay visible while
                            // sketching.
                            draw.FillSymbol = new ESRI.ArcGIS.Client.Symbols.FillSymbol()
                            {
                                Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent),
                                BorderBrush = fillSymbol.BorderBrush,
                                BorderThickness = fillSymbol.BorderThickness
                            };
                        }
                        else
                        {
                            draw.FillSymbol = fillSymbol;
                        }

                        // Freehand and polyline sketches draw with the line symbol. That symbol is
                        // derived from the fill symbol's border: colour, thickness and, for the
                        // two known fill symbol types, the border style.
                        if (draw.DrawMode == ESRI.ArcGIS.Client.DrawMode.Freehand
                            || draw.DrawMode == ESRI.ArcGIS.Client.DrawMode.Polyline)
                        {
                            ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol lineSymbol = new SimpleLineSymbol()
                            {
                                Color = fillSymbol.BorderBrush,
                                Width = fillSymbol.BorderThickness
                            };

                            if (fillSymbol is ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleFillSymbol)
                            {
                                lineSymbol.Style = (fillSymbol as ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleFillSymbol).BorderStyle;
                            }
                            else if(fillSymbol is ESRI.ArcGIS.Client.FeatureService.Symbols.PictureFillSymbol)
                            {
                                lineSymbol.Style = (fillSymbol as ESRI.ArcGIS.Client.FeatureService.Symbols.PictureFillSymbol).BorderStyle;
                            }

                            draw.LineSymbol = lineSymbol;
                            // Returning here is intentional. Once the derived line symbol is set,
                            // the LineSymbol branch below must not run.
                            return;
                        }
                    }
                    else if (symbol is LineSymbol)
                    {
                        draw.LineSymbol = symbol as LineSymbol;
                    }
                }
            }
            else
            {
                // Editing a layer whose info is missing or that disallows adds is reported as
                // unsupported.
                throw new Exception(ESRI.ArcGIS.Client.Properties.Resources.FeatureLayer_EditNotSupported);
            }
        }

        /// <summary>
        /// Occurs when the value of the IsEnabled property changes
        /// </summary>
        protected override void OnIsEnabledChanged()
        {
            base.OnIsEnabledChanged();

            if (draw != null)
            {
                if (IsEnabled)
                {
                    // The map is assigned before Restart, so the Draw control is attached to the
                    // current map when it is re-enabled.
                    draw.Map = this.Map;
                    Restart();
                }
                // This also disables the Draw control when the tool is disabled.
                draw.IsEnabled = IsEnabled;
            }
        }

        /// <summary>
        /// Restart any active drawing process.
        /// </summary>
        public void Restart()
        {
            // Draw is toggled off and on around the reconfiguration so that a new mode and symbols
            // take effect and any sketch in progress is discarded.
            if (draw != null && IsEnabled)
            {
                draw.IsEnabled = false;
                SetDrawModeAndSymbol();
                draw.IsEnabled = true;
            }
        }

        // when the draw completes, send geometry to add method of the feature layer.
        private void draw_DrawComplete(object sender, DrawEventArgs e)
        {
            // Nothing happens unless a map is attached and the draw produced a shape. A null
            // geometry from the Draw control is ignored rather than added.
            if (this.Map != null && e.Geometry != null)
            {
                if (sender is Draw)
                {
                    // In non-continuous mode the Draw control is switched off before the add runs,
                    // so each enable yields at most one sketch.
                    if (!this.Continuous)
                    {
                        /*Turn drawing object back off once the add is done.*/
                        (sender as Draw).IsEnabled = false;
                    }

                    Geometry.Geometry convertedGeometry = e.Geometry;
                    //Convert geometry to match geometry type.
                    if (e.Geometry is Envelope)
                    {
                        // An envelope from the rectangle tool is reshaped to match the layer's
                        // geometry type. For point layers it is passed on unchanged.
                        if (this.Layer.LayerInfo.GeometryType == GeometryType.Polygon)
                        {
                            convertedGeometry = (e.Geometry as Envelope).AsPolygon();
                        }
                        else if (this.Layer.LayerInfo.GeometryType == GeometryType.Polyline)
                        {
                            convertedGeometry = (e.Geometry as Envelope).AsPolyline();
                        }
                    }
                    else if (e.Geometry is Polygon)
                    {
                        // A closed shape sketched for a line layer becomes a polyline, with each
                        // ring kept as one path.
                        if (this.Layer.LayerInfo.GeometryType == GeometryType.Polyline)
                        {
                            convertedGeometry = PolygonToPolyline(e.Geometry as Polygon);
                        }
                    }

                    /*Add feature*/
                    executeAdd(convertedGeometry);
                }
            }
        }

        /*Convert Polygon to Polyline using rings as paths*/
        private ESRI.ArcGIS.Client.Geometry.Polyline PolygonToPolyline(ESRI.ArcGIS.Client.Geometry.Polygon polygon)
        {
            // A missing polygon or a missing ring collection yields null. executeAdd then treats
            // that as an empty geometry and adds nothing.
            if (polygon == null || polygon.Rings == null) return null;
            Geometry.Polyline polyline = new Geometry.Polyline();
            foreach (PointCollection pointCollection in polygon.Rings)
            {
                // The ring collections themselves are added as paths, not copies. Changes to a
                // path are therefore visible through the source polygon.
                polyline.Paths.Add(pointCollection);
            }
            return polyline;
        }

        private void executeAdd(Geometry.Geometry geometry)
        {
            FeatureLayer layer = this.Layer;
            if (layer == null) return;

            /*Check for empty paths or rings*/
            if (this.Layer.LayerInfo.GeometryType == GeometryType.Polygon || this.Layer.LayerInfo.GeometryType == GeometryType.Polyline)
            {
                // Lines and areas with no usable paths or rings stop here, so no empty feature
                // reaches the layer.
                if (IsGeometryEmpty(geometry)) return;
            }

            if (this.Layer.LayerInfo.GeometryType == GeometryType.Polygon)
            {
                if (this.AutoComplete)
                {
                    // In autocomplete mode the sketch may be a polygon or a freehand polyline.
                    // Whether and how it is added is decided asynchronously in doAutoComplete.
                    doAutoComplete(geometry);
                }
                else
                {
                    if (Freehand)
                    {
                        // A freehand sketch for a polygon layer arrives as a polyline. It is
                        // closed into a single-ring polygon before it is added.
                        Polyline polyline = geometry as Polyline;
                        addFeature(closePolyline(polyline));
                    }
                    else
                    {
                        /*Ensure rings are clockwise*/
                        Polygon polygon = geometry as Polygon;
                        // Only the first ring is checked and, if it is counter-clockwise, reversed
                        // to clockwise. Any further rings are left as drawn.
                        if (!polygon.Rings[0].IsClockwise)
                        {
                            polygon.Rings[0] = polygon.Rings[0].Reverse();
                        }
                        addFeature(geometry);
                    }
                }
            }
            else if (this.Layer.LayerInfo.GeometryType == GeometryType.Polyline)
            {
                addFeature(geometry);
            }
            else
            {
                addFeature(geometry);
            }
        }

        /// <summary>
        /// This changes the polyline it is given: its first path gains a closing point and may be
        /// reversed. Only Paths[0] is used. For example, a path A,B,C becomes the ring A,B,C,A.
        /// </summary>
        private Polygon closePolyline(Polyline line)
        {
            //Close the path by repeating its first point.
            line.Paths[0].Add(line.Paths[0][0].Clone());
            //Ensure the ring is clockwise.
            if (!line.Paths[0].IsClockwise)
            {
                line.Paths[0] = line.Paths[0].Reverse();
            }

            // The spatial reference is carried over because the new polygon would otherwise have
            // none.
            Polygon polygon = new Polygon() { SpatialReference = line.SpatialReference };
            polygon.Rings.Add(line.Paths[0]);

            return polygon;
        }

        // Add a new feature to the featurelayer.
        private void addFeature(Geometry.Geometry geometry)
        {
            if (IsGeometryEmpty(geometry)) return;

            // A new GeometryService is created on every call. Subscribing SimplifyCompleted
            // therefore never stacks handlers on a shared instance. If no service URL is set,
            // GetGeometryService returns null and polygons are added without simplification.
            GeometryService geoSvc = GetGeometryService();
            if (geoSvc != null && geometry is Geometry.Polygon)
            {
                geoSvc.SimplifyCompleted += new EventHandler<GraphicsEventArgs>(GeometryService_SimplifyCompleted);
                IList<Graphic> toSimplify = new List<Graphic>();
                // The sketch is sent to the service in the map's spatial reference.
                geometry.SpatialReference = this.Map.SpatialReference;
                toSimplify.Add(new Graphic() { Geometry = geometry });
                // AutoNormalize is switched off here even though GetGeometryService copies it from
                // Map.WrapAround. Simplify requests therefore never normalize.
                geoSvc.AutoNormalize = false;
                // This is asynchronous. The feature is added, and AddCompleted raised, only in
                // GeometryService_SimplifyCompleted. If the request fails, nothing is added.
                geoSvc.SimplifyAsync(toSimplify);
            }
            else
            {
                addSimplifiedFeature(geometry);
            }
        }

        private void GeometryService_SimplifyCompleted(object sender, GraphicsEventArgs e)
        {
            if (e != null && e.Results != null)
            {
                // Each returned graphic becomes its own feature. An empty result adds nothing.
                foreach (Graphic g in e.Results)
                {
                    addSimplifiedFeature(g.Geometry);
                }
            }
        }

        private void addSimplifiedFeature(Geometry.Geometry geometry)
        {
            // The emptiness check is repeated because results from the geometry service or
            // autocomplete can be empty even when the sketch was not.
            if (IsGeometryEmpty(geometry)) return;

            /*Apply default Z*/
            if (this.Layer != null && this.Layer.LayerInfo != null && this.Layer.LayerInfo.EnableZDefaults && !double.IsNaN(this.Layer.LayerInfo.ZDefault))
            {
                // The default Z is applied only when Z defaults are enabled and ZDefault is a
                // number. Coordinates that already carry a Z keep it.
                ApplyDefaultZ(geometry, this.Layer.LayerInfo.ZDefault);
            }

            //The Graphic to represent the addition.
            Graphic graphic = new Graphic();
            graphic.Geometry = geometry;


            //Apply prototype of feature type or template
            FeatureTemplate template = GetTemplate(Layer, FeatureType, FeatureTemplate);
            // Attributes are filled in a fixed order. The template's prototype values go in first,
            // and field defaults only fill keys that are still absent, so a template value always
            // wins over a field default.
            graphic.Attributes.Clear();
            if (template != null)
            {
                foreach (KeyValuePair<string, object> attribute in template.PrototypeAttributes)
                {
                    graphic.Attributes.Add(attribute.Key, attribute.Value);
                }
            }

            //Add default values and not null attributes
            foreach (Field f in this.Layer.LayerInfo.Fields)
            {
                // Read-only fields are skipped, as are fields the template already supplied.
                if (!graphic.Attributes.ContainsKey(f.Name) && f.Editable)
                {
                    // Nullable fields get no entry. Non-nullable fields get their domain or type
                    // default, and that is added only when it is not null.
                    var value = f.Nullable ? null : Field.GetDefaultValue(f.Domain, f.Type);
                    if(value != null)
                        graphic.Attributes.Add(f.Name, value);
                }
            }

            //Add the new Graphic to the GraphicsLayer.
            Layer.Graphics.Add(graphic);
            IList<Graphic> graphics = new List<Graphic>() { graphic };

            // The event is raised only after the graphic is in Layer.Graphics, and it carries
            // exactly one graphic.
            OnAddCompleted(this, new GraphicsEventArgs(graphics, null));
        }

        private void ApplyDefaultZ(ESRI.ArcGIS.Client.Geometry.Geometry geometry, double z)
        {
            if(geometry is MapPoint)
            {
                var pointGeom = geometry as MapPoint;
                // Only a missing (NaN) Z is filled, so any Z already present from the sketch or
                // from the service is preserved.
                if (double.IsNaN(pointGeom.Z))
                {
                    pointGeom.Z = z;
                }
            }
            else if(geometry is MultiPoint)
            {
                foreach (var point in (geometry as MultiPoint).Points)
                {

                    if (double.IsNaN(point.Z))
                    {
                        point.Z = z;
                    }

                }
            }
            else if(geometry is Envelope)
            {
                var envGeom = geometry as Envelope;
                // ZMin and ZMax are filled independently, so an envelope with one bound set keeps
                // that bound and gets z for the other.
                if (double.IsNaN(envGeom.ZMin))
                {
                    envGeom.ZMin = z;
                }
                if(double.IsNaN(envGeom.ZMax))
                {
                    envGeom.ZMax = z;
                }
            }
            else if(geometry is Polygon || geometry is Polyline)
            {
                IEnumerable<PointCollection> pointCollections = null;
                if(geometry is Polygon)
                {
                    pointCollections = (geometry as Polygon).Rings;
                }
                else if (geometry is Polyline)
                {
                    pointCollections = (geometry as Polyline).Paths;
                }

                if (pointCollections != null)
                {
                    foreach (PointCollection collection in pointCollections)
                    {
                        // Every vertex of every ring or path is visited. Points that already have
                        // a Z are left unchanged.
                        foreach (MapPoint point in collection)
                        {
                            if (double.IsNaN(point.Z))
                            {
                                point.Z = z;
                            }
                        }
                    }
                }
            }

        }

        private static FeatureTemplate GetTemplate(FeatureLayer Layer, object FeatureType, string FeatureTemplate)
        {
            FeatureTemplate template = null;
            // The layer-level templates are the fallback. If the feature type is known to the
            // layer, its own templates replace them entirely rather than being merged.
            IDictionary<string, FeatureTemplate> templates = Layer.LayerInfo.Templates;
            if (FeatureType != null && Layer.LayerInfo.FeatureTypes != null && Layer.LayerInfo.FeatureTypes.ContainsKey(FeatureType))
            {
                templates = Layer.LayerInfo.FeatureTypes[FeatureType].Templates;
            }
            // A null or empty template set yields null. Callers then fall back to the renderer
            // symbol and to the layer's geometry type for the draw mode.
            if (templates != null && templates.Count > 0)
            {
                // A named template is used only if it exists in the chosen set. An unknown or
                // empty name falls through to the first non-null template in dictionary
                // enumeration order.
                if (!string.IsNullOrEmpty(FeatureTemplate) && templates.ContainsKey(FeatureTemplate))
                {
                    template = templates[FeatureTemplate];
                }
                else
                {
                    foreach (var t in templates)
                    {
                        if (t.Value != null)
                        {
                            template = t.Value;
                            break;
                        }
                    }
                }
            }
            return template;
        }

        #region Autocomplete Polygon

        /// <summary>
        /// The collection of layers that support autocomplete.
        /// </summary>
        public IEnumerable<FeatureLayer> PolygonLayers { get; set; }

        /// <summary>
        /// Previously selected Polygons that can be used for autocomplete operator
        /// </summary>
        /// <since>3.0</since>
        public IEnumerable<Graphic> SelectedPolygons { get; set; }

        /// <summary>
        /// The feature layer that new features are added to.
        /// </summary>
        public FeatureLayer Layer { get; set; }

        /// <summary>
        /// The type that features should be  when adding features with shared feature types.
        /// </summary>
        public object FeatureType
        {
            get { return featureType; }
            set
            {
                if (featureType != value)
                {
                    // The draw mode and symbol are recomputed only on a real change. If the layer
                    // is missing, nothing is recomputed. If the layer forbids adds, an exception
                    // is thrown.
                    featureType = value;
                    SetDrawModeAndSymbol();
                }
            }
        }

        /// <summary>
        /// The name of the feature template used for new features.
        /// </summary>
        public string FeatureTemplate { get; set; }

        /// <summary>
        /// Gets or sets the credentials to access the geometry service.
        /// </summary>
        /// <value>The credentials.</value>
        /// <since>3.0</since>
        public System.Net.ICredentials GeometryServiceCredentials { get; set; }

        private GeometryService GetGeometryService()
        {
            // A null return means no geometry service. Callers treat that as "skip simplify or
            // autocomplete".
            if (string.IsNullOrEmpty(this.GeometryServiceUrl)) return null;

            // A fresh instance is created per request, so each request carries its own event
            // subscription. This reads Map.WrapAround, so a map must be set.
            GeometryService svc = new GeometryService()
            {
                ProxyURL = this.ProxyUrl,
                Url = this.GeometryServiceUrl,
                AutoNormalize = this.Map.WrapAround,
                Credentials = GeometryServiceCredentials
            };
            return svc;
        }

        /// <summary>
        /// The geometry service to assist with autocomplete capabilities.
        /// </summary>
        public string GeometryServiceUrl { get; set; }

        /// <summary>
        /// The proxy URL to use if geometry service will be accessed across different domains.
        /// </summary>
        public string ProxyUrl { get; set; }

        /// <summary>
        /// Gets or sets a value that determines if the layers support autocomplete.
        /// </summary>
        public bool AutoComplete
        {
            get { return autoComplete; }
            set
            {
                if (autoComplete != value)
                {
                    autoComplete = value;
                    SetDrawModeAndSymbol();
                }
            }
        }
        /// <summary>
        /// Gets or sets a value that determines if features in the given PolygonLayers that intersect the new shape are queried and used to AutoComplete it.
        /// </summary>
        /// <since>3.0</since>
        public bool AutoSelect { get; set; }
        /// <summary>
        /// True if this is a freehand shape based on editor's assigned mode.
        /// </summary>
        public bool Freehand
        {
            get { return freehand; }
            set
            {
                if (freehand != value)
                {
                    freehand = value;
                    SetDrawModeAndSymbol();
                }
            }
        }

        private void doAutoComplete(Geometry.Geometry geometry)
        {
            // If the user wants autocomplete but hasn't specified a geometry service or a list
            // of layers then ignore the autocomplete option
            if (string.IsNullOrEmpty(GeometryServiceUrl)
                || this.Map == null
                || geometry == null
                || (PolygonLayers == null || !PolygonLayers.GetEnumerator().MoveNext()) &&
                   (SelectedPolygons == null || !SelectedPolygons.GetEnumerator().MoveNext()) ||
                   !(geometry is Polygon) && !(geometry is Polyline)) return;

            selectedGraphics.Clear();

            /*If supplied with the SelectedPolygons, call AutoComplete*/
            if (SelectedPolygons != null && SelectedPolygons.GetEnumerator().MoveNext())
            {
                // selectedGraphics is the list that later feeds Relation and AutoComplete.
                // RelationCompleted only acts while it is non-empty.
                selectedGraphics.AddRange(SelectedPolygons);
                CallRelation(geometry);
                return;
            }

            /*Query to determine if the sketch graphic intersects any selected features*/
            if (AutoSelect)
            {
                // The counters must be reset and the total known before any query is issued.
                // Otherwise an early response could match a partial count.
                InitializeLayerCount();
                foreach (FeatureLayer layer in PolygonLayers)
                {
                    CallQuery(geometry, layer);
                }
            }
            else
            {
                //User doesn't want autoselect, but they set autocomplete, just insert the shape.
                Polygon polygon = geometry is Geometry.Polygon ? geometry as Polygon : closePolyline(geometry as Polyline);
                addFeature(polygon);
            }
        }

        private void InitializeLayerCount()
        {
            // layersToQuery counts PolygonLayers at this moment. If the collection changes
            // afterwards, the counts no longer line up.
            layersToQuery = 0;
            layersQueried = 0;
            foreach (FeatureLayer layer in PolygonLayers)
            {
                ++layersToQuery;
            }
        }

        #region GeometryService.Relation

        private void CallRelation(Geometry.Geometry geometry)
        {
            GeometryService geoSvc = GetGeometryService();
            if (geoSvc != null)
            {
                IList<Graphic> target = new List<Graphic>() { new Graphic() { Geometry = geometry } };
                geoSvc.RelationCompleted += new EventHandler<RelationEventArgs>(GeometryService_RelationCompleted);
                // The sketch travels as user state so that RelationCompleted can add or
                // autocomplete it.
                geoSvc.RelationAsync(selectedGraphics, target, GeometryRelation.esriGeometryRelationIntersection, null, geometry);
            }
        }

        #endregion

        #region Query

        private void CallQuery(Geometry.Geometry geometry, FeatureLayer layer)
        {
            if (geometry == null || layer == null) return;

            // Server-side selection cannot see a non-autosaving layer's pending local edits, so
            // querying such a layer throws instead.
            if (!layer.AutoSave && layer.HasEdits)
            {
                throw new Exception(string.Format(Properties.Resources.SpatialQuery_SelectionWithUnsavedEditsNotSupported, new object[] { geometry.GetType().Name }));
            }

            QueryTask task = new QueryTask(layer.Url);
            task.ProxyURL = layer.ProxyUrl;
            task.Token = layer.Token;
            task.Credentials = layer.Credentials;
            Query query = new Query()
            {
                Where = layer.Where,
                ReturnGeometry = true,
                SpatialRelationship = SpatialRelationship.esriSpatialRelIntersects,
                Geometry = geometry
            };

            //PERF: return only the objectId field
            string objectIdField = null;
            if (layer.LayerInfo != null && !string.IsNullOrEmpty(layer.LayerInfo.ObjectIdField))
            {
                objectIdField = layer.LayerInfo.ObjectIdField;
            }
            //Throw the error
            if (string.IsNullOrEmpty(objectIdField))
            {
                throw new Exception(string.Format(Properties.Resources.FeatureLayer_MissingField, "ObjectIdField"));
            }

            //Set outfield
            query.OutFields.Add(objectIdField);

            if (this.Map.SpatialReference != null)
            {
                query.OutSpatialReference = this.Map.SpatialReference;
            }

            task.ExecuteCompleted += new EventHandler<QueryEventArgs>(Query_ExecuteCompleted);
            task.Failed += new EventHandler<TaskFailedEventArgs>(Query_Failed);
            // The user state is the pair geometry and layer. Both completion handlers rely on this
            // exact two-element shape.
            task.ExecuteAsync(query, new object[] { geometry, layer });
        }

        #endregion

        #endregion // Autocomplete polygon

        #region GeometryService_RelationCompleted

        private void GeometryService_RelationCompleted(object sender, RelationEventArgs e)
        {
            Geometry.Geometry geometry = e.UserState as Geometry.Geometry;
            // Results that arrive after selectedGraphics has been emptied are ignored.
            if (geometry != null && selectedGraphics.Count >0) //may be asynchronous callback after user cancels autocomplete operation
            {
                // Any intersecting pair between the selected polygons and the sketch triggers
                // autocomplete. No intersection means the sketch is added as drawn.
                bool callAutoCompletore = e.Results != null && e.Results.Count > 0;
                AddFeatureOrCallAutoComplete(geometry, callAutoCompletore);
            }
        }
        #endregion // GeometryService_RelationCompleted

        #region Query_Failed

        private void Query_Failed(object sender, TaskFailedEventArgs e)
        {
            // A failed query still counts as answered, so one failing layer does not prevent the
            // feature from being added once the others respond.
            layersQueried++;

            object[] userArgs = e.UserState as object[];
            if (userArgs != null && userArgs.Length == 2)
            {
                Geometry.Geometry geometry = userArgs[0] as Geometry.Geometry;

                AddWhenAllLayersAreQueried(geometry);
            }
        }

        #endregion //Query_Failed

        #region Query_ExecuteCompleted

        private void Query_ExecuteCompleted(object sender, QueryEventArgs e)
        {
            // Every response is counted before any checks, for the same reason as in Query_Failed.
            layersQueried++;
            object[] userArgs = e.UserState as object[];
            if (userArgs != null && userArgs.Length == 2)
            {
                Geometry.Geometry geometry = userArgs[0] as Geometry.Geometry;
                FeatureLayer layer = userArgs[1] as FeatureLayer;
                if (geometry != null && layer != null)
                {
                    if (e.FeatureSet != null && e.FeatureSet.Features != null && e.FeatureSet.Features.Count > 0)
                    {
                        List<object> oids = new List<object>();
                        foreach (Graphic g in e.FeatureSet.Features)
                        {
                            oids.Add(g.Attributes[e.FeatureSet.ObjectIdFieldName]);
                        }

                        //Find the graphics with the objectids.
                        List<Graphic> foundGraphics = new List<Graphic>();
                        foreach (Graphic g in layer.Graphics)
                        {
                            // Graphics already selected in the layer are included as well as the
                            // query matches, so the autocomplete source can be larger than the
                            // query result.
                            if (g.Selected || oids.Contains(g.Attributes[e.FeatureSet.ObjectIdFieldName]))
                            {
                                foundGraphics.Add(g);
                            }
                        }

                        selectedGraphics.AddRange(foundGraphics.ToArray());
                    }

                    // Layers whose query returned no features still count toward completion.
                    AddWhenAllLayersAreQueried(geometry);
                }
            }
        }

        private void AddWhenAllLayersAreQueried(Geometry.Geometry geometry)
        {
            // Only the last response to arrive, successful or failed, proceeds to add or
            // autocomplete.
            if (this.layersToQuery == this.layersQueried)
            {
                var hasGraphics = this.selectedGraphics != null && this.selectedGraphics.Count > 0;
                AddFeatureOrCallAutoComplete(geometry, hasGraphics);
            }
        }

        private void AddFeatureOrCallAutoComplete(Geometry.Geometry geometry, bool callAutoComplete)
        {
            if (callAutoComplete && selectedGraphics != null && selectedGraphics.Count > 0)
            {
                // The autocomplete operation takes the sketch as a polyline, so a polygon sketch
                // is converted ring by ring.
                Polyline polyline = geometry is Polyline ? geometry as Polyline : ConvertToPolylineOrNull(geometry as Polygon);
                CallAutoComplete(selectedGraphics, polyline);
            }
            else
            {
                // The fallback always adds a polygon. A freehand polyline is closed first.
                Polygon polygon = geometry is Polygon ? geometry as Polygon : closePolyline(geometry as Polyline);
                addFeature(polygon);
            }
        }

        #endregion // Query_ExecuteCompleted

        #region CallAutoComplete

        private void CallAutoComplete(IList<Graphic> selected, Polyline polyline)
        {
            GeometryService geoSvc = GetGeometryService();
            if (geoSvc != null && selected != null && selected.Count > 0)
            {
                //Use the map's spatial reference.
                selected[0].Geometry.SpatialReference = this.Map.SpatialReference;
                IList<Graphic> sketch = new List<Graphic>() { new Graphic() { Geometry = polyline } };
                geoSvc.AutoCompleteCompleted += new EventHandler<GraphicsEventArgs>(GeometryService_AutoCompleteCompleted);
                // This is asynchronous. Its results go straight to addSimplifiedFeature, so they
                // skip the simplify step.
                geoSvc.AutoCompleteAsync(selected, sketch);
            }
        }

        private void GeometryService_AutoCompleteCompleted(object sender, GraphicsEventArgs e)
        {
            //Add the results of the autocomplete operation, the complete polygon.
            if (e.Results != null && e.Results.Count > 0)
            {
                foreach (Graphic g in e.Results)
                {
                    addSimplifiedFeature(g.Geometry);
                }
            }
        }

        #endregion // CallAutoComplete

        private Polyline ConvertToPolylineOrNull(Polygon polygon)
        {
            if (polygon != null)
            {
                // The result keeps the polygon's spatial reference. PolygonToPolyline does not do
                // this.
                Polyline polyline = new Polyline() { SpatialReference = polygon.SpatialReference };
                foreach (PointCollection point in polygon.Rings)
                {
                    polyline.Paths.Add(point);
                }
                return polyline;
            }
            // A null polygon gives a null sketch, which is then sent to the autocomplete service
            // as is.
            return null;
        }

        private void OnAddCompleted(object sender, GraphicsEventArgs e) 
        {
            // The delegate is tested for null because raising an event with no subscribers would
            // throw.
            if(AddCompleted != null) 
            { 
                AddCompleted(sender, e); 
            } 
        }
        
        /// <summary>
        /// Event raised after a new graphic has been added to the feature layer.
        /// The event arguments contain the added graphic.
        /// </summary>
        /// <since>3.0</since>
        public event EventHandler<GraphicsEventArgs> AddCompleted;
        /// <summary>
        /// Execute the addition operation.
        /// </summary>
        /// <param name="toAdd">The geometry to add.</param>
        public void Execute(Geometry.Geometry toAdd)
        {
            /*Add feature*/
            executeAdd(toAdd);
        }
    }
}
