/*
 * Lets the user draw a geometry on a Map, which is delivered through DrawComplete. Setting
 * IsEnabled (or changing DrawMode while enabled) calls Activate. Activate makes this object the
 * map's MapTool, adds a private GraphicsLayer and subscribes to key and mouse events. A
 * left-button press starts or extends the geometry chosen by DrawMode through StartDraw and
 * ContinueDraw. Mouse moves drag a trailing rubber-band point or add vertices in
 * AddOrUpdateLastPoint, and a button release finishes drag-style modes. Holding the snap key makes
 * each position snap to nearby vertices of other graphics layers. EndDraw or the mouse-up path
 * raises DrawComplete, and cleanUp then resets all shared drawing state.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Utils;
using PointCollection = ESRI.ArcGIS.Client.Geometry.PointCollection;

namespace ESRI.ArcGIS.Client
{
  /// <summary>
  ///  Class that defines methods and properties to draw geometries.
  /// </summary>
  public class Draw : DependencyObject, IMapTool
  {
    #region DependencyProperties

    /// <summary>
    ///  <para>Identifies the LineSymbol dependency property.</para>
    /// </summary>
    public static readonly DependencyProperty LineSymbolProperty =
        DependencyProperty.Register("LineSymbol", typeof(LineSymbol), typeof(Draw), null);

    /// <summary>
    ///  <para>Identifies the FillSymbol dependency property.</para>
    /// </summary>
    public static readonly DependencyProperty FillSymbolProperty =
        DependencyProperty.Register("FillSymbol", typeof(FillSymbol), typeof(Draw), null);

    /// <summary>
    /// <para>Identifies the DrawMode dependency property.</para>
    /// </summary>
    public static readonly DependencyProperty DrawModeProperty =
        DependencyProperty.Register("DrawMode", typeof(DrawMode), typeof(Draw), new PropertyMetadata(DrawMode.None, OnDrawModePropertyChanged));

    /// <summary>
    /// <para>Identifies the Map dependency property.</para>
    /// </summary>
    public static readonly DependencyProperty MapProperty =
        DependencyProperty.Register("Map", typeof(Map), typeof(Draw), new PropertyMetadata(OnMapPropertyChanged));

    /// <summary>
    /// <para>Identifies the IsEnabled dependency property.</para>
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.Register("IsEnabled", typeof(bool), typeof(Draw), new PropertyMetadata(false, OnIsEnabledPropertyChanged));

    #endregion DependencyProperties

    #region Events

    /// <summary>
    /// Occurs when the drawing is completed.
    /// </summary>
    public event EventHandler<DrawEventArgs> DrawComplete;

    /// <summary>
    /// Occurs when the drawing begins.
    /// </summary>
    public event EventHandler DrawBegin;

    #endregion Events

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="Draw"/> class.
    /// </summary>
    public Draw()
      : this(null)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Draw"/> class.
    /// </summary>
    /// <param name="map">The  Map control that the 
    /// Draw graphics will display in.</param>
    public Draw(Map map)
    {
      // Assigning Map runs OnMapPropertyChanged, which reads snapDistanceGraphic; field
      // initializers have already run at this point, so that graphic exists.
      Map = map;
      // Each Draw gets its own LineSymbol and FillSymbol instances, because the dependency
      // properties are registered without a default value.
      this.LineSymbol = new LineSymbol();
      this.FillSymbol = new FillSymbol();
      // Both snap markers get z-index 1 so that they are ordered above graphics left at the
      // default index in drawLayer.
      this.snapDistanceGraphic.SetZIndex(1);
      this.snapGraphic.SetZIndex(1);
    }

    #endregion Constructors

    #region Public Properties

    /// <summary>
    /// Gets or sets the symbol to use when drawing lines.
    /// </summary>
    /// <remarks>
    /// Creates a symbol that defines the appearance of a 
    /// polyline when drawn in the Map control.
    /// </remarks>
    /// <value>
    ///  <para>
    /// A value of type, LineSymbol, that defines the symbol for drawing a 
    /// polyline in a Map control.
    /// </para>
    /// </value>
    /// <seealso cref="LineSymbol">LineSymbol</seealso>
    public LineSymbol LineSymbol
    {
      get { return (LineSymbol)GetValue(LineSymbolProperty); }
      set { SetValue(LineSymbolProperty, value); }
    }

    /// <summary>
    /// Gets or sets the symbol to use when drawing polygons.
    /// </summary>
    /// <value>
    ///  <para>
    /// A value of type, FillSymbol, that defines the symbol for drawing a 
    /// polygon in a Map control.
    /// </para>
    /// </value>
    /// <seealso cref="FillSymbol">FillSymbol</seealso>
    public FillSymbol FillSymbol
    {
      get { return (FillSymbol)GetValue(FillSymbolProperty); }
      set { SetValue(FillSymbolProperty, value); }
    }

    /// <summary>
    /// Gets or sets the DrawMode that determines what geometries 
    /// the Draw class will create on the display.
    /// </summary>
    /// <remarks>
    /// Use one of the DrawMode enumerations to create the 
    /// appropriate type geometry in the Map. 
    /// </remarks>
    /// <value>
    ///  <para>
    /// A DrawMode value that determines what geometries the Draw 
    /// class will create on the display.
    /// </para>
    /// </value>
    /// <seealso cref="DrawMode">DrawMode</seealso>
    public DrawMode DrawMode
    {
      get { return (DrawMode)GetValue(DrawModeProperty); }
      set { SetValue(DrawModeProperty, value); }
    }

    /// <summary>
    /// A DrawMode change while enabled goes through Activate, which deactivates first when already
    /// active. That discards any geometry in progress. A change to DrawMode.None ends up in
    /// Deactivate.
    /// </summary>
    private static void OnDrawModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      Draw draw = (Draw)d;
      if (draw.IsEnabled)
      {
        draw.Activate();
      }
    }

    /// <summary>
    /// Gets or sets the Map that the Draw class uses to create geometries.
    /// </summary>
    /// <value>
    /// A Map to which the Draw class will be added.
    /// </value>
    public Map Map
    {
      get { return (Map)GetValue(MapProperty); }
      set { SetValue(MapProperty, value); }
    }

    /// <summary>
    /// The snap key, snap distance and edge-snapping flag are copied from the Editor attached
    /// properties on the new Map only when the Map is assigned. Later changes to those attached
    /// properties are not read by this code.
    /// </summary>
    private static void OnMapPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      Draw draw = d as Draw;
      if (e.NewValue != null && e.NewValue is Map)
      {
        draw.snapKey = (Key)(e.NewValue as Map).GetValue(Editor.SnapKeyProperty);
        draw.snapSize = (double)(e.NewValue as Map).GetValue(Editor.SnapDistanceProperty);
        draw.enableSnapToEdge = (bool)(e.NewValue as Map).GetValue(Editor.SnapToEdgeEnabledProperty);
        //Update the snap distance graphic
        (draw.snapDistanceGraphic.Symbol as SimpleMarkerSymbol).Size = draw.snapSize * 2;
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the Draw is enabled. 
    /// </summary>
    /// <value>
    /// <para>
    /// Is true if the Draw object has already been activated; otherwise, 
    /// false. The default is false.
    /// </para>
    /// </value>
    public bool IsEnabled
    {
      get { return (bool)GetValue(IsEnabledProperty); }
      set { SetValue(IsEnabledProperty, value); }
    }

    private static void OnIsEnabledPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      Draw draw = (Draw)d;
      bool newValue = (bool)e.NewValue;
      bool oldValue = (bool)e.OldValue;

      // Only a real change of value switches state, so Activate and Deactivate each run at most
      // once per transition.
      if (newValue != oldValue)
      {
        if (newValue)
        {
          // Activate
          draw.Activate();
        }
        else
        {
          // Deactivate
          draw.Deactivate();
        }
      }
    }

    #endregion Public Properties


    #region Methods

    /// <summary>
    /// Three steps run in order. With no Map, the call does nothing. With DrawMode.None, the tool
    /// deactivates instead. Otherwise any other map tool is disabled, and this tool takes the
    /// MapTool slot, adds its layer and hooks input.
    /// </summary>
    private void Activate()
    {
      if (this.Map == null)
      {
        return;
      }

      if (this.DrawMode == DrawMode.None)
      {
        this.Deactivate();
        return;
      }

      if (this.Map.GetValue(Map.MapToolProperty) != null)
      {
        // A different tool registered on the map is switched off by setting its IsEnabled to false
        // before this tool replaces it.
        var currentTool = this.Map.GetValue(Map.MapToolProperty) as IMapTool;
        if (currentTool != this)
        {
          currentTool.IsEnabled = false;
        }
      }

      // On reactivation, Deactivate first removes the existing subscriptions and the draw layer,
      // so the lines below do not attach handlers or add the layer twice.
      if (this._isActivated == true)
      {
        this.Deactivate();
      }

      this._isActivated = true;
      this.Map.SetValue(Map.MapToolProperty, this);
      this.Map.InternalLayers.Add(this.drawLayer);
      this.Map.KeyUp += new KeyEventHandler(this.Map_KeyUp);
      this.Map.KeyDown += new KeyEventHandler(this.Map_KeyDown);
      this.Map.MouseLeftButtonDown += new MouseButtonEventHandler(this.Map_MouseLeftButtonDown);
      this.Map.MouseMove += new MouseEventHandler(this.Map_MouseMove);
    }

    /// <summary>
    /// The isEventhandlersAttached flag keeps MouseLeftButtonUp from being subscribed more than
    /// once. It is attached on each button press and detached in cleanUp.
    /// </summary>
    private void AttachMouseUpMove()
    {
      if (isEventhandlersAttached == false && this.Map != null)
      {
        this.Map.MouseLeftButtonUp += new MouseButtonEventHandler(this.Map_MouseLeftButtonUp);
        isEventhandlersAttached = true;
      }
    }

    private void Map_KeyDown(object sender, KeyEventArgs e)
    {
      // The !snappingEnabled guard ignores repeated key-down events while the snap key is held, so
      // the snap refresh runs once per press.
      if (e.Key == snapKey && !snappingEnabled)
      {
        snappingEnabled = true;
        this.UpdateOnSnapChanged();
      }
    }

    private void Map_KeyUp(object sender, KeyEventArgs e)
    {
      if (e.Key == snapKey)
      {
        snappingEnabled = false;
        this.UpdateOnSnapChanged();
      }
    }

    /// <summary>
    /// The snap state is recomputed at the last known cursor position, so pressing or releasing the
    /// key moves the rubber-band point without waiting for a mouse move. Polylines move their last
    /// point. Polygons move the second-to-last point, because the last one closes the ring: in [A,
    /// M, A], M at index 1 is moved.
    /// </summary>
    private void UpdateOnSnapChanged()
    {
      MapPoint snapPoint = UpdateSnapGraphic(lastPosition, snappingEnabled);
      if (snapPoint == null)
        snapPoint = this.Map.ScreenToMap(lastPosition);

      if (_graphic != null)
      {
        if (this.DrawMode == DrawMode.Polyline)
        {
          PointCollection points = ((_graphic.Geometry as Polyline).Paths[0]);
          if (points.Count > 0)
          {
            MapPoint mapPoint = points[points.Count - 1];
            mapPoint.X = snapPoint.X;
            mapPoint.Y = snapPoint.Y;
          }
        }
        else if (this.DrawMode == DrawMode.Polygon)
        {
          PointCollection points = ((_graphic.Geometry as Polygon).Rings[0]);
          if (points.Count > 1)
          {
            MapPoint mapPoint = points[points.Count - 2];
            mapPoint.X = snapPoint.X;
            mapPoint.Y = snapPoint.Y;
          }
        }
      }
    }

    private void DetachMouseUpMove()
    {
      if (isEventhandlersAttached == true && this.Map != null)
      {
        this.Map.MouseLeftButtonUp -= new MouseButtonEventHandler(this.Map_MouseLeftButtonUp);
        isEventhandlersAttached = false;
      }
    }

    /// <summary>
    /// A press either completes a stylus double tap or passes the (possibly snapped) map point to
    /// StartDraw with isTouch false.
    /// </summary>
    private void Map_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (this.DrawMode == DrawMode.None)
      {
        return;
      }

      //Stylus event logic to detect double tap for short lines (since first tap in double tap may start draw
      Point screenPoint = e.GetPosition(this.Map);
      if (e.StylusDevice != null && e.StylusDevice.TabletDevice.Type == TabletDeviceType.Stylus)
      {
        if (this.DrawMode == DrawMode.Polyline || this.DrawMode == DrawMode.Polygon)
        {
          // A tap is recorded only once a drawing exists. A later tap within 10 pixels on both
          // axes and within 500 ms of the recorded one ends the polyline or polygon.
          if (_graphic != null)
          {
            if ((Math.Abs(lastStylusPoint.X - screenPoint.X) < StylusDoubleTapTolerance) &&
              (Math.Abs(lastStylusPoint.Y - screenPoint.Y) < StylusDoubleTapTolerance))
            {
              if ((DateTime.Now - lastStylusTap).TotalMilliseconds < StylusDoubleTapSpeed)
              {
                EndDraw(null);
                return;
              }
            }
            lastStylusPoint = screenPoint;
            lastStylusTap = DateTime.Now;
          }
        }
      }

      MapPoint snapPoint = UpdateSnapGraphic(screenPoint, snappingEnabled);
      if (snapPoint == null)
        snapPoint = this.Map.ScreenToMap(screenPoint);

      // Marking the event handled stops it from routing further while drawing, and
      // MouseLeftButtonUp is hooked so drag-style modes can finish on release.
      e.Handled = true;
      this.AttachMouseUpMove();
      this.StartDraw(snapPoint, false);
    }

    /// <summary>
    /// Only drag-style modes (Rectangle, Freehand, LineSegment and the shape modes) finish on
    /// release. Polylines and polygons keep collecting clicks until EndDraw.
    /// </summary>
    private void Map_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      if (_graphic == null)
      {
        return;
      }

      e.Handled = true;
      // Handle clicks on the map:
      if (this.DrawMode == DrawMode.Rectangle || this.DrawMode == DrawMode.Freehand || this.DrawMode == DrawMode.LineSegment || drawShape != null)
      {
        var drawArgs = new DrawEventArgs() { Geometry = _graphic.Geometry, DrawMode = this.DrawMode };
        // A geometry without a spatial reference takes the Map's, so handlers receive a geometry
        // in map coordinates.
        if (this.Map != null && drawArgs.Geometry != null && drawArgs.Geometry.SpatialReference == null)
        {
          drawArgs.Geometry.SpatialReference = this.Map.SpatialReference;
        }
        // The geometry was captured in drawArgs before cleanUp nulls _graphic. Handlers therefore
        // run with the tool already idle and can start a new drawing.
        cleanUp();
        this.OnDrawComplete(drawArgs);
      }
    }

    private void Map_MouseMove(object sender, MouseEventArgs e)
    {
      this.Map.Focus(); //Ensure that key events will work for this map tool
      Point screenPoint = e.GetPosition(this.Map);
      // Mouse moves pass true as isTouch, while presses pass false to StartDraw.
      // AddOrUpdateLastPoint and ContinueDraw use this flag to track whether the last vertex came
      // from a move.
      this.MoveDraw(screenPoint, true);
    }

    private void MoveDraw(Point screenPoint, bool isTouch)
    {
      MapPoint snapPoint = UpdateSnapGraphic(screenPoint, snappingEnabled);
      if (snapPoint == null)
        snapPoint = this.Map.ScreenToMap(screenPoint);

      // For drag-style modes every move adds or reshapes geometry. For Polyline and Polygon a move
      // only drags the rubber-band point.
      var addVertex = this.DrawMode == DrawMode.Freehand || this.DrawMode == DrawMode.Rectangle || this.DrawMode == DrawMode.LineSegment || drawShape != null;
      this.AddOrUpdateLastPoint(snapPoint, addVertex, isTouch);
    }

    /// <summary>
    /// Updates the geometry in progress according to DrawMode, using _startPos as the anchor for
    /// rectangles and shapes. VertexAdded is raised only when addVertex is true, and not for
    /// Rectangle or shape modes. Nothing happens when no drawing is in progress.
    /// </summary>
    private void AddOrUpdateLastPoint(MapPoint mp, bool addVertex, bool isTouch)
    {
      if (_graphic == null || this.DrawMode == DrawMode.None || mp == null)
      {
        return;
      }

      // The start marker only shows until the pointer first moves after the initial vertex.
      if (drawLayer.Graphics.Contains(startMarkerGraphic))
      {
        drawLayer.Graphics.Remove(startMarkerGraphic);
      }

      if (drawShape != null)
      {
        _graphic.Geometry = drawShape.ScaleFromBaseShape(_startPos, mp);
      }
      else if (this.DrawMode == DrawMode.LineSegment)
      {
        //Add Segment
        if (_graphic.Geometry is Polyline)
        {
          var line = _graphic.Geometry as Polyline;

          if (line.Paths[0].Count > 0)
          {
            // A LineSegment path always starts with two points from GetPolyline, so index 1 is the
            // moving end.
            line.Paths[0][1] = mp;
          }
          // A clone is assigned, so the Graphic receives a new Geometry instance rather than the
          // same mutated object; the envelope branch below does the same.
          _graphic.Geometry = line.Clone();
        }
      }
      else if (this.DrawMode == DrawMode.Rectangle)
      {
        // Update Rectangle
        if (_graphic.Geometry is Envelope)
        {
          var envelope = _graphic.Geometry as Envelope;
          // The corners are normalised so that the envelope is valid whichever way the drag goes.
          // For example, a start at (10, 20) and a pointer at (4, 30) give XMin 4, YMin 20, XMax
          // 10, YMax 30.
          envelope.XMin = Math.Min(_startPos.X, mp.X);
          envelope.YMin = Math.Min(_startPos.Y, mp.Y);
          envelope.XMax = Math.Max(_startPos.X, mp.X);
          envelope.YMax = Math.Max(_startPos.Y, mp.Y);
          _graphic.Geometry = envelope.Clone();
        }
      }
      else if (this.DrawMode == DrawMode.Freehand)
      {
        // Add point to Polyline
        PointCollection points = ((_graphic.Geometry as Polyline).Paths[0]);
        points.Add(mp);
      }
      else if (this.DrawMode == DrawMode.Polyline)
      {
        // Add point to Polyline
        PointCollection points = ((_graphic.Geometry as Polyline).Paths[0]);
        // Podded in idea when the user simply moves the mouse over the page the last point moves to the position..
        if (!addVertex && points.Count > 0)
        {
          // With a single point, a clone is inserted at index 0 to fix the start. The original
          // point, captured in lastPoint, then becomes the rubber-band point at index 1 and
          // follows the pointer.
          var lastPoint = points[points.Count - 1];
          bool addedInsertPoint = false;
          //Set first point
          if (points.Count == 1)
          {
            points.Insert(0, ESRI.ArcGIS.Client.Geometry.Geometry.Clone(lastPoint) as MapPoint);
            addedInsertPoint = true;
          }
          // lastPoint is moved to the pointer when a start clone was just inserted or when
          // InsertAdditionalVertexNeeded added nothing. If that method appended the pointer as a
          // new point, the old last point stays.
          if (!addedInsertPoint && !InsertAdditionalVertexNeeded(mp, points, points.Count - 1))
          {
            addedInsertPoint = true;
          }

          if (addedInsertPoint)
          {
            lastPoint.X = mp.X;
            lastPoint.Y = mp.Y;
            lastPoint.Z = mp.Z;
            lastPoint.M = mp.M;
            // updatedByMouse is set only when a move follows a vertex that came from a click.
            // ContinueDraw reads it to decide whether the trailing point must be replaced.
            updatedByMouse = isTouch && addedByMouse;
          }
        }
        else if (addVertex)
        {
          points.Add(mp);
        }
      }
      else if (this.DrawMode == DrawMode.Polygon)
      {
        //Add point to Polygon
        PointCollection points = ((_graphic.Geometry as Polygon).Rings[0]);
        //Ignore if Polygon has less than 3 points
        if (points.Count > 1)
        {
          // This branch runs when a vertex is added through AddVertex. The new point goes before
          // the rubber-band and closing points, so ring [A, B, A] becomes [A, mp, B, A].
          if (addVertex)
          {
            MapPoint lastPoint = points[points.Count - 2];
            if (!InsertAdditionalVertexNeeded(mp, points, points.Count - 2))
            {
              points.Insert(points.Count - 2, mp);
            }
          }
          else
          {
            // For a move, the second-to-last ring point is the rubber-band point. The last point
            // stays as the copy that closes the ring.
            MapPoint lastPoint = points[points.Count - 2];
            if (!InsertAdditionalVertexNeeded(mp, points, points.Count - 2))
            {
              lastPoint.X = mp.X;
              lastPoint.Y = mp.Y;
              lastPoint.Z = mp.Z;
              lastPoint.M = mp.M;
              updatedByMouse = isTouch && addedByMouse;
            }
          }
        }
      }
      if (addVertex)
      {
        if (this.DrawMode != DrawMode.Rectangle && drawShape == null)
        {
          var args = new VertexAddedEventArgs() { Vertex = mp, DrawMode = this.DrawMode };
          this.OnVertexAdded(args);
        }
      }
    }

    /// <summary>
    /// Compares lastAddedVertex with the point at index by X and Y. On a match, mp is inserted
    /// right after index and addedTempPoint is set, so the next ContinueDraw can remove that
    /// temporary point. It returns false without changing anything for null input or when
    /// lastAddedVertex is null or differs.
    /// </summary>
    private bool InsertAdditionalVertexNeeded(MapPoint mp, PointCollection pnts, int index)
    {
      if (mp == null || pnts == null || pnts.Count < index)
        return false;
      var dupVertex = pnts[index];
      if (lastAddedVertex != null)
      {
        if (lastAddedVertex.X == dupVertex.X && lastAddedVertex.Y == dupVertex.Y)
        {
          pnts.Insert(index + 1, mp);
          addedTempPoint = true;
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// The first vertex starts a new drawing through StartDraw. Later vertices are added through
    /// AddOrUpdateLastPoint with addVertex true.
    /// </summary>
    private void AddVertex(MapPoint mp, bool isTouch)
    {
      // Make sure the user has clicked somewhere.
      if (mp == null)
      {
        return;
      }

      // Check to see if drawing has started.
      if (_graphic == null)
      {
        // Drawing did not start so start it with the 
        // current point.
        this.StartDraw(mp, isTouch);
        return;
      }

      this.AddOrUpdateLastPoint(mp, true, isTouch);
    }

    /// <summary>
    /// Manually adds a vertex to the underlying geometry. 
    /// </summary>
    /// <remarks>
    /// Start the Draw task before calling this method. 
    /// If the Draw task has not started, this will start the draw operation.
    /// For Point geometries call this method and no other. 
    /// For line and polygon geometries call <see cref="Draw.CompleteDraw"/> 
    /// method after calling the AddVertex method to complete the draw operation. 
    /// </remarks>
    /// <param name="mp">Specify the map point to add.</param>
    public void AddVertex(MapPoint mp)
    {
      // Make sure the user has clicked somewhere.
      if (mp == null)
      {
        return;
      }
      const bool isTouch = false;
      this.AddVertex(mp, isTouch);
    }

    /// <summary>
    /// Removes the last vertex added. 
    /// </summary>
    public void UndoLastVertex()
    {
      if (_graphic == null || this.DrawMode == DrawMode.None)
      {
        return;
      }

      // In Point mode a drawing completes inside StartDraw, so only the reference is dropped here.
      if (this.DrawMode == DrawMode.Point)
      {
        _graphic = null;
        return;
      }

      if (this.DrawMode == DrawMode.Rectangle)
      {
        if (_graphic.Geometry is Envelope)
        {
          // The last vertex is removed from the ring that AsPolygon returns for the envelope. A
          // clone of the envelope is then assigned back to the graphic.
          Envelope envelope = (_graphic.Geometry as Envelope);
          Polygon envelopePoly = envelope.AsPolygon();
          PointCollection ptsColl = envelopePoly.Rings[0];
          if (ptsColl != null)
          {
            if (ptsColl.Count > 0)
            {
              this.RemoveVertex(ptsColl, ptsColl.Count - 1);
              _graphic.Geometry = envelope.Clone();
            }
            else
            {
              _graphic = null;
            }
          }
        }
      }
      else if (this.DrawMode == DrawMode.Freehand)
      {
        PointCollection ptsColl = ((_graphic.Geometry as Polyline).Paths[0]);
        if (ptsColl != null)
        {
          if (ptsColl.Count > 0)
          {
            // Freehand paths hold only real points, so the last point is simply removed.
            this.RemoveVertex(ptsColl, ptsColl.Count - 1);
          }
          else
          {
            _graphic = null;
          }
        }
      }
      else if (this.DrawMode == DrawMode.Polyline)
      {
        PointCollection ptsColl = ((_graphic.Geometry as Polyline).Paths[0]);
        if (ptsColl != null)
        {
          if (ptsColl.Count > 0)
          {
            this.RemoveVertex(ptsColl);
          }
          else
          {
            _graphic = null;
          }
        }
      }
      else if (this.DrawMode == DrawMode.Polygon)
      {
        PointCollection ptsColl = ((_graphic.Geometry as Polygon).Rings[0]);
        if (ptsColl != null)
        {
          if (ptsColl.Count > 0)
          {
            this.RemoveVertex(ptsColl);
          }
          else
          {
            _graphic = null;
          }
        }
      }
    }

    /// <summary>
    /// Removes the last real vertex of a polyline or polygon. It skips the trailing rubber-band
    /// point and, for polygons, the closing point. When addedByMouse is false, one fewer trailing
    /// point is assumed.
    /// </summary>
    private void RemoveVertex(PointCollection pnts)
    {
      if (pnts == null || pnts.Count == 0)
      {
        return;
      }

      if (this.DrawMode == DrawMode.Polyline || this.DrawMode == DrawMode.Polygon)
      {
        int added = addedByMouse ? 0 : 1;
        // Worked example for a mouse polyline [A, B, R]: addedByMouse is true, so removeIndex is 2
        // and firstPoint is 1, and B is removed to leave [A, R]. On the next undo, count 2 equals
        // removeIndex, so the whole drawing is cleared.
        int removeIndex = (this.DrawMode == DrawMode.Polyline) ? (2 - added) : (3 - added);
        int firstPoint = pnts.Count - removeIndex;
        bool isLastPoint = pnts.Count == removeIndex;
        MapPoint mp = pnts[0];
        if (firstPoint > 0 && pnts.Count > firstPoint)
        {
          MapPoint firstPointMp = pnts[firstPoint];
          // A vertex at the same X and Y as the first point is treated as the start itself, and
          // the whole drawing is cleared.
          if (mp.X != firstPointMp.X || mp.Y != firstPointMp.Y)
          {
            RemoveVertex(pnts, firstPoint);
          }
          else
          {
            isLastPoint = true;
          }
        }
        // When only the start and trailing points remain, the drawing is discarded entirely. This
        // clears the points, removes the start marker and nulls _graphic.
        if (isLastPoint)
        {
          pnts.Clear();
          if (drawLayer.Graphics.Contains(startMarkerGraphic))
          {
            drawLayer.Graphics.Remove(startMarkerGraphic);
          }
          _graphic = null;
        }

        // A polygon ring left one point short of removeIndex gets a clone of its first point
        // appended, which closes the ring again.
        if (this.DrawMode == DrawMode.Polygon && pnts.Count == removeIndex - 1)
        {
          pnts.Add(ESRI.ArcGIS.Client.Geometry.Geometry.Clone(mp) as MapPoint);
        }
      }
    }

    /// <summary>
    /// Manually completes the draw operation. 
    /// </summary>
    public void CompleteDraw()
    {
      this.EndDraw(null);
    }

    /// <summary>
    /// Removing a vertex also records its predecessor in lastAddedVertex, which
    /// InsertAdditionalVertexNeeded compares against on later moves. For index 1 the predecessor is
    /// not taken, so lastAddedVertex becomes null. Out-of-range indices and null points are
    /// ignored.
    /// </summary>
    private void RemoveVertex(PointCollection pnts, int index)
    {
      if (pnts != null && index > -1)
      {
        if (pnts.Count > index)
        {
          var ptRemove = pnts[index];
          if (ptRemove != null)
          {
            MapPoint compPnt = null;
            int compareIndex = index - 1;
            if (compareIndex > 0 && pnts.Count > compareIndex)
            {
              compPnt = pnts[compareIndex];
            }
            lastAddedVertex = compPnt;
            pnts.RemoveAt(index);
          }
        }
      }
    }

    /// <summary>
    /// Stores the screen position for UpdateOnSnapChanged. While snapping is on (outside Freehand),
    /// the distance circle is shown at the cursor and the cross at the snapped point. Returns null
    /// when there is no snap, and callers then fall back to Map.ScreenToMap.
    /// </summary>
    private MapPoint UpdateSnapGraphic(Point p, bool snap)
    {
      lastPosition = p;
      if (snap && this.DrawMode != DrawMode.Freehand)
      {
        if (!drawLayer.Graphics.Contains(snapDistanceGraphic))
        {
          drawLayer.Graphics.Add(snapDistanceGraphic);
        }
        snapDistanceGraphic.Geometry = this.Map.ScreenToMap(p);
        MapPoint snappingPoint = this.Snap(p);

        if (snappingPoint != null)
        {
          if (!drawLayer.Graphics.Contains(snapGraphic))
          {
            drawLayer.Graphics.Add(snapGraphic);
          }
          snapGraphic.Geometry = snappingPoint;
        }
        else
        {
          if (drawLayer.Graphics.Contains(snapGraphic))
          {
            drawLayer.Graphics.Remove(snapGraphic);
          }
        }
        return snappingPoint;
      }
      else
      {
        if (drawLayer.Graphics.Contains(snapDistanceGraphic))
        {
          drawLayer.Graphics.Remove(snapDistanceGraphic);
        }
        if (drawLayer.Graphics.Contains(snapGraphic))
        {
          drawLayer.Graphics.Remove(snapGraphic);
        }
        return null;
      }
    }

    /// <summary>
    /// Searches a screen square of side 2 × snapSize around the cursor on every GraphicsLayer
    /// except drawLayer. It keeps the candidate with the smallest reported distance below the
    /// squared map radius.
    /// </summary>
    private MapPoint Snap(Point sp)
    {
      MapPoint mp = this.Map.ScreenToMap(sp);
      Rect bounds = new Rect(sp.X - snapSize, sp.Y - snapSize, snapSize * 2, snapSize * 2);
      // The pixel radius is converted to map units through Map.Resolution. For example, snapSize
      // 15 at resolution 2 gives rMap 30 and rSquared 900.
      double rMap = this.snapSize * this.Map.Resolution;
      double rSquared = Math.Pow(rMap, 2);
      MapPoint snapPnt = null;
      double closestDist = Double.PositiveInfinity;
      foreach (Layer layer in this.Map.Layers.EnumerateChildLayers())
      {
        if (layer is GraphicsLayer && layer != this.drawLayer)
        {
          var gl = layer as GraphicsLayer;
          foreach (var graphic in gl.FindGraphicsInHostCoordinates(bounds))
          {
            double snapDist = double.PositiveInfinity;
            var geom = gl.GetDisplayGeometry(graphic);
            MapPoint snap = Snapping.FindClosestVertex(geom, mp, rMap, out snapDist, enableSnapToEdge, this.Map.Resolution);
            if (snap != null && snapDist < closestDist && snapDist < rSquared)
            {
              snapPnt = snap;
              closestDist = snapDist;
            }
          }
        }
      }
      if (snapPnt != null)
      {
        // A clone is returned because the drawing later mutates its points in place. Returning the
        // other graphic's own vertex would let those edits move that graphic as well.
        return ESRI.ArcGIS.Client.Geometry.Geometry.Clone(snapPnt) as MapPoint;
      }
      return null;
    }

    /// <summary>
    /// Clears the drawing, removes the draw layer and unhooks input. The MapTool value is cleared
    /// only if it still holds this tool, so a tool that has already taken over is left registered.
    /// </summary>
    private void Deactivate()
    {
      this._isActivated = false;
      this.cleanUp();

      if (this.Map != null)
      {
        this.Map.InternalLayers.Remove(this.drawLayer); 
        this.Map.KeyUp -= new KeyEventHandler(this.Map_KeyUp);
        this.Map.KeyDown -= new KeyEventHandler(this.Map_KeyDown);
        this.Map.MouseLeftButtonDown -= new MouseButtonEventHandler(this.Map_MouseLeftButtonDown);
        this.Map.MouseMove -= new MouseEventHandler(this.Map_MouseMove);

        if (this.Map.GetValue(Map.MapToolProperty) == this)
        {
          this.Map.ClearValue(Map.MapToolProperty);
        }
      }
    }

    /// <summary>
    /// Handles a press: it raises DrawBegin (only when no drawing exists yet) and records _startPos
    /// as the anchor for rectangles and shapes. It then starts or extends the geometry for the
    /// current DrawMode.
    /// </summary>
    private void StartDraw(MapPoint mp, bool isTouch)
    {
      if (mp == null)
      {
        return;
      }

      this.OnDrawBegin();
      _startPos = mp;

      switch (this.DrawMode)
      {
        case DrawMode.Point:
          {
            // Point mode completes on the first press, with no graphic kept.
            var args = new DrawEventArgs() { Geometry = mp, DrawMode = this.DrawMode };
            cleanUp();
            this.OnDrawComplete(args);
          }
          break;

        case DrawMode.Freehand:
          if (_graphic == null)
          {
            // Freehand is created with isTouch true, so its path starts with one real point and no
            // rubber-band copy.
            _graphic = this.GetPolyline(mp, true);
            drawLayer.Graphics.Add(_graphic);
          }
          else
          {
            PointCollection points = ((_graphic.Geometry as Polyline).Paths[0]);
            points.Add(mp);
          }
          this.OnVertexAdded(new VertexAddedEventArgs() { DrawMode = this.DrawMode, Vertex = mp });
          break;

        case DrawMode.Polyline:
          if (_graphic == null)
          {
            // Press-driven polylines get a second cloned point as the rubber band. The start
            // marker is added only when isTouch is true.
            _graphic = this.GetPolyline(mp, isTouch);
            drawLayer.Graphics.Add(_graphic);

            if (isTouch)
            {
              startMarkerGraphic.Geometry = mp;
              drawLayer.Graphics.Add(startMarkerGraphic);
            }
            this.OnVertexAdded(new VertexAddedEventArgs() { DrawMode = this.DrawMode, Vertex = mp });
          }
          else
          {
            var points = (_graphic.Geometry as Polyline).Paths[0];

            if (!isTouch && points.Count > 1)
            {
              var lastButOnePoint = points[points.Count - 2];
              var lastPoint = points[points.Count - 1];
              // A second press without movement leaves the rubber-band point on the last clicked
              // vertex. For example, in [A, B, B] the duplicate is removed and the line ends as a
              // double click would end it.
              if (lastButOnePoint.X == lastPoint.X && lastButOnePoint.Y == lastPoint.Y)
              {
                //Last 2 points are the same, we can remove last point and complete draw
                this.RemoveVertex(points, points.Count - 1);
                this.EndDraw(mp);
              }
              else
              {
                this.ContinueDraw(mp, points, isTouch);
              }
            }
            else
            {
              this.ContinueDraw(mp, points, isTouch);
            }
          }
          break;

        case DrawMode.Polygon:
          if (_graphic == null)
          {
            _graphic = GetPolygon(mp);
            // The dotted outline path holds the same PointCollection as the polygon ring. Every
            // later ring edit therefore shows in the outline too.
            if (this.outlineSymbol != null)
            {
              var polyLn = new Polyline();
              polyLn.Paths.Add((_graphic.Geometry as Polygon).Rings[0]);
              _graphicOutline = new Graphic { Symbol = this.outlineSymbol, Geometry = polyLn };
              drawLayer.Graphics.Add(_graphicOutline);
            }
            drawLayer.Graphics.Add(_graphic);

            if (isTouch)
            {
              startMarkerGraphic.Geometry = mp;
              drawLayer.Graphics.Add(startMarkerGraphic);
            }
            this.OnVertexAdded(new VertexAddedEventArgs() { DrawMode = this.DrawMode, Vertex = mp });
          }
          else
          {
            var points = (_graphic.Geometry as Polygon).Rings[0];
            if (!isTouch && points.Count > 2)
            {
              // In ring [A, B, M, A], index Count − 3 is B, the last fixed vertex. A press at B's
              // coordinates removes it and ends the polygon; M remains at the same spot.
              var mp2 = points[points.Count - 3];
              if (mp2.X == mp.X && mp2.Y == mp.Y)
              {
                this.RemoveVertex(points, points.Count - 3);
                this.EndDraw(mp);
              }
              else
              {
                this.ContinueDraw(mp, points, isTouch);
              }
            }
            else
            {
              this.ContinueDraw(mp, points, isTouch);
            }
          }
          break;

        case DrawMode.Rectangle:
          // Create the initial rectangle.
          _graphic = GetRectangle(mp);
          drawLayer.Graphics.Add(_graphic);

          break;

        case DrawMode.LineSegment:
          // Create the initial line.
          _graphic = this.GetPolyline(mp, false);
          drawLayer.Graphics.Add(_graphic);

          break;
        case DrawMode.Arrow:
        case DrawMode.Triangle:
        case DrawMode.Ellipse:
        case DrawMode.Circle:
          {
            // The shape modes create a graphic with no geometry. AddOrUpdateLastPoint sets the
            // geometry on each move by scaling the base shape between _startPos and the pointer.
            drawShape = this.DrawMode == DrawMode.Arrow ? DrawShape.Arrow() :
              this.DrawMode == DrawMode.Triangle ? DrawShape.Triangle() :
              this.DrawMode == DrawMode.Ellipse ? DrawShape.Ellipse() :
              this.DrawMode == DrawMode.Circle ? DrawShape.Circle() : null;
            _graphic = new Graphic() { Symbol = FillSymbol };
            drawLayer.Graphics.Add(_graphic);
          }

          break;
        default:
          break;
      }
    }

    /// <summary>
    /// Fixes a clicked vertex into a polyline path or polygon ring. removeIndex counts the trailing
    /// points that must stay last: 1 for the polyline rubber band, and 2 for the polygon rubber
    /// band plus closing point.
    /// </summary>
    private void ContinueDraw(MapPoint mp, PointCollection pnts, bool isTouch)
    {
      if (mp == null || pnts == null)
        return;

      if (drawLayer.Graphics.Contains(startMarkerGraphic))
      {
        drawLayer.Graphics.Remove(startMarkerGraphic);
      }

      int removeIndex = this.DrawMode == DrawMode.Polyline ? 1 : 2;
      // When the trailing point came from a move after a vertex, or is a temporary point from
      // InsertAdditionalVertexNeeded, it is removed before the new vertex is placed.
      bool moveVertex = isTouch && (updatedByMouse || addedTempPoint);
      //If the last vertex is added because of a mouse move and not a touch move, remove it and add a new one.
      if (moveVertex && pnts.Count > removeIndex - 1)
      {
        pnts.RemoveAt(pnts.Count - removeIndex);
        addedTempPoint = false;
      }
      if (this.DrawMode == DrawMode.Polyline)
      {
        // With isTouch the point is appended. Otherwise it is inserted before the rubber-band
        // point, so [A, R] with a press at B becomes [A, B, R].
        if (isTouch)
        {
          pnts.Add(mp);
        }
        else
        {
          if (pnts.Count > removeIndex - 1)
          {
            pnts.Insert(pnts.Count - removeIndex, mp);
          }
        }
      }
      else if (this.DrawMode == DrawMode.Polygon)
      {
        if (pnts.Count > removeIndex - 1)
        {
          // The point is inserted once before the rubber-band point, so the vertex becomes fixed
          // and the rubber-band point keeps following mouse moves. With ring [A, B, A], a click
          // at B gives [A, B, B, A].
          pnts.Insert(pnts.Count - removeIndex, mp);
        }
      }

      var args = new VertexAddedEventArgs() { Vertex = mp, DrawMode = this.DrawMode };
      if (isTouch)
      {
        lastAddedVertex = mp;
      }
      if (this.DrawMode != DrawMode.Rectangle && this.DrawMode != DrawMode.LineSegment && drawShape == null)
      {
        this.OnVertexAdded(args);
      }

      // addedByMouse records which path added the last vertex, and RemoveVertex uses it to size
      // its removeIndex. updatedByMouse resets until the next move.
      addedByMouse = !isTouch;
      updatedByMouse = false;
    }

    /// <summary>
    /// Removes adjacent duplicate vertices, reports a polygon's closing point through VertexAdded,
    /// then clears state and raises DrawComplete. With no drawing in progress, DrawComplete still
    /// fires, with a null Geometry.
    /// </summary>
    private void EndDraw(MapPoint mp)
    {
      if (_graphic != null)
      {
        if (_graphic.Geometry is Polygon || _graphic.Geometry is Polyline)
        {
          var paths = _graphic.Geometry is Polygon ? (_graphic.Geometry as Polygon).Rings : (_graphic.Geometry as Polyline).Paths;
          RemoveDuplicateVertices(paths);

          if (_graphic.Geometry is Polygon && paths != null && paths.Count > 0 && paths[0] != null)
          {
            var mapPoint = paths[0].LastOrDefault();
            if (mapPoint != null)
            {
              this.OnVertexAdded(new VertexAddedEventArgs() { DrawMode = this.DrawMode, Vertex = mapPoint });
            }
          }
        }
      }

      var args = new DrawEventArgs()
      {
        DrawMode = this.DrawMode,
        Geometry = (_graphic == null || _graphic.Geometry == null) ? null : _graphic.Geometry,
      };
      cleanUp();
      this.OnDrawComplete(args);

    }

    /// <summary>
    /// Within each path or ring, every point is compared by X and Y with the point after it, and on
    /// a match the later one is removed. The double-click flow can leave such a duplicate, for
    /// example [A, B, B] becoming [A, B].
    /// </summary>
    private static void RemoveDuplicateVertices(System.Collections.Generic.IList<PointCollection> pntColls)
    {
      if (pntColls == null)
        return;
      for (int path = 0; path < pntColls.Count; path++)
      {
        for (int pnt = 0; pnt < pntColls[path].Count; pnt++)
        {
          var mapPoint = pntColls[path][pnt];
          if (pnt + 1 < pntColls[path].Count)
          {
            var nextMapPoint = pntColls[path][pnt + 1];
            if (mapPoint.X == nextMapPoint.X && mapPoint.Y == nextMapPoint.Y)
            {
              //Duplicate vertex
              pntColls[path].RemoveAt(pnt + 1);
            }
          }
        }
      }
    }

    /// <summary>
    /// Resets all per-drawing state and removes every graphic from drawLayer, including the snap
    /// and start markers. snappingEnabled and _startPos are left unchanged.
    /// </summary>
    private void cleanUp()
    {
      drawLayer.ClearGraphics();
      this.drawShape = null;
      _graphic = null;
      _graphicOutline = null;
      lastAddedVertex = null;
      addedByMouse = updatedByMouse = addedTempPoint = false;
      this.DetachMouseUpMove();
    }

    /// <summary>
    /// The new path uses a clone of the Map's spatial reference. Without isTouch a cloned second
    /// point is added, so the first vertex stays fixed while the copy follows the pointer.
    /// </summary>
    private Graphic GetPolyline(MapPoint currentPos, bool isTouch)
    {
      Polyline polyLine = new Polyline();
      if (this.Map.SpatialReference != null)
      {
        polyLine.SpatialReference = this.Map.SpatialReference.Clone();
      }
      PointCollection points = new PointCollection();
      points.Add(currentPos);

      if (!isTouch)
      {
        points.Add(ESRI.ArcGIS.Client.Geometry.Geometry.Clone(currentPos) as MapPoint);
      }
      polyLine.Paths.Add(points);
      return new Graphic() { Geometry = polyLine, Symbol = this.LineSymbol };
    }

    /// <summary>
    /// A new ring holds three separate objects: the fixed first vertex, the rubber-band point, and
    /// the point that closes the ring.
    /// </summary>
    private Graphic GetPolygon(MapPoint currentPos)
    {
      Polygon polygon = new Polygon();
      if (this.Map.SpatialReference != null)
      {
        polygon.SpatialReference = this.Map.SpatialReference.Clone();
      }
      PointCollection points = new PointCollection();
      points.Add(currentPos);
      points.Add(ESRI.ArcGIS.Client.Geometry.Geometry.Clone(currentPos) as MapPoint);
      points.Add(ESRI.ArcGIS.Client.Geometry.Geometry.Clone(currentPos) as MapPoint);
      polygon.Rings.Add(points);

      return new Graphic() { Geometry = polygon, Symbol = this.FillSymbol };
    }

    private Graphic GetRectangle(MapPoint currentPos)
    {
      // The rectangle starts with zero size at the press point and grows as the pointer moves.
      Envelope envelope = new Envelope(currentPos.X, currentPos.Y, currentPos.X, currentPos.Y);
      if (this.Map.SpatialReference != null)
      {
        envelope.SpatialReference = this.Map.SpatialReference.Clone();
      }
      return new Graphic() { Geometry = envelope, Symbol = this.FillSymbol };
    }

    private void OnDrawBegin()
    {
      // DrawBegin fires only before the first vertex of a drawing; later presses in the same
      // drawing do not raise it.
      if (_graphic == null && this.DrawBegin != null)
      {
        this.DrawBegin(this, new EventArgs());
      }
    }

    private void OnDrawComplete(DrawEventArgs args)
    {
      if (this.DrawComplete != null)
      {
        this.DrawComplete(this, args);
      }
    }

    /// <summary>
    /// Occurs when a vertex is added.
    /// </summary>
    public event EventHandler<VertexAddedEventArgs> VertexAdded;
    private void OnVertexAdded(VertexAddedEventArgs args)
    {
      if (this.VertexAdded != null)
      {
        this.VertexAdded(this, args);
      }
    }

    #endregion Methods

    #region Private members

    /// <summary>
    /// Maximum time in milliseconds between two stylus taps for them to count as a double tap.
    /// </summary>
    private const int StylusDoubleTapSpeed = 500;
    /// <summary>
    /// Maximum offset in screen pixels, checked separately on X and Y, for two stylus taps to count
    /// as one spot.
    /// </summary>
    private const double StylusDoubleTapTolerance = 10;
    private bool _isActivated;
    /// <summary>
    /// Snap radius in screen pixels. It is replaced by the Map's Editor snap distance when a Map is
    /// assigned.
    /// </summary>
    private double snapSize = 15;
    private Key snapKey = Key.S;
    /// <summary>
    /// Set when InsertAdditionalVertexNeeded inserted a temporary point; ContinueDraw removes that
    /// point and clears the flag.
    /// </summary>
    private bool addedTempPoint = false;
    /// <summary>
    /// Reference vertex for InsertAdditionalVertexNeeded. It is set by RemoveVertex and by
    /// ContinueDraw, and cleared by cleanUp.
    /// </summary>
    private MapPoint lastAddedVertex = null;
    private bool addedByMouse = false;
    private bool updatedByMouse = false;
    private Point lastPosition = new Point(0, 0);

    private MapPoint _startPos;

    /// <summary>
    /// A null value means no drawing is in progress; most handlers test it before touching the
    /// geometry.
    /// </summary>
    private Graphic _graphic;
    private Graphic _graphicOutline;

    /// <summary>
    /// Private layer that holds the drawing and markers. It is added to Map.InternalLayers while
    /// the tool is active and skipped by Snap.
    /// </summary>
    private GraphicsLayer drawLayer = new GraphicsLayer();
    private LineSymbol outlineSymbol = new SimpleLineSymbol()
    {
      Color = new SolidColorBrush(Colors.Black),
      Width = 2,
      Style = SimpleLineSymbol.LineStyle.Dot,
    };
    /// <summary>
    /// Circle showing the snap radius around the cursor; its size is reset to 2 × snapSize when a
    /// Map is assigned.
    /// </summary>
    private Graphic snapDistanceGraphic = new Graphic()
    {
      Symbol = new SimpleMarkerSymbol()
      {
        ControlTemplate = ResourceData.Dictionary["EditSnapDistanceSymbol"] as ControlTemplate,
        Size = 30,
      }
    };
    private Graphic snapGraphic = new Graphic()
    {
      Symbol = new SimpleMarkerSymbol()
      {
        Style = SimpleMarkerSymbol.SimpleMarkerStyle.Cross,
        Color = new SolidColorBrush(Colors.Black),
      }
    };
    private Graphic startMarkerGraphic = new Graphic()
    {
      Symbol = new SimpleMarkerSymbol()
      {
        ControlTemplate = ResourceData.Dictionary["StartDrawMarkerSymbol"] as ControlTemplate,
        Size = 15,
      }
    };
    /// <summary>
    /// Non-null only while drawing in a shape mode. The mouse-up and mouse-move handlers test it to
    /// treat shapes as drag-style modes.
    /// </summary>
    private DrawShape drawShape = null;
    /// <summary>
    /// Passed to Snapping.FindClosestVertex so that positions along edges can be snap candidates as
    /// well as vertices.
    /// </summary>
    private bool enableSnapToEdge = false;
    private bool isEventhandlersAttached = false;
    private bool snappingEnabled = false;
    private DateTime lastStylusTap;
    private Point lastStylusPoint = new Point();

    #endregion Private members
  }

}
