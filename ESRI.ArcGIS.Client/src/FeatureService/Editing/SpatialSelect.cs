/*
 * Selects graphics in a set of layers from a shape the user draws, or from a geometry passed to
 * Execute. Two drawing tools are created on first use, and only one is on at a time: DrawSelection
 * for Point and Rectangle modes, Draw for all others. Both feed DrawCompleted, which resolves New,
 * Add or Remove from Mode or from the keyboard. executeSpatialSelect hit-tests graphics on screen
 * where it can and otherwise sends a QueryTask per feature layer, whose result
 * query_ExecuteCompleted applies according to the layer's query mode. SpatialSelectCompleted
 * reports graphics whose selection or membership changed: once for the client-side pass when no
 * query was sent, and once per query completion.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ESRI.ArcGIS.Client.Tasks;
using ESRI.ArcGIS.Client.Geometry;
using System.Windows.Media;
using System.Windows;
using System;
using ESRI.ArcGIS.Client.Properties;

namespace ESRI.ArcGIS.Client.FeatureService.Editing
{
  internal sealed class SpatialSelect : EditTool
  {
    /// <summary>
    /// Keyboard leaves the choice to the modifier keys held when a drawing completes; Execute
    /// treats it as New.
    /// </summary>
    internal enum SelectionMode { New, Add, Remove, Keyboard }
    public SelectionMode Mode { get; set; }

    /// <summary>
    /// Created lazily and disabled, with its completion handler attached once, so reading the draw
    /// property always yields an instance.
    /// </summary>
    private Draw _draw;
    private Draw draw
    {
      get
      {
        if (_draw == null)
        {
          _draw = new Draw()
          {
            IsEnabled = false
          };
          _draw.DrawComplete += new EventHandler<DrawEventArgs>(draw_DrawComplete);
        }
        return _draw;
      }
    }

    private DrawSelection _drawSelection;
    private DrawSelection drawSelection
    {
      get
      {
        if (_drawSelection == null)
        {
          _drawSelection = new DrawSelection()
          {
            IsEnabled = false
          };
          _drawSelection.SelectionCompleted += new EventHandler<DrawEventArgs>(drawSelection_SelectionCompleted);
        }
        return _drawSelection;
      }
    }

    public SpatialSelect()
      : base()
    {
      // By default the mode is read from the modifier keys.
      Mode = SelectionMode.Keyboard;
    }

    protected override void OnIsEnabledChanged()
    {
      base.OnIsEnabledChanged();
      // Enabling restarts the drawers with the current Map and DrawMode; disabling turns both off.
      if (IsEnabled)
        Restart();
      if (!IsEnabled)
      {
        draw.IsEnabled = IsEnabled;
        drawSelection.IsEnabled = IsEnabled;
      }
    }

    public void Restart()
    {
      if (draw != null && drawSelection != null && IsEnabled)
      {
        // Both drawers are switched off and reconfigured before exactly one of them is re-enabled,
        // so at most one is active.
        draw.IsEnabled = false;
        drawSelection.IsEnabled = false;
        draw.Map = Map;
        drawSelection.Map = Map;
        draw.DrawMode = DrawMode;
        drawSelection.DrawMode = DrawMode;
        // Point and Rectangle use DrawSelection; every other DrawMode uses Draw.
        if (DrawMode == DrawMode.Rectangle || DrawMode == DrawMode.Point)
          drawSelection.IsEnabled = true;
        else
          draw.IsEnabled = true;
      }
    }

    private void DrawCompleted(object sender, DrawEventArgs e)
    {
      SelectionMode selectionMode = Mode;
      if (selectionMode == SelectionMode.Keyboard)
      {
        // The modifiers must match exactly: Ctrl gives Add, Shift gives Remove, and Ctrl+Shift or
        // no key gives New.
        if (Keyboard.Modifiers == ModifierKeys.Control)
          selectionMode = SelectionMode.Add;
        else if (Keyboard.Modifiers == ModifierKeys.Shift)
          selectionMode = SelectionMode.Remove;
        else
          selectionMode = SelectionMode.New;
      }
      if (Map != null && e.Geometry != null)
      {
        // Unless Continuous is set, the drawer that raised the event is turned off after one
        // selection.
        if (!this.Continuous)
          (sender as IMapTool).IsEnabled = false;
        executeSpatialSelect(e.Geometry, selectionMode);
      }
    }

    private void draw_DrawComplete(object sender, DrawEventArgs e)
    {
      DrawCompleted(sender, e);
    }

    private void drawSelection_SelectionCompleted(object sender, DrawEventArgs e)
    {
      DrawCompleted(sender, e);
    }

    private void executeSpatialSelect(Geometry.Geometry geometry, SelectionMode Mode)
    {
      // With no Layers, the completed event is still raised, with an empty list and no layer.
      if (Layers == null)
      {
        this.OnSpatialSelectCompleted(this, new GraphicsEventArgs(new List<Graphic>(), null));
        return;
      }
      List<Graphic> affectedGraphics = new List<Graphic>();
      // Set once any server query is sent; after that, completion events come from the query
      // handler instead of the end of this method.
      bool actionHandled = false;
      foreach (GraphicsLayer l in Layers)
      {
        if (l == null)
          continue;
        FeatureLayer featureLayer = l as FeatureLayer;
        // Client-side hit testing is used for non-feature layers, or for OnDemand and Snapshot
        // feature layers when the geometry is a point or a polygon drawn in Rectangle mode;
        // everything else is queried on the server.
        if (featureLayer == null || (featureLayer.Mode == FeatureLayer.QueryMode.OnDemand || featureLayer.Mode == FeatureLayer.QueryMode.Snapshot) && (geometry is Geometry.MapPoint || geometry is Geometry.Polygon && this.DrawMode == DrawMode.Rectangle))
        {//client side selection
          IEnumerable<Graphic> selectedFeaturestemp = null;
          // Screen points from MapToScreen are converted to root coordinates before hit testing.
          System.Windows.Media.GeneralTransform transformToRoot = ESRI.ArcGIS.Client.Utils.Transform.GetTransformToRoot(this.Map);
          if (geometry is Geometry.MapPoint)
          {
            selectedFeaturestemp = l.FindGraphicsInHostCoordinates(transformToRoot.Transform(this.Map.MapToScreen(geometry as Geometry.MapPoint)));
          }
          else if (geometry is Geometry.Polygon)
          {
            double minScreenX = 0, maxScreenX = 0, minScreenY = 0, maxScreenY = 0;
            int i = 0;
            // Only the first four vertices of the first ring are bounded, because i reaches 5 on
            // the fifth vertex and stops the loop. For a rectangle ring these are its corners;
            // e.g. corners at screen (10,20), (110,20), (110,80) and (10,80) give a 100 by 60
            // rectangle starting at (10,20).
            foreach (MapPoint geometryPoint in (geometry as Geometry.Polygon).Rings[0])
            {
              var mapToScreen = transformToRoot.Transform(this.Map.MapToScreen((Geometry.MapPoint)geometryPoint));
              if (i++ == 0)
              {
                minScreenX = maxScreenX = mapToScreen.X;
                minScreenY = maxScreenY = mapToScreen.Y;
              }
              else
              {
                if (i == 5)
                  break;
                if (mapToScreen.X < minScreenX)
                  minScreenX = mapToScreen.X;
                if (mapToScreen.X > maxScreenX)
                  maxScreenX = mapToScreen.X;
                if (mapToScreen.Y < minScreenY)
                  minScreenY = mapToScreen.Y;
                if (mapToScreen.Y > maxScreenY)
                  maxScreenY = mapToScreen.Y;
              }
            }

            Point start = new Point(minScreenX, minScreenY);
            Point end = new Point(maxScreenX, maxScreenY);
            // A degenerate box, such as a polygon collapsed to one point, falls back to a point
            // hit test.
            if (minScreenX - maxScreenX == 0 && minScreenY - maxScreenY == 0)
            {
              selectedFeaturestemp = l.FindGraphicsInHostCoordinates(start);
            }
            else
            {
              var extent = new System.Windows.Rect(start, new System.Windows.Size(Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y)));
              selectedFeaturestemp = l.FindGraphicsInHostCoordinates(extent);
            }
          }
          // Layers with no hits or no graphics collection are skipped without affecting the other
          // layers.
          if (selectedFeaturestemp == null || l.Graphics == null)
            continue;
          switch (Mode)
          {
            case SelectionMode.Add:
              // Add selects only hits that belong to this layer and are not yet selected, and
              // records each change.
              foreach (Graphic g in selectedFeaturestemp)
              {
                if (l.Graphics.Contains(g) && !g.Selected)
                {
                  g.Selected = true;
                  affectedGraphics.Add(g);
                }
              }
              break;
            case SelectionMode.Remove:
              // Remove mirrors Add, deselecting hits that belong to the layer and are currently
              // selected.
              foreach (Graphic g in selectedFeaturestemp)
              {
                if (l.Graphics.Contains(g) && g.Selected)
                {
                  g.Selected = false;
                  affectedGraphics.Add(g);
                }
              }
              break;
            case SelectionMode.New:
            default:
              // New copies the hits into a list, then walks every layer graphic: hits become
              // selected, all others are deselected, and only actual state changes are recorded.
              List<Graphic> selectedFeatures = new List<Graphic>();
              foreach (Graphic g in selectedFeaturestemp)
              {
                selectedFeatures.Add(g);
              }
              foreach (Graphic g in l.Graphics)
              {
                if (selectedFeatures.Contains(g))
                {
                  if (!g.Selected)
                  {
                    g.Selected = true;
                    affectedGraphics.Add(g);
                  }
                }
                else if (g.Selected)
                {
                  g.Selected = false;
                  affectedGraphics.Add(g);
                }
              }
              break;
          }
        }
        else
        {//server side selection

          // Throws when the layer has unsaved edits and AutoSave is off; selections already
          // changed for earlier layers stay in place.
          if (!featureLayer.AutoSave && featureLayer.HasEdits)
            throw new Exception(string.Format(Resources.SpatialQuery_SelectionWithUnsavedEditsNotSupported, geometry.GetType().Name));
          var qt = new QueryTask(featureLayer.Url);
          qt.ProxyURL = featureLayer.ProxyUrl;
          qt.Token = featureLayer.Token;
          qt.Credentials = featureLayer.Credentials;
          // The tool's Where, when non-empty, replaces the layer's own filter.
          Query q = new Query()
          {
            Where = !String.IsNullOrEmpty(Where) ? Where : featureLayer.Where,
            ReturnGeometry = true,
            Geometry = geometry
          };

          string objectIDField = null;
          if (featureLayer.LayerInfo != null && !String.IsNullOrEmpty(featureLayer.LayerInfo.ObjectIdField))
            objectIDField = featureLayer.LayerInfo.ObjectIdField;
          // The object ID field is required because query results are matched back to layer
          // graphics by it.
          if (String.IsNullOrEmpty(objectIDField))
            throw new Exception(string.Format(Resources.FeatureLayer_MissingField, "ObjectIdField"));

          // Snapshot layers already hold their features, so only IDs are requested; in New mode
          // their selection is cleared before the query, and these deselections are not added to
          // affectedGraphics.
          if (featureLayer.Mode == FeatureLayer.QueryMode.Snapshot)
          {
            q.OutFields.Add(objectIDField);
            if (Mode == SelectionMode.New)
            {
              if (l.Graphics != null)
              {
                foreach (Graphic g in l.Graphics)
                {
                  if (g.Selected)
                    g.Selected = false;
                }
              }
            }
          }
          else
          {
            // OnDemand and SelectionOnly layers can receive returned features as new graphics, so
            // the layer's own out fields are requested.
            foreach (string str in featureLayer.query.OutFields)
              q.OutFields.Add(str);
          }

          if (Map.SpatialReference != null)
            q.OutSpatialReference = Map.SpatialReference;

          qt.ExecuteCompleted += new EventHandler<QueryEventArgs>(query_ExecuteCompleted);
          // The state array order (layer, affected list, mode) must match how
          // query_ExecuteCompleted reads it; every query in this run shares the same affected
          // list, which may already hold client-side changes.
          qt.ExecuteAsync(q, new object[] { l, affectedGraphics, Mode });
          actionHandled = true;
        }
      }

      if (!actionHandled)
        OnSpatialSelectCompleted(this, new GraphicsEventArgs(affectedGraphics,null));
    }

    private void query_ExecuteCompleted(object sender, ESRI.ArcGIS.Client.Tasks.QueryEventArgs e)
    {
      // Without a map the result is dropped and no completion event is raised.
      if (Map == null)
        return;

      object[] state = (object[])e.UserState;
      FeatureLayer l = state[0] as FeatureLayer;
      SelectionMode Mode = (SelectionMode)state[2];
      var affectedGraphics = (List<Graphic>)state[1];
      string objectIDField = null;
      // objectIDField stays null when the layer lacks LayerInfo or an ID field.
      if (l != null && l.LayerInfo != null && !String.IsNullOrEmpty(l.LayerInfo.ObjectIdField))
        objectIDField = l.LayerInfo.ObjectIdField;

      if (l != null && e.FeatureSet.Features.Count > 0)
      {        
        switch (l.Mode)
        {
          case FeatureLayer.QueryMode.Snapshot:
            List<object> oidsSS = new List<object>();
            foreach (Graphic selected in e.FeatureSet.Features)
            {
              oidsSS.Add(selected.Attributes[objectIDField]);
            }
            // For Snapshot layers, New and Add only select matches, because New already cleared
            // the selection before querying.
            foreach (Graphic g in l.Graphics)
            {
              switch (Mode)
              {
                case SelectionMode.New:
                case SelectionMode.Add:
                  if (oidsSS.Contains(g.Attributes[objectIDField]) && !g.Selected)
                  {
                    g.Selected = true;
                    affectedGraphics.Add(g);
                  }
                  break;
                case SelectionMode.Remove:
                  if (oidsSS.Contains(g.Attributes[objectIDField]) && g.Selected)
                  {
                    g.Selected = false;
                    affectedGraphics.Add(g);
                  }
                  break;
              }
            }
            break;
          case FeatureLayer.QueryMode.OnDemand:
            switch (Mode)
            {
              case SelectionMode.New:
              case SelectionMode.Add:
                // OnDemand New and Add select matching layer graphics and strike their IDs from
                // the list, which leaves the IDs of returned features not yet in the layer; those
                // features are then added, selected and marked with EditorIgnoreProperty. For
                // results {1,2,3} and a layer holding selected graphics 1 and 4, New keeps 1
                // selected, deselects 4, and adds 2 and 3.
                List<object> oidsOD = new List<object>();
                foreach (Graphic g in e.FeatureSet.Features)
                {
                  oidsOD.Add(g.Attributes[objectIDField]);
                }
                foreach (Graphic g in l.Graphics)
                { //for existing graphics, if they are in the selected set, set them to selected
                  if (oidsOD.Contains(g.Attributes[objectIDField]))
                  {
                    if (!g.Selected)
                    {
                      g.Selected = true;
                      affectedGraphics.Add(g);
                    }
                    oidsOD.Remove(g.Attributes[objectIDField]);
                  }
                  else//if New set they are not selected
                    if (Mode == SelectionMode.New && g.Selected)
                    {
                      g.Selected = false;
                      affectedGraphics.Add(g);
                    }
                }
                //add unselected graphics to the layer and set them as selected
                foreach (Graphic g in e.FeatureSet.Features)
                { // for all graphics in the selected set, if they areent already in the layer, add them
                  if (oidsOD.Contains(g.Attributes[objectIDField]))
                  {
                    if (!g.Selected)
                    {
                      affectedGraphics.Add(g);
                      g.Selected = true;
                    }
                    g.SetValue(FeatureLayer.EditorIgnoreProperty, true);
                    l.Graphics.Add(g);
                  }
                }
                break;
              case SelectionMode.Remove:
                // Remove only deselects, so OnDemand graphics stay in the layer.
                List<object> oidsOD2 = new List<object>();
                foreach (Graphic g in e.FeatureSet.Features)
                {
                  oidsOD2.Add(g.Attributes[objectIDField]);
                }
                {
                  foreach (Graphic g in l.Graphics)
                  {
                    if (oidsOD2.Contains(g.Attributes[objectIDField]))
                      if (g.Selected)
                      {
                        g.Selected = false;
                        affectedGraphics.Add(g);
                      }
                  }
                }
                break;
            }
            break;
          case FeatureLayer.QueryMode.SelectionOnly:
            // Without an object ID field, SelectionOnly results are dropped and no completion
            // event is raised.
            if (String.IsNullOrEmpty(objectIDField))
              return;
            switch (Mode)
            {
              case SelectionMode.New:
                // New replaces the layer's contents with the result; the cleared graphics are not
                // recorded in affectedGraphics.
                l.Graphics.Clear();
                foreach (Graphic selected in e.FeatureSet.Features)
                {
                  if (!selected.Selected)
                  {
                    selected.Selected = true;
                    affectedGraphics.Add(selected);
                  }
                  selected.SetValue(FeatureLayer.EditorIgnoreProperty, true);
                  l.addGraphic(selected, false);
                }
                break;
              case SelectionMode.Add:
                // Add works like OnDemand Add but never deselects: matches already in the layer
                // are selected, and returned features not yet present are added as selected.
                List<object> oidsSO = new List<object>();
                foreach (Graphic g in e.FeatureSet.Features)
                {
                  oidsSO.Add(g.Attributes[objectIDField]);
                }
                foreach (Graphic g in l.Graphics)
                { //for existing graphics, if they are in the selected set, set them to selected
                  if (oidsSO.Contains(g.Attributes[objectIDField]))
                  {
                    if (!g.Selected)
                    {
                      g.Selected = true;
                      affectedGraphics.Add(g);
                    }
                    oidsSO.Remove(g.Attributes[objectIDField]);
                  }
                }
                //add unselected graphics to the layer and set them as selected
                foreach (Graphic g in e.FeatureSet.Features)
                { // for all graphics in the selected set, if they areent already in the layer, add them
                  if (oidsSO.Contains(g.Attributes[objectIDField]))
                  {
                    if (!g.Selected)
                    {
                      g.Selected = true;
                      affectedGraphics.Add(g);
                    }
                    g.SetValue(FeatureLayer.EditorIgnoreProperty, true);
                    l.addGraphic(g, false);
                  }
                }
                break;
              case SelectionMode.Remove:
                // Remove drops matching graphics from a SelectionOnly layer instead of only
                // deselecting them.
                RemoveGraphics(e.FeatureSet.Features, l, affectedGraphics, objectIDField);
                break;
            }
            break;
        }

        // One event is raised per query completion, carrying the layer whose result was applied.
        OnSpatialSelectCompleted(this, new GraphicsEventArgs(affectedGraphics, l));
      }
      else
      {
        // An empty result starts a fresh list, so client-side changes collected earlier in this
        // run are not included in this event.
        affectedGraphics = new List<Graphic>();
        // With no matches, New empties a SelectionOnly layer and deselects everything in an
        // OnDemand layer; Snapshot layers were already cleared before the query.
        if (l.Mode == FeatureLayer.QueryMode.SelectionOnly && Mode == SelectionMode.New)
          RemoveGraphics(l.Graphics, l, affectedGraphics, objectIDField);
        else if (l.Mode == FeatureLayer.QueryMode.OnDemand && Mode == SelectionMode.New && l.Graphics != null)
        {
          foreach (Graphic g in l.Graphics)
          {
            if (g.Selected)
            {
              g.Selected = false;
              affectedGraphics.Add(g);
            }
          }
        }
        OnSpatialSelectCompleted(this, new GraphicsEventArgs(affectedGraphics, l));
      }
    }

    /// <summary>
    /// Collects the IDs of selectedGraphics before removing anything, so it also works when
    /// selectedGraphics is the layer's own collection. The reverse loop keeps the indices of
    /// unvisited graphics valid as items are removed. Every removed graphic is marked with
    /// EditorIgnoreProperty and recorded.
    /// </summary>
    private static void RemoveGraphics(IList<Graphic> selectedGraphics, FeatureLayer l, List<Graphic> affectedGraphics, string objectIDField)
    {
      List<object> oidsSO2 = new List<object>();
      foreach (Graphic g in selectedGraphics)
      {
        oidsSO2.Add(g.Attributes[objectIDField]);
      }
      {
        for (int i = l.Graphics.Count - 1; i >= 0; i--)
        {
          Graphic g = l.Graphics[i];

          if (oidsSO2.Contains(g.Attributes[objectIDField]))
          {
            g.SetValue(FeatureLayer.EditorIgnoreProperty, true);
            l.Graphics.Remove(g);
            affectedGraphics.Add(g);
          }
        }
      }
    }

    /// <summary>
    /// Layers are searched in order, and null entries are skipped.
    /// </summary>
    public IList<GraphicsLayer> Layers { get; set; }


    /// <summary>
    /// Chooses which drawer Restart enables, and whether a polygon can be hit-tested on screen.
    /// </summary>
    public DrawMode DrawMode { get; set; }

    /// <summary>
    /// When non-empty, replaces each feature layer's Where in server queries.
    /// </summary>
    public string Where { get; set; }

    private void OnSpatialSelectCompleted(object sender, GraphicsEventArgs e)
    {
      if (SpatialSelectCompleted != null)
        SpatialSelectCompleted(sender, e);
    }

    public event EventHandler<GraphicsEventArgs> SpatialSelectCompleted;

    public void Execute(Geometry.Geometry selector)
    {
      // Keyboard mode becomes New here, and the modifier keys are not read.
      executeSpatialSelect(selector, Mode == SelectionMode.Keyboard ? SelectionMode.New : Mode);
    }
  }
}
