/*
 * Reads the brush and size of a symbol and builds a copy of it with a new brush, size and opacity,
 * handling both the FSym symbol types and the symbol types of this namespace. IsSupportedSymbol
 * lists the kinds accepted, GetSymbolBrush and GetSymbolSize read the single brush and size value
 * each kind carries, and GetInterpolatedSymbol writes replacement values into a new symbol of the
 * same kind. ClonedBrush gives GetSymbolBrush and GetInterpolatedSymbol new brush instances, so
 * opacity changes made to those results land on copies. Type tests run in order and the first
 * match wins, and a null brush or a NaN opacity keeps the source value.
 */
using System.Windows.Media;
using W = System.Windows.Media;
using FSym = ESRI.ArcGIS.Client.FeatureService.Symbols;

namespace ESRI.ArcGIS.Client.Symbols
{
    /// <summary>
    /// Every member is static and works only on its arguments, so the class holds no state between
    /// calls.
    /// </summary>
    internal class SymbolInterpolatorUtility
    {
        /// <summary>
        /// Checks whether the given symbol is Supported in renderers
        /// </summary>
        /// <param name="Symbol">Symbol to check</param>
        /// <returns>true when is supported, false otherwise</returns>
        internal static bool IsSupportedSymbol(Symbol symbol)
        {
            // Each is test also accepts subclasses, while the last test compares the exact runtime
            // type, so a class derived from FillSymbol counts only if it passes one of the earlier
            // tests. A null symbol fails every is test and then throws NullReferenceException at
            // GetType.
            return symbol is FSym.PictureMarkerSymbol
                || symbol is FSym.PictureFillSymbol
                || symbol is FSym.SimpleMarkerSymbol
                || symbol is FSym.SimpleLineSymbol
                || symbol is FSym.SimpleFillSymbol

                || symbol is SimpleMarkerSymbol
                || symbol is SimpleLineSymbol
                || symbol is SimpleFillSymbol
                || symbol is PictureMarkerSymbol
                || symbol is PictureFillSymbol
                || symbol is CartographicLineSymbol
                || symbol is TextSymbol
                || typeof(FillSymbol) == symbol.GetType();
        }

        /// <summary>
        /// Gets the brush of the given symbol
        /// </summary>
        /// <param name="Symbol">Symbol to get critical prop</param>
        /// <returns>The brush</returns>
        internal static Brush GetSymbolBrush(Symbol symbol)
        {
            // Stays null when the symbol matches no branch, including a null symbol, and the
            // method then returns null; the branches are tested in order and the first match wins.
            Brush br = null;
            if (symbol is FSym.PictureMarkerSymbol)
            {
                br = (symbol as FSym.PictureMarkerSymbol).Color;
            }
            else if (symbol is FSym.SimpleMarkerSymbol)
            {
                br = (symbol as FSym.SimpleMarkerSymbol).Color;
            }
            else if (symbol is TextSymbol)
            {
                // A text symbol's brush is its Foreground.
                br = (symbol as TextSymbol).Foreground;
            }
            else if (symbol is SimpleMarkerSymbol)
            {
                br = (symbol as SimpleMarkerSymbol).Color;
            }
            else if (symbol is LineSymbol)
            {
                // Any LineSymbol, including subclasses not tested above, gives its Color.
                br = (symbol as LineSymbol).Color;
            }
            else if (symbol is FillSymbol)
            {
                // A fill symbol reports its Fill, not its BorderBrush.
                br = (symbol as FillSymbol).Fill;
            }

            // The symbol's own brush is not returned: ClonedBrush gives a new instance, or null
            // when br is null or of a brush type it does not copy, so a caller can scale the
            // result's Opacity without altering the symbol.
            return ClonedBrush(br);
        }

