/*
 * Base for editing tools that pick features with a drawn geometry and pass them, layer by layer,
 * to the subclass's GeometryServiceAction. When a drawing completes, autoSelectAndExecute walks
 * Layers. Without AutoSelect it passes each layer's current selection. With AutoSelect it
 * hit-tests graphics on screen for point or envelope input on non-feature, OnDemand or Snapshot
 * layers, and otherwise sends a QueryTask to the feature layer's service. query_ExecuteCompleted
 * matches query results back to the layer's graphics by object ID. The layersToQuery and
 * queriedLayers counters are shared by those two methods and reset on every run.
 */
using System.Collections.Generic;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Tasks;
using System;
using System.Net;
using ESRI.ArcGIS.Client.Properties;
using System.Windows;

namespace ESRI.ArcGIS.Client.FeatureService.Editing
{
  internal abstract class GeometryServiceTool : EditTool
  {
    /// <summary>
    /// Carries the layer and the drawn geometry through an asynchronous query, so the completion
    /// handler can call GeometryServiceAction with both.
    /// </summary>
    private class QueryUserState
    {
      public Geometry.Geometry QueryGeometry;
      public GraphicsLayer Layer;
    }
    internal class UserState
    {
      public IList<Graphic> Graphics;
      public GraphicsLayer Layer;
    }

    public IList<GraphicsLayer> Layers { get; set; }

    /// <summary>
    /// Number of queries started in the current autoSelectAndExecute run; compared with
    /// queriedLayers to detect the last completion.
    /// </summary>
    private int layersToQuery;
    private int queriedLayers;
    /// <summary>
    /// When set, feature layers whose LayerInfo reports a geometry type other than polygon or
    /// polyline are skipped; layers without LayerInfo are still processed.
    /// </summary>
    internal bool lineAndPolyOnly; 

    internal void draw_DrawComplete(object sender, DrawEventArgs e)
    {
      if (Map != null && e.Geometry != null)
      {
        // Unless Continuous is set, one completed drawing turns the Draw off.
        if (!this.Continuous)
          (sender as Draw).IsEnabled = false;
        autoSelectAndExecute(e.Geometry);
      }
    }

    internal void autoSelectAndExecute(Geometry.Geometry geometry)
    {
      // Both counters restart for each drawn geometry.
      queriedLayers = 0;
      layersToQuery = 0;
      foreach (GraphicsLayer l in Layers)
      {
        // A null entry ends the whole loop, so layers after it are not processed.
        if (l == null)
          return;
        FeatureLayer fLayer = l as FeatureLayer;
        if (lineAndPolyOnly && fLayer != null && fLayer.LayerInfo != null
          && fLayer.LayerInfo.GeometryType != Tasks.GeometryType.Polygon && fLayer.LayerInfo.GeometryType != Tasks.GeometryType.Polyline)
          continue;
        if (!AutoSelect)
        {
          GeometryServiceAction(l, l.SelectedGraphics as IList<Graphic>, geometry);
        }
        else if (fLayer == null || (fLayer.Mode == FeatureLayer.QueryMode.OnDemand || fLayer.Mode == FeatureLayer.QueryMode.Snapshot) && (geometry is Geometry.MapPoint || geometry is Geometry.Envelope))
        {
          //client side selection
          IEnumerable<Graphic> selectedFeaturestemp = null;
          if (geometry is Geometry.MapPoint)
          {
            selectedFeaturestemp = l.FindGraphicsInHostCoordinates(this.Map.MapToScreen(geometry as Geometry.MapPoint));
          }
          else if (geometry is Geometry.Envelope)
          {
            Envelope extentTemp = geometry as Envelope;
            // The envelope's top-left (XMin, YMax) and bottom-right corners become screen points;
            // e.g. screen points (100,50) and (300,150) give a 200 by 100 rectangle.
            Point start = this.Map.MapToScreen(new MapPoint(extentTemp.XMin, extentTemp.YMax));
            Point end = this.Map.MapToScreen(new MapPoint(extentTemp.XMax, extentTemp.YMin));
            // A zero-size envelope is treated as a single-point hit test.
            if (extentTemp.Width == 0 && extentTemp.Height == 0)
            {
              selectedFeaturestemp = l.FindGraphicsInHostCoordinates(start);
            }
            else
            {
              var transform = Utils.Transform.GetTransformToRoot(this.Map);
              // Only the rectangle's origin is transformed to root coordinates; its width and
              // height come from the untransformed screen points.
              var extentTemp2 = new System.Windows.Rect(transform.Transform(start), new System.Windows.Size(Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y)));
              selectedFeaturestemp = l.FindGraphicsInHostCoordinates(extentTemp2);
            }
          }
          if (selectedFeaturestemp != null)
          {
            var selectedFeatures = new List<Graphic>();
            foreach (Graphic g in selectedFeaturestemp)
            {
              selectedFeatures.Add(g);
            }
            GeometryServiceAction(l, selectedFeatures,geometry);
          }
        }
        else
        {//server side selection
          // Server selection refuses layers that hold unsaved edits when AutoSave is off.
          if (!fLayer.AutoSave && fLayer.HasEdits)
            throw new Exception(string.Format(Resources.SpatialQuery_SelectionWithUnsavedEditsNotSupported, geometry.GetType().Name));
          // The query is sent when LayerInfo is null, or when geometry updates and updates are
          // allowed and, for a Cut, adds are allowed and, for a Union, deletes are allowed;
          // otherwise the layer is skipped without any call.
          if (!(fLayer.LayerInfo != null && (!fLayer.LayerInfo.AllowGeometryUpdates || !fLayer.LayerInfo.IsUpdateAllowed || (this is Cut && !fLayer.LayerInfo.IsAddAllowed) || (this is Union && !fLayer.LayerInfo.IsDeleteAllowed))))
            {
              var qt = new QueryTask(fLayer.Url);
          qt.ProxyURL = fLayer.ProxyUrl;
          qt.Token = fLayer.Token;
          qt.Credentials = fLayer.Credentials;
          Query q = new Query()
          {
            Where = fLayer.Where,
            ReturnGeometry = true,
            Geometry = geometry
          };
          string objectIDField = null;
          if (fLayer.LayerInfo != null && !String.IsNullOrEmpty(fLayer.LayerInfo.ObjectIdField))
            objectIDField = fLayer.LayerInfo.ObjectIdField;
          // The object ID field is required because results are matched to layer graphics by that
          // attribute.
          if (String.IsNullOrEmpty(objectIDField))
            throw new Exception(string.Format(Resources.FeatureLayer_MissingField, "ObjectIdField"));
          if (fLayer.LayerInfo != null && !String.IsNullOrEmpty(fLayer.LayerInfo.ObjectIdField))
          {
            q.OutFields.Add(fLayer.LayerInfo.ObjectIdField);
            if (fLayer.LayerInfo.ObjectIdField != objectIDField)
              objectIDField = fLayer.LayerInfo.ObjectIdField;
          }
          else
          {
            q.OutFields.Add(objectIDField);
          }
          if (Map.SpatialReference != null)
            q.OutSpatialReference = Map.SpatialReference;
          qt.ExecuteCompleted += new EventHandler<QueryEventArgs>(query_ExecuteCompleted);
              // Incremented before ExecuteAsync, so this query is already counted when its
              // completion is handled.
              layersToQuery++;
              qt.ExecuteAsync(q, new QueryUserState() { Layer = l, QueryGeometry = geometry });
            }
        }
      }
    }

