using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Defines the control used to draw selection geometry on Map.
    /// </summary>
    internal sealed class DrawSelection : DependencyObject, IMapTool
    {
        #region Public Events
        /// <summary>
        /// Occurs when selection drawing had completed.
        /// </summary>
        public event EventHandler<DrawEventArgs> SelectionCompleted;
        #endregion

        #region Public Dependency Properties

        #region public DrawMode DrawMode
        /// <summary>
        /// DrawMode Dependency Property
        /// </summary>
        public static readonly DependencyProperty DrawModeProperty =
            DependencyProperty.Register("DrawMode", typeof(DrawMode), typeof(DrawSelection), new PropertyMetadata(DrawMode.None, OnDrawModePropertyChanged));
        /// <summary>
        /// Gets or sets the draw mode used to draw the selection geometry.
        /// </summary>
        /// <value>The draw mode.</value>
        public DrawMode DrawMode
        {
            get
            {
                return (DrawMode)GetValue(DrawModeProperty);
            }
            set
            {
                SetValue(DrawModeProperty, value);
            }
        }
        /// <summary>
        /// DrawMode Dependency Property changed handler.
        /// </summary>
        /// <param name="d">DrawSelection that changed its DrawMode.</param>
        /// <param name="e">Event data for the event.</param>
        private static void OnDrawModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A mode change while enabled goes through Activate again so the map tool registration
            // follows the new mode.
            DrawSelection drawSelection = (DrawSelection)d;
            if (drawSelection.IsEnabled)
            {
                drawSelection.Activate();
            }
        }
        #endregion

        #region public bool IsEnabled
        /// <summary>
        /// IsEnabled Dependency Property
        /// </summary>
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register("IsEnabled", typeof(bool), typeof(DrawSelection), new PropertyMetadata(OnIsEnabledPropertyChanged));
        /// <summary>
        /// Gets or sets a value indicating whether to use the DrawSelection.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return (bool)GetValue(IsEnabledProperty);
            }
            set
            {
                SetValue(IsEnabledProperty, value);
            }
        }
        /// <summary>
        /// IsEnabled Dependency Property changed handler.
        /// </summary>
        /// <param name="d">DrawSelection that changed its IsEnabled.</param>
        /// <param name="e">Event data for the event.</param>
        private static void OnIsEnabledPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DrawSelection drawSelection = (DrawSelection)d;
            bool newValue = (bool)e.NewValue;
            bool oldValue = (bool)e.OldValue;
            // Only a real change toggles registration; this avoids repeated Activate/Deactivate
            // calls.
            if (newValue != oldValue)
            {
                if (newValue)
                {
                    drawSelection.Activate();
                }
                else
                {
                    drawSelection.Deactivate();
                }
            }
        }
        #endregion

        #region Activate and Deactivate
        /// <summary>
        /// Start to do something when IsEnabled is set true.
        /// </summary>
        private void Activate()
        {
            // Without a map nothing can be registered; activation happens again when IsEnabled or
            // DrawMode changes.
            if (Map == null)
            {
                return;
            }
            // Mode None counts as off: the tool releases the map's tool slot instead of holding
            // it.
            if (DrawMode == DrawMode.None)
            {
                Deactivate();
                return;
            }
            if (Map.GetValue(Map.MapToolProperty) != null)
            {
                // Only one tool owns the map at a time, so any other registered tool is disabled
                // first.
                IMapTool mapTool = Map.GetValue(Map.MapToolProperty) as IMapTool;
                if (mapTool != this)
                {
                    mapTool.IsEnabled = false;
                }
            }
            // If already active, the tool clears its own registration before registering again.
            if (_isActivated)
            {
                Deactivate();
            }
            _isActivated = true;
            Map.SetValue(Map.MapToolProperty, this);
        }
        /// <summary>
        /// Restore what was changed when do activate.
        /// </summary>
        private void Deactivate()
        {
            // Clears the map's tool value only if this tool holds it, so another tool's
            // registration is left alone.
            _isActivated = false;
            if (Map != null)
            {
                if (Map.GetValue(Map.MapToolProperty) == this)
                {
                    Map.ClearValue(Map.MapToolProperty);
                }
            }
        }
        #endregion

        #region public Map Map
        /// <summary>
        /// Map Dependency Property
        /// </summary>
        public static readonly DependencyProperty MapProperty =
            DependencyProperty.Register("Map", typeof(Map), typeof(DrawSelection), new PropertyMetadata(OnMapPropertyChanged));
        /// <summary>
        /// Gets or sets a Map on which to draw the selection geometry.
        /// </summary>
        public Map Map
        {
            get
            {
                return (Map)GetValue(MapProperty);
            }
            set
            {
                SetValue(MapProperty, value);
            }
        }
        /// <summary>
        /// Map Dependency Property changed handler.
        /// </summary>
        /// <param name="d">DrawSelection that changed its Map.</param>
        /// <param name="e">Event data for the event.</param>
        private static void OnMapPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DrawSelection drawSelection = d as DrawSelection;
            Map oldMap = e.OldValue as Map;
            Map newMap = e.NewValue as Map;
            if (oldMap != null)
            {
                // Handlers move with the Map so a replaced map no longer sends input to this tool.
                oldMap.MouseLeftButtonDown -= drawSelection.Map_MouseLeftButtonDown;
                oldMap.MouseMove -= drawSelection.Map_MouseMove;
            }
            if (newMap != null)
            {
                newMap.MouseLeftButtonDown += drawSelection.Map_MouseLeftButtonDown;
                newMap.MouseMove += drawSelection.Map_MouseMove;
            }
        }
        #endregion

        #endregion

        #region Event Handlers

        /// <summary>
        /// Occurs when a mouse button is pressed while the mouse is over the Map.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">Event data for the event.</param>
        private void Map_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Touch input is ignored in all handlers, so only mouse and other input draws.
            if (IsTouchDevice(e))
            {
                return;
            }
            if (!IsEnabled)
            {
                return;
            }
            // Only Point, Rectangle and LineSegment are drawn here; other modes are left for other
            // handlers.
            if (DrawMode != DrawMode.Point && DrawMode != DrawMode.Rectangle && DrawMode != DrawMode.LineSegment)
            {
                return;
            }

            mousedown = true;
            // Marks the event handled so the press is not also treated as a map pan.
            e.Handled = true;
            selectionGeometry.SpatialReference = Map.SpatialReference;
            start = Map.ScreenToMap(e.GetPosition(Map));

            // Up and capture-loss handlers are attached for one gesture only and each detaches
            // both.
            Map.MouseLeftButtonUp += Map_MouseLeftButtonUp;
            Map.LostMouseCapture += Map_LostMouseCapture;
        }

        /// <summary>
        /// Occurs when the pointer moves while over the Map.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">Event data for the event.</param>
        private void Map_MouseMove(object sender, MouseEventArgs e)
        {
            if (IsTouchDevice(e))
            {
                return;
            }
            // In Point mode any movement cancels the pending press, so a later release only
            // completes if no move event came in between.
            if (DrawMode == DrawMode.Point)
            {
                mousedown = false;
            }

            if (!IsEnabled || !mousedown || (DrawMode != DrawMode.Rectangle && DrawMode != DrawMode.LineSegment))
            {
                return;
            }

            end = Map.ScreenToMap(e.GetPosition(Map));
            drawSelection();
        }

        /// <summary>
        /// Occurs when the left mouse button is released while the mouse is over the Map.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">Event data for the event.</param>
        private void Map_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Detached before any early return so a stale handler never survives the gesture.
            Map.MouseLeftButtonUp -= Map_MouseLeftButtonUp;
            Map.LostMouseCapture -= Map_LostMouseCapture;

            if (IsTouchDevice(e))
            {
                return;
            }
            if (!IsEnabled || !mousedown)
            {
                return;
            }
            if (DrawMode != DrawMode.Point && DrawMode != DrawMode.Rectangle && DrawMode != DrawMode.LineSegment)
            {
                return;
            }

            e.Handled = true;
            Select();
        }

        /// <summary>
        /// Occurs when a control loses mouse capture.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">Event data for the event.</param>
        private void Map_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Losing capture finishes the selection like a button release, so a drag that leaves
            // the window still completes.
            Map.MouseLeftButtonUp -= Map_MouseLeftButtonUp;
            Map.LostMouseCapture -= Map_LostMouseCapture;

            if (IsTouchDevice(e))
            {
                return;
            }
            if (!IsEnabled || !mousedown)
            {
                return;
            }
            if (DrawMode != DrawMode.Point && DrawMode != DrawMode.Rectangle && DrawMode != DrawMode.LineSegment)
            {
                return;
            }

            Select();
        }

        #endregion

        #region Private Fields

        bool mousedown;
        bool _isActivated;
        GraphicsLayer selectionLayer = new GraphicsLayer();
        ESRI.ArcGIS.Client.Symbols.SimpleFillSymbol selectionSymbol = new ESRI.ArcGIS.Client.Symbols.SimpleFillSymbol
        {
            Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black),
            BorderThickness = 2
        };
        Geometry.Polygon selectionGeometry = new Geometry.Polygon()
        {
            Rings = new ObservableCollection<Geometry.PointCollection>()
        };

        MapPoint start, end;
        Graphic selectionGraphic;
        #endregion

        #region private void drawSelection()
        /// <summary>
        /// Draw the selection geometry on the Map.
        /// </summary>
        private void drawSelection()
        {
            // The selection layer and graphic are added lazily on the first drag move, so a click
            // without movement draws nothing.
            if (!Map.InternalLayers.Contains(selectionLayer))
            {
                Map.InternalLayers.Add(selectionLayer);
            }
            if (selectionGraphic == null)
            {
                selectionGraphic = new Graphic() { Symbol = selectionSymbol, Geometry = selectionGeometry };
            }
            if (selectionLayer.Graphics.Count == 0)
            {
                selectionLayer.Graphics.Add(selectionGraphic);
            }
            // Builds a rectangle aligned with the screen even when the map is rotated: the end
            // point is turned back by the map angle, split into X and Y extents, and each extent
            // is laid along the rotated axes from start. At rotation 0, start (0,0) and end (4,3)
            // give corners (4,0) and (0,3).
            double angle = Map.Rotation * Math.PI / 180.0;
            MapPoint endRotated = Utils.Transform.Rotate(end, start, -angle);
            double lx = endRotated.X - start.X;
            double ly = endRotated.Y - start.Y;
            double lx1 = start.X + lx * Math.Cos(angle);
            double ly1 = start.Y + lx * Math.Sin(angle);
            double lx2 = start.X + ly * Math.Cos(angle + Math.PI / 2);
            double ly2 = start.Y + ly * Math.Sin(angle + Math.PI / 2);
            if (selectionGeometry.Rings.Count == 0)
            {
                selectionGeometry.Rings.Add(new ESRI.ArcGIS.Client.Geometry.PointCollection());
            }
            // The ring always holds five points, the first repeated as the last; after the first
            // move the points are replaced in place.
            if (selectionGeometry.Rings[0].Count == 0)
            {
                selectionGeometry.Rings[0].Add(start);
                selectionGeometry.Rings[0].Add(new MapPoint(lx1, ly1));
                selectionGeometry.Rings[0].Add(end);
                selectionGeometry.Rings[0].Add(new MapPoint(lx2, ly2));
                selectionGeometry.Rings[0].Add(start);
            }
            else
            {
                selectionGeometry.Rings[0][0] = start;
                selectionGeometry.Rings[0][1] = new MapPoint(lx1, ly1);
                selectionGeometry.Rings[0][2] = end;
                selectionGeometry.Rings[0][3] = new MapPoint(lx2, ly2);
                selectionGeometry.Rings[0][4] = start;
            }
        }
        #endregion

        #region private void Select()
        /// <summary>
        /// Finish the selection and do clean up work.
        /// </summary>
        private void Select()
        {
            mousedown = false;
            if (SelectionCompleted != null)
            {
                // An empty ring means there was no drag (a click or Point mode), so the start
                // point is reported instead of a polygon.
                if (selectionGeometry.Rings.Count == 0 || selectionGeometry.Rings[0].Count == 0)
                {
                    SelectionCompleted(this, new DrawEventArgs() { Geometry = start, DrawMode = DrawMode });
                }
                else
                {
                    // A clone is sent because the ring is cleared right after and used again for
                    // the next drag.
                    SelectionCompleted(this, new DrawEventArgs() { Geometry = selectionGeometry.Clone(), DrawMode = DrawMode });
                }
            }
            // The layer is removed and emptied after every gesture, so each drag begins from the
            // lazy setup in drawSelection.
            Map.InternalLayers.Remove(selectionLayer);
            selectionLayer.ClearGraphics();

            if (selectionGeometry.Rings.Count > 0)
            {
                selectionGeometry.Rings[0].Clear();
            }
        }
        #endregion

        /// <summary>
        /// Whether the input comes from a touch tablet device.
        /// </summary>
        private bool IsTouchDevice(MouseEventArgs e)
        {
            // Returns true only for touch tablet input; stylus and mouse return false.
            if (e.StylusDevice != null && e.StylusDevice.TabletDevice.Type == TabletDeviceType.Touch)
                return true;
            return false;
        }
    }
}