        /// <summary>
        /// Copies a brush by creating a new instance of the same WPF brush type and assigning its
        /// properties one by one. Reference-typed values such as transforms, ImageSource, Drawing
        /// and Visual are assigned, so the copy shares those objects with the source; only gradient
        /// stops are rebuilt. A newly created brush is not frozen, so its Opacity can be changed
        /// even when the source brush is frozen. Returns null for null input and for any brush type
        /// outside the six handled here.
        /// </summary>
        private static W.Brush ClonedBrush(W.Brush brush)
        {
            W.Brush outBrush = null;

            if (brush is W.SolidColorBrush)
            {
                W.SolidColorBrush in_brush = brush as W.SolidColorBrush;
                // Opacity is copied as it stands, so a later multiply in GetInterpolatedSymbol
                // starts from the source value.
                outBrush = new W.SolidColorBrush()
                {
                    Color = in_brush.Color,
                    Opacity = in_brush.Opacity,
                    RelativeTransform = in_brush.RelativeTransform,
                    Transform = in_brush.Transform
                };
            }
            else if (brush is W.ImageBrush)
            {
                W.ImageBrush in_brush = brush as W.ImageBrush;
                // The TileBrush layout settings (alignment, stretch, tiling, viewbox and viewport
                // with their units) carry over so the image lays out as in the source.
                outBrush = new W.ImageBrush()
                {
                    ImageSource = in_brush.ImageSource,
                    Opacity = in_brush.Opacity,
                    AlignmentX = in_brush.AlignmentX,
                    AlignmentY = in_brush.AlignmentY,
                    RelativeTransform = in_brush.RelativeTransform,
                    Transform = in_brush.Transform,
                    Stretch = in_brush.Stretch,
                    TileMode = in_brush.TileMode,
                    Viewbox = in_brush.Viewbox,
                    ViewboxUnits = in_brush.ViewboxUnits,
                    Viewport = in_brush.Viewport,
                    ViewportUnits = in_brush.ViewportUnits
                };
            }
            else if (brush is W.DrawingBrush)
            {
                W.DrawingBrush in_brush = brush as W.DrawingBrush;
                // Takes the same TileBrush settings as the ImageBrush branch; the Drawing object
                // itself is shared with the source.
                outBrush = new W.DrawingBrush()
                {
                    Drawing = in_brush.Drawing,
                    Opacity = in_brush.Opacity,
                    AlignmentX = in_brush.AlignmentX,
                    AlignmentY = in_brush.AlignmentY,
                    RelativeTransform = in_brush.RelativeTransform,
                    Transform = in_brush.Transform,
                    Stretch = in_brush.Stretch,
                    TileMode = in_brush.TileMode,
                    Viewbox = in_brush.Viewbox,
                    ViewboxUnits = in_brush.ViewboxUnits,
                    Viewport = in_brush.Viewport,
                    ViewportUnits = in_brush.ViewportUnits
                };
            }
            else if (brush is W.VisualBrush)
            {
                W.VisualBrush in_brush = brush as W.VisualBrush;
                // The Visual is assigned, not duplicated, so the copy paints the same element as
                // the source.
                outBrush = new W.VisualBrush()
                {
                    Visual = in_brush.Visual,
                    Opacity = in_brush.Opacity,
                    AutoLayoutContent = in_brush.AutoLayoutContent,
                    AlignmentX = in_brush.AlignmentX,
                    AlignmentY = in_brush.AlignmentY,
                    RelativeTransform = in_brush.RelativeTransform,
                    Transform = in_brush.Transform,
                    Stretch = in_brush.Stretch,
                    TileMode = in_brush.TileMode,
                    Viewbox = in_brush.Viewbox,
                    ViewboxUnits = in_brush.ViewboxUnits,
                    Viewport = in_brush.Viewport,
                    ViewportUnits = in_brush.ViewportUnits
                };
            }
            else if (brush is W.LinearGradientBrush)
            {
                W.LinearGradientBrush in_brush = brush as W.LinearGradientBrush;
                // GradientStops starts as a new empty collection and is filled below, so the copy
                // never holds the source's collection.
                outBrush = new W.LinearGradientBrush()
                {
                    GradientStops = new W.GradientStopCollection(),
                    Opacity = in_brush.Opacity,
                    ColorInterpolationMode = in_brush.ColorInterpolationMode,
                    StartPoint = in_brush.StartPoint,
                    EndPoint = in_brush.EndPoint,
                    MappingMode = in_brush.MappingMode,
                    RelativeTransform = in_brush.RelativeTransform,
                    Transform = in_brush.Transform,
                    SpreadMethod = in_brush.SpreadMethod,
                };

                // Each stop is rebuilt from its Offset and Color only: a source with stops at 0
                // and 1 gives a copy with two new stops at 0 and 1, and changing them leaves the
                // source untouched.
                if (in_brush.GradientStops != null)
                {
                    W.LinearGradientBrush tmpBrush = outBrush as W.LinearGradientBrush;
                    foreach (var grad in in_brush.GradientStops)
                    {
                        tmpBrush.GradientStops.Add(new W.GradientStop()
                        {
                            Offset = grad.Offset,
                            Color = grad.Color
                        });
                    }
                }
            }
            else if (brush is W.RadialGradientBrush)
            {
                W.RadialGradientBrush in_brush = brush as W.RadialGradientBrush;
                // Gradient origin, center and both radii carry over so the radial shape matches;
                // stops are rebuilt below exactly as in the linear branch.
                outBrush = new W.RadialGradientBrush()
                {
                    GradientStops = new W.GradientStopCollection(),
                    Opacity = in_brush.Opacity,
                    ColorInterpolationMode = in_brush.ColorInterpolationMode,
                    GradientOrigin = in_brush.GradientOrigin,
                    Center = in_brush.Center,
                    RadiusX = in_brush.RadiusX,
                    RadiusY = in_brush.RadiusY,
                    MappingMode = in_brush.MappingMode,
                    RelativeTransform = in_brush.RelativeTransform,
                    Transform = in_brush.Transform,
                    SpreadMethod = in_brush.SpreadMethod,
                };

                if (in_brush.GradientStops != null)
                {
                    W.RadialGradientBrush tmpBrush = outBrush as W.RadialGradientBrush;
                    foreach (var grad in in_brush.GradientStops)
                    {
                        tmpBrush.GradientStops.Add(new W.GradientStop()
                        {
                            Offset = grad.Offset,
                            Color = grad.Color
                        });
                    }
                }
            }

            // Null here when the input is null or of a type not matched above.
            return outBrush;
        }
        /// <summary>
        /// Gets the size prooerty of the given symbol
        /// </summary>
        /// <param name="Symbol">Symbol to get critical prop</param>
        /// <returns>The size</returns>
        internal static double GetSymbolSize(Symbol symbol)
        {
            // Branches are tested in order and the first match wins; a symbol matching none, or a
            // null symbol, gives 0.
            if (symbol is FSym.PictureMarkerSymbol)
            {
                FSym.PictureMarkerSymbol picsymbolp2 = symbol as FSym.PictureMarkerSymbol;
                // Picture markers report their larger side: Height 20 and Width 32 give 32, and
                // equal sides give Height.
                return picsymbolp2.Height >= picsymbolp2.Width ? picsymbolp2.Height : picsymbolp2.Width;
            }
            else if (symbol is FSym.SimpleMarkerSymbol)
            {
                return (symbol as FSym.SimpleMarkerSymbol).Size;
            }
            else if (symbol is PictureMarkerSymbol)
            {
                PictureMarkerSymbol picsymbolp = symbol as PictureMarkerSymbol;
                return picsymbolp.Height >= picsymbolp.Width ? picsymbolp.Height : picsymbolp.Width;
            }
            else if (symbol is TextSymbol)
            {
                // For text the size is the font size.
                return (symbol as TextSymbol).FontSize;
            }
            else if (symbol is SimpleMarkerSymbol)
            {
                return (symbol as SimpleMarkerSymbol).Size;
            }
            else if (symbol is LineSymbol)
            {
                // Lines report their stroke width, the same member GetInterpolatedSymbol sets from
                // size.
                return (symbol as LineSymbol).Width;
            }
            else if (symbol is FillSymbol)
            {
                // Fills report BorderThickness, which is also the member GetInterpolatedSymbol
                // writes size into for fills.
                return (symbol as FillSymbol).BorderThickness;
            }

            return 0;
        }