    internal Tasks.GeometryService GetGeometryService()
    {
      // Returns null when no URL is set, so callers must check the result before using it.
      if (String.IsNullOrEmpty(GeometryServiceUrl))
        return null;
      var gs = new Tasks.GeometryService();
      gs.ProxyURL = ProxyUrl;
      gs.Url = GeometryServiceUrl;
      gs.Credentials = GeometryServiceCredentials;
      return gs;
    }

    internal void query_ExecuteCompleted(object sender, QueryEventArgs e)
    {
      queriedLayers++;
      QueryUserState state = e.UserState as QueryUserState;
      GraphicsLayer l = state.Layer as GraphicsLayer;
      // A layer with matching features gets its own GeometryServiceAction call; an empty result
      // leads to a call with an empty list only when it is the last outstanding query.
      if (l != null && e.FeatureSet!=null && e.FeatureSet.Features!=null && e.FeatureSet.Features.Count > 0)
      {
        List<object> oids = new List<object>();
        foreach (Graphic selected in e.FeatureSet.Features)
        {
          // The IDs of returned features pick out the layer's own Graphic instances, so the action
          // receives those and not the returned graphics.
          oids.Add(selected.Attributes[e.FeatureSet.ObjectIdFieldName]);
        }
        var selectedFeatures = new List<Graphic>();
        foreach (Graphic g in l.Graphics)
        {
          if (oids.Contains(g.Attributes[e.FeatureSet.ObjectIdFieldName]))
          {
            selectedFeatures.Add(g);
          }
        }
        GeometryServiceAction(l, selectedFeatures,state.QueryGeometry);
      }
      else if (layersToQuery == queriedLayers)
        GeometryServiceAction(l, new List<Graphic>(),state.QueryGeometry);
    }

    internal abstract bool GeometryServiceAction(GraphicsLayer layer, IList<Graphic> selected, Geometry.Geometry geometry);
    internal abstract IList<Graphic> FilteredGraphics(GraphicsLayer layer, IList<Graphic> selected);

    public string GeometryServiceUrl { get; set; }

    public string ProxyUrl { get; set; }

    public ICredentials GeometryServiceCredentials { get; set; }

    internal Draw draw;

    private bool freehand = false;
    public bool Freehand
    {
      get
      {
        return freehand;
      }
      set
      {
        // SetDrawMode runs only when the value actually changes.
        if (freehand != value)
        {
          freehand = value;
          SetDrawMode();
        }
      }
    }
    protected abstract void SetDrawMode();
    public void Restart()
    {
      // Does nothing unless a Draw exists and the tool is enabled; the Draw is switched off while
      // SetDrawMode applies the current settings, then switched on again.
      if (draw != null && IsEnabled)
      {
        draw.IsEnabled = false;
        SetDrawMode();
        draw.IsEnabled = true;
      }
    }

    public bool AutoSelect { get; set; }
  }
}