        /// <summary>
        /// Gets the interpolated symbol of the given symbol
        /// </summary>
        /// <param name="symbol">Symbol to get Interpolated Symbol</param>
        /// <param name="brush">The brush to interpote</param>
        /// <param name="size">The size prop to interpote</param>
        /// <param name="opacity">The opacity prop to interpote</param>
        /// <returns>The interpolated symbol</returns>
        internal static Symbol GetInterpolatedSymbol(Symbol symbol, Brush brush, double size, double opacity)
        {
            // Stays null when no branch builds a copy, and the method then returns the source
            // symbol unchanged. In the branches below a null brush keeps the source brush and a
            // NaN opacity keeps the source opacity; when both are given, the new brush's Opacity
            // is multiplied by opacity, so 0.8 with opacity 0.5 gives 0.4. Outside the
            // PictureFillSymbol branch the passed brush is assigned, not copied, so it is that
            // brush object whose Opacity changes.
            Symbol interpolated_sym = null;
            //Markers
            if (symbol is MarkerSymbol)
            {
                // TextSymbol is tested inside this marker branch, so it is reached only when it
                // also passes the MarkerSymbol test.
                if (symbol is FSym.PictureMarkerSymbol)
                {
                    FSym.PictureMarkerSymbol sym = symbol as FSym.PictureMarkerSymbol;
                    // Height and Width both take size, so the copy is square: a 20 by 32 source,
                    // measured as 32 by GetSymbolSize and interpolated to 40, comes out 40 by 40.
                    interpolated_sym = new FSym.PictureMarkerSymbol()
                    {
                        Angle = sym.Angle,
                        SelectionColor = sym.SelectionColor,
                        XOffsetFromCenter = sym.XOffsetFromCenter,
                        YOffsetFromCenter = sym.YOffsetFromCenter,
                        //Interpolaton member
                        Source = sym.Source,
                        Height = size ,
                        Width = size ,
                        Color = (brush != null) ? brush : sym.Color,
                        Opacity = (!double.IsNaN(opacity)) ? opacity : sym.Opacity
                    };

                    // This scales the Color on top of the symbol Opacity set above, so both carry
                    // the opacity factor.
                    if (!double.IsNaN(opacity) && brush != null)
                    {
                        FSym.PictureMarkerSymbol interpolated_sym_p = interpolated_sym as FSym.PictureMarkerSymbol;
                        if (interpolated_sym_p.Color != null)
                            interpolated_sym_p.Color.Opacity *= opacity;
                    }
                }
                else if (symbol is FSym.SimpleMarkerSymbol)
                {
                    FSym.SimpleMarkerSymbol sym = symbol as FSym.SimpleMarkerSymbol;
                    // Unlike the picture marker, this copy's own Opacity is not set; opacity is
                    // applied only through its fill and outline brushes below.
                    interpolated_sym = new FSym.SimpleMarkerSymbol()
                    {
                        Style = sym.Style,
                        SelectionColor = sym.SelectionColor,
                        Angle = sym.Angle,
                        RenderTransformPoint = sym.RenderTransformPoint,
                        XOffsetFromCenter = sym.XOffsetFromCenter,
                        YOffsetFromCenter = sym.YOffsetFromCenter,
                        OutlineStyle = sym.OutlineStyle,
                        OutlineThickness = sym.OutlineThickness,
                        //Interpolaton members
                        Size = size,
                        Color = (brush != null) ? brush : sym.Color,
                    };

                    // The outline brush is cloned so scaling its Opacity below leaves the source
                    // outline unchanged; when the clone is null (no outline, or an unhandled brush
                    // type) the source brush is reused and, since interpol_color is null, is not
                    // scaled.
                    var interpol_color = ClonedBrush(sym.OutlineColor);
                    (interpolated_sym as FSym.SimpleMarkerSymbol).OutlineColor = (interpol_color != null ? interpol_color : sym.OutlineColor);

                    if (!double.IsNaN(opacity))
                    {
                        FSym.SimpleMarkerSymbol interpolated_sym_g = interpolated_sym as FSym.SimpleMarkerSymbol;
                        // The fill Color is scaled only when a brush was passed, so the source
                        // Color, reused when brush is null, keeps its opacity.
                        if (brush != null && interpolated_sym_g.Color != null)
                            interpolated_sym_g.Color.Opacity *= opacity;

                        if (interpol_color != null && interpolated_sym_g.OutlineColor != null)
                            interpolated_sym_g.OutlineColor.Opacity *= opacity;
                    }
                }
                else if (symbol is SimpleMarkerSymbol)
                {
                    SimpleMarkerSymbol sym = symbol as SimpleMarkerSymbol;
                    // Only Style, Color and Size carry over for this type.
                    interpolated_sym = new SimpleMarkerSymbol()
                    {
                        Style = sym.Style,
                        Color = (brush != null) ? brush : sym.Color,
                        Size = size,
                    };

                    if (!double.IsNaN(opacity) && brush != null)
                    {
                        SimpleMarkerSymbol interpolated_sym_s = interpolated_sym as SimpleMarkerSymbol;
                        if (interpolated_sym_s.Color != null)
                            interpolated_sym_s.Color.Opacity *= opacity;
                    }
                    
                }
                else if (symbol is PictureMarkerSymbol)
                {
                    PictureMarkerSymbol sym = symbol as PictureMarkerSymbol;
                    // This kind gets no brush here, so brush is ignored and opacity goes to the
                    // symbol's own Opacity instead.
                    interpolated_sym = new PictureMarkerSymbol()
                    {
                        Source = sym.Source,
                        //interpolation members
                        Height = size,
                        Width = size,
                        Opacity = (!double.IsNaN(opacity)) ? opacity : sym.Opacity
                    };
                }
                else if (symbol is TextSymbol)
                {
                    TextSymbol sym = symbol as TextSymbol;
                    // Only FontFamily and Text are copied; size becomes FontSize and brush becomes
                    // Foreground.
                    interpolated_sym = new TextSymbol()
                    {
                        FontFamily = sym.FontFamily,
                        Text = sym.Text,

                        //interpolation members
                        FontSize = size,
                        Foreground = (brush != null) ? brush : sym.Foreground
                    };

                    if (!double.IsNaN(opacity) && brush != null)
                    {
                        TextSymbol interpolated_sym_t = interpolated_sym as TextSymbol;
                        if (interpolated_sym_t.Foreground != null)
                            interpolated_sym_t.Foreground.Opacity *= opacity;
                    }
                }

                // Copies OffsetX and OffsetY onto every marker copy except those that test as
                // SimpleMarkerSymbol, which keep the new symbol's default offsets.
                if (interpolated_sym != null)
                {
                    //handle marker symbol only
                    MarkerSymbol org_sym = symbol as MarkerSymbol;
                    MarkerSymbol interpolated_msym = interpolated_sym as MarkerSymbol;
                    if (!(org_sym is SimpleMarkerSymbol))
                    {
                        interpolated_msym.OffsetX = org_sym.OffsetX;
                        interpolated_msym.OffsetY = org_sym.OffsetY;
                    }
                }
            }
            //Lines
            else if (symbol is LineSymbol)
            {
                // Each line branch copies only its style members; width, color and opacity are
                // applied once below for whichever line type was built. CartographicLineSymbol is
                // tested before SimpleLineSymbol, so even if it also passed that test it keeps its
                // dash, cap and join settings.
                if (symbol is FSym.SimpleLineSymbol)
                {
                    FSym.SimpleLineSymbol sym = symbol as FSym.SimpleLineSymbol;
                    interpolated_sym = new FSym.SimpleLineSymbol()
                    {
                        Style = sym.Style,
                        SelectionColor = sym.SelectionColor,

                    };
                }
                else if (symbol is CartographicLineSymbol)
                {
                    CartographicLineSymbol sym = symbol as CartographicLineSymbol;
                    interpolated_sym = new CartographicLineSymbol()
                    {
                        DashArray = sym.DashArray,
                        DashOffset = sym.DashOffset,
                        DashCap = sym.DashCap,
                        StartLineCap = sym.StartLineCap,
                        EndLineCap = sym.EndLineCap,
                        LineJoin = sym.LineJoin,
                        MiterLimit = sym.MiterLimit,
                    };
                }
                else if (symbol is SimpleLineSymbol)
                {
                    SimpleLineSymbol sym = symbol as SimpleLineSymbol;
                    interpolated_sym = new SimpleLineSymbol()
                    {
                        Style = sym.Style,
                    };
                }

                // A LineSymbol subclass not matched above leaves interpolated_sym null, skips this
                // block and is returned unchanged at the end.
                if (interpolated_sym is LineSymbol)
                {
                    LineSymbol si = symbol as LineSymbol;
                    LineSymbol li = interpolated_sym as LineSymbol;
                    li.Width = size;
                    li.Color = (brush != null) ? brush : si.Color;

                    // A passed brush at Opacity 1 with opacity 0.25 ends at 0.25; with a NaN
                    // opacity it stays at 1, and a reused source Color is never scaled.
                    if (!double.IsNaN(opacity) && brush != null && li.Color != null)
                        li.Color.Opacity *= opacity;
                }
            }
            //Fills
            else if (symbol is FillSymbol)
            {
                // Each fill branch copies its own members, then the block below sets border brush,
                // border thickness and fill for whichever one was built.
                if (symbol is FSym.PictureFillSymbol)
                {
                    FSym.PictureFillSymbol sym = symbol as FSym.PictureFillSymbol;
                    // Color takes a clone of the passed brush when ClonedBrush can copy its type,
                    // so the multiply below scales the copy; an unhandled brush type falls back to
                    // the passed brush itself.
                    interpolated_sym = new FSym.PictureFillSymbol()
                    {
                        SelectionColor = sym.SelectionColor,
                        Source = sym.Source,
                        BorderStyle = sym.BorderStyle,
                        //interpolation
                        Color = (brush != null) ? (ClonedBrush(brush) ?? brush) : sym.Color,
                        Height = size,
                        Width = size,
                        Opacity = (!double.IsNaN(opacity)) ? opacity : sym.Opacity,
                    };

                    if (!double.IsNaN(opacity) && brush != null)
                    {
                        FSym.PictureFillSymbol interpolated_sym_f = interpolated_sym as FSym.PictureFillSymbol;
                        if (interpolated_sym_f.Color != null)
                            interpolated_sym_f.Color.Opacity *= opacity;
                    }
                }
                else if (symbol is FSym.SimpleFillSymbol)
                {
                    FSym.SimpleFillSymbol sym = symbol as FSym.SimpleFillSymbol;
                    // Color is copied from the source here, while the passed brush reaches this
                    // symbol through Fill below.
                    interpolated_sym = new FSym.SimpleFillSymbol()
                    {
                        Style = sym.Style,
                        SelectionColor = sym.SelectionColor,
                        BorderStyle = sym.BorderStyle,

                        Color = sym.Color
                    };
                }
                else if (symbol is SimpleFillSymbol)
                {
                    interpolated_sym = new SimpleFillSymbol();
                }
                else if (symbol is PictureFillSymbol)
                {
                    PictureFillSymbol sym = symbol as PictureFillSymbol;
                    interpolated_sym = new PictureFillSymbol()
                    {
                        Source = sym.Source,

                    };
                }
                else if (typeof(FillSymbol) == symbol.GetType())
                {
                    // Only an exact FillSymbol instance lands here; any other FillSymbol subclass
                    // misses every branch and is returned unchanged.
                    interpolated_sym = new FillSymbol();
                }

                if (interpolated_sym != null)
                {
                    // BorderBrush is cloned so scaling it cannot touch the source, and
                    // BorderThickness takes size, the member GetSymbolSize reads for fills.
                    FillSymbol si = symbol as FillSymbol;
                    FillSymbol li = interpolated_sym as FillSymbol;
                    //binterpolation
                    var borderBrush = ClonedBrush(si.BorderBrush);
                    li.BorderBrush = (borderBrush != null ) ? borderBrush : si.BorderBrush;
                    li.BorderThickness = size;
                    li.Fill = (brush != null) ? brush : si.Fill;

                    if (!double.IsNaN(opacity))
                    {
                        // The border is scaled only when its clone succeeded, so a reused source
                        // border brush keeps its opacity; Fill is scaled only when a brush was
                        // passed.
                        if (borderBrush != null && li.BorderBrush != null)
                            li.BorderBrush.Opacity *= opacity;

                        if (brush != null && li.Fill != null)
                            li.Fill.Opacity *= opacity;
                    }
                }
            }

            // ControlTemplate is carried over once here for whichever branch built the copy, so no
            // branch needs to copy it itself.
            if (interpolated_sym != null)
            {
                //copy any symbol generic members
                interpolated_sym.ControlTemplate = symbol.ControlTemplate;
                return interpolated_sym;
            }
            // Returned as it is when the kind is not handled, which includes a null symbol.
            return symbol;
        }
    }
}
