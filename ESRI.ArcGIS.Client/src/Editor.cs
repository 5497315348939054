using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ESRI.ArcGIS.Client.FeatureService.Editing;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Tasks;
using DrawMode = ESRI.ArcGIS.Client.DrawMode;
using FillSymbol = ESRI.ArcGIS.Client.Symbols.FillSymbol;
using Geometry = ESRI.ArcGIS.Client.Geometry.Geometry;
using Graphic = ESRI.ArcGIS.Client.Graphic;
using LineSymbol = ESRI.ArcGIS.Client.Symbols.LineSymbol;
using MapPoint = ESRI.ArcGIS.Client.Geometry.MapPoint;
using MarkerSymbol = ESRI.ArcGIS.Client.Symbols.MarkerSymbol;
using MultiPoint = ESRI.ArcGIS.Client.Geometry.MultiPoint;
using PictureFillSymbol = ESRI.ArcGIS.Client.FeatureService.Symbols.PictureFillSymbol;
using Polygon = ESRI.ArcGIS.Client.Geometry.Polygon;
using Polyline = ESRI.ArcGIS.Client.Geometry.Polyline;
using SimpleFillSymbol = ESRI.ArcGIS.Client.FeatureService.Symbols.SimpleFillSymbol;
using SimpleLineSymbol = ESRI.ArcGIS.Client.Symbols.SimpleLineSymbol;
using Symbol = ESRI.ArcGIS.Client.Symbols.Symbol;

namespace ESRI.ArcGIS.Client
{
  /// <summary>
  /// The Editor class provides the ability to create and edit features using commands
  /// that apply to one or more <see cref="T:ESRI.ArcGIS.Client.GraphicsLayer">GraphicsLayers</see> 
  /// in an ArcGIS <see cref="T:ESRI.ArcGIS.Client.Map">Map</see>.
  /// The Editor supports the execution of commands asynchronously with a user initiated interactive workflow and optional lambda callback upon completion.
  /// The Editor also supports MVVM with data binding to properties on the Editor and execution of commands via the Editor's Command properties.
  /// </summary>
  public class Editor : DependencyObject
  {
    #region Event Args

    /// <summary>
    /// A base class for event arguments related to Editor actions
    /// </summary>
    public class ActionEventArgs : EventArgs
    {
      internal ActionEventArgs(EditAction action)
      {
        Action = action;
      }

      /// <summary>
      /// Gets an <see cref="T:ESRI.ArcGIS.Client.Editor.EditAction"/> value which identifies the action 
      /// that has occurred or is about to occur to one or more graphics.
      /// </summary>
      public EditAction Action
      {
        get;
        private set;
      }
    }
    /// <summary>
    /// Provides information for the EditorActivated event about the command that was activated
    /// and the layers it may affect.
    /// </summary>
    public class CommandEventArgs : ActionEventArgs
    {
      internal CommandEventArgs(object commandParameter, IEnumerable<GraphicsLayer> layers, EditAction action)
          : base(action)
      {
        CommandParameter = commandParameter;
        Layers = layers;
      }

      /// <summary>
      /// Gets the parameter that was passed to the command.
      /// </summary>
      public object CommandParameter
      {
        get;
        private set;
      }
      /// <summary>
      /// Gets the GraphicsLayers which may be affected by the command.
      /// </summary>
      public IEnumerable<GraphicsLayer> Layers
      {
        get;
        private set;
      }
    }
    /// <summary>
    /// Provides information for the EditCompleted event about the edits that occurred.
    /// </summary>
    public sealed class EditEventArgs : ActionEventArgs
    {
      internal EditEventArgs(IEnumerable<Change> edits, EditAction action)
          : base(action)
      {
        Edits = edits;
      }

      /// <summary>
      /// Gets the Edit
      /// </summary>
      public IEnumerable<Change> Edits
      {
        get;
        private set;
      }
    }
    /// <summary>
    /// Encapsulates information for each Edit.
    /// </summary>
    public sealed class Change
    {
      internal Change()
      {
      }

      /// <summary>
      /// Gets the <see cref="T:ESRI.ArcGIS.Client.Layer">Layer</see> on which the action occurred or null if the function based on geometry and not a layer (i.e. Union).
      /// </summary>
      public Layer Layer
      {
        get;
        internal set;
      }
      /// <summary>
      /// Gets the <see cref="T:ESRI.ArcGIS.Client.Graphic">Graphic</see> that is being added to or removed from a <see cref="T:ESRI.ArcGIS.Client.GraphicsLayer">GraphicsLayer</see> or null if the function is based on geometry and not a graphic (i.e. Union)
      /// </summary>
      public Graphic Graphic
      {
        get;
        internal set;
      }

      /// <summary>
      /// Each graphic's own layer wins, and the supplied layer is only a fallback. A null sequence
      /// yields no changes.
      /// </summary>
      internal static IEnumerable<Change> CreateChangeList(IEnumerable<Graphic> graphics, GraphicsLayer layer = null)
      {
        if (graphics != null)
        {
          foreach (var graphic in graphics)
          {
            yield return new Change { Graphic = graphic, Layer = graphic.Layer ?? layer };
          }
        } 
      }
    }
    #endregion Event Args

    #region Public Events and Properties

    #region Public Events

    #region EditorActivated

    /// <summary>
    /// Occurs when an Editor tool is activated, such as when the user clicks the Add button on an editing toolbar.
    /// </summary>
    public event EventHandler<CommandEventArgs> EditorActivated;

    #endregion EditorActivated

    #region EditCompleted

    /// <summary>
    /// Occurs when an edit has occured.
    /// </summary>
    public event EventHandler<EditEventArgs> EditCompleted;

    #endregion EditCompleted

    #endregion Public Events

    #region Public Properties

    #region ActiveEditor

    /// <summary>
    /// Gets or sets a value which identifies the active Editor in a <see cref="T:ESRI.ArcGIS.Client.Map">Map</see>.
    /// </summary>
    private static readonly DependencyProperty ActiveEditorProperty
      = DependencyProperty.RegisterAttached("ActiveEditor", typeof(Editor), typeof(Editor), null);

    #endregion ActiveEditor

    #region GeometryServiceCredentials

    /// <summary>
    /// Gets or sets the network credentials (<see cref="T:System.Net.NetworkCredential">
    /// NetworkCredential</see>) that are sent to the geometry service with each request.
    /// </summary>
    /// <value>The credentials to authenticate a user with a network resource.</value>
    public System.Net.ICredentials GeometryServiceCredentials
    {
      get { return (System.Net.ICredentials)GetValue(GeometryServiceCredentialsProperty); }
      set { SetValue(GeometryServiceCredentialsProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="P:ESRI.ArcGIS.Client.Editor.GeometryServiceCredentials">GeometryServiceCredentials</see> dependency property.
    /// </summary>
    public static readonly DependencyProperty GeometryServiceCredentialsProperty
        = DependencyProperty.Register("GeometryServiceCredentials", typeof(ICredentials), typeof(Editor), null);

    #endregion GeometryServiceCredentials

    #region AutoSelect

    /// <summary>
    /// Gets or sets a value indicating whether the associated commands will automatically
    /// select Graphics that intersect the drawn geometry (in SelectionMode) before performing
    /// the command (i.e. if no Graphics are currently selected).
    /// </summary>
    /// <value>A Boolean value specifying whether the commands will automatically select Graphics.
    ///  The default value is <b>false</b>.</value>
    public bool AutoSelect
    {
      get { return (bool)GetValue(AutoSelectProperty); }
      set { SetValue(AutoSelectProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="P:ESRI.ArcGIS.Client.Editor.AutoSelect">AutoSelect</see> dependency property.
    /// </summary>
    public static readonly DependencyProperty AutoSelectProperty
        = DependencyProperty.Register("AutoSelect", typeof(bool), typeof(Editor), new PropertyMetadata(false, OnAutoSelectPropertyChanged));

    /// <summary>
    /// Changing auto-select changes whether tools pick graphics themselves, so the running geometry
    /// tools restart.
    /// </summary>
    private static void OnAutoSelectPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var editor = (Editor)d;
      editor.RaiseAllCommandsChanged();
      editor.Restart(new List<ICommand> { editor.Cut, editor.Reshape, editor.Union, editor.Add });
    }

    #endregion AutoSelect

    #region GeometryServiceUrl

    /// <summary>
    /// Gets or sets the URL of the GeometryService used for server side processing.
    /// </summary>
    /// <value>The URL of a GeometryService.</value>
    public string GeometryServiceUrl
    {
      get { return (string)GetValue(GeometryServiceUrlProperty); }
      set { SetValue(GeometryServiceUrlProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="P:ESRI.ArcGIS.Client.Editor.GeometryServiceUrl">GeometryServiceUrl</see> dependency property.
    /// </summary>
    public static readonly DependencyProperty GeometryServiceUrlProperty
        = DependencyProperty.Register("GeometryServiceUrl", typeof(string), typeof(Editor), new PropertyMetadata(OnGeometryServiceUrlPropertyChanged));

    /// <summary>
    /// Also used for ProxyUrl. Any change to the service endpoint restarts the tools that call the
    /// geometry service.
    /// </summary>
    private static void OnGeometryServiceUrlPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var editor = (Editor)d;
      editor.RaiseAllCommandsChanged();
      editor.Restart(new List<ICommand> { editor.Cut, editor.Reshape, editor.Union, editor.Add, editor.EditVertices });
    }

    #endregion GeometryServiceUrl
    #region ProxyUrl

    /// <summary>
    /// Gets or sets the URL of a proxy. The proxy is used to consume SOAP services
    /// from other domains and convert HTTP GET and POST requests to corresponding
    /// SOAP requests.
    /// </summary>
    /// <value>The URL of a proxy used to access SOAP services.</value>
    public string ProxyUrl
    {
      get { return (string)GetValue(ProxyUrlProperty); }
      set { SetValue(ProxyUrlProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="P:ESRI.ArcGIS.Client.Editor.ProxyUrl">ProxyUrl</see> dependency property.
    /// </summary>
    public static readonly DependencyProperty ProxyUrlProperty
        = DependencyProperty.Register("ProxyUrl", typeof(string), typeof(Editor), new PropertyMetadata(OnGeometryServiceUrlPropertyChanged));

    #endregion ProxyUrl

    #region ContinuousMode

    /// <summary>
    /// Gets or sets a value which indicates whether new commands will be executed immediately upon completion of the active command.
    /// </summary>
    public bool ContinuousMode
    {
      get { return (bool)GetValue(ContinuousModeProperty); }
      set { SetValue(ContinuousModeProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="P:ESRI.ArcGIS.Client.Editor.ContinuousMode">ContinuousMode</see> dependency property.
    /// </summary>
    public static readonly DependencyProperty ContinuousModeProperty
        = DependencyProperty.Register("ContinuousMode", typeof(bool), typeof(Editor), new PropertyMetadata(false));

    #endregion ContinuousMode

    #region Map

    /// <summary>
    /// Gets or sets a the <see cref="T:ESRI.ArcGIS.Client.Map">Map</see> that editing will occur in.
    /// </summary>
    public Map Map
    {
      get { return (Map)GetValue(MapProperty); }
      set { SetValue(MapProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="P:ESRI.ArcGIS.Client.Editor.Map">Map</see> dependency property.
    /// </summary>
    public static readonly DependencyProperty MapProperty
        = DependencyProperty.Register("Map", typeof(Map), typeof(Editor), new PropertyMetadata(OnMapPropertyChanged));

    /// <summary>
    /// Layer handlers move from the old map to the new one, so no events from a replaced map reach
    /// this editor.
    /// </summary>
    private static void OnMapPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var editor = (Editor)d;
      var newMap = (Map)e.NewValue;
      var oldMap = (Map)e.OldValue;
      if (oldMap != null)
      {
        editor.DetachLayerEvents(GetGraphicsLayers(oldMap, editor.LayerIDs));
        oldMap.Layers.CollectionChanged -= editor.Layers_CollectionChanged;
      }
      if (newMap != null)
      {
        editor.AttachLayerEvents(GetGraphicsLayers(newMap, editor.LayerIDs));
        newMap.Layers.CollectionChanged += editor.Layers_CollectionChanged;
      }

      editor.RaiseAllCommandsChanged();
    }

    #endregion Map

    #region SelectionMode

    /// <summary>
    /// Gets or sets a value which identifies how Graphics will be selected if SelectionMode is set to null 
    /// and the Draw Mode of the Draw commans will be updated if the SelectionMode is not null.
    /// </summary>
    /// <value>One of the <see cref="T:ESRI.ArcGIS.Client.DrawMode">DrawMode</see> enums.
    /// The default value is <b>Rectangle</b>.</value>
    public DrawMode SelectionMode
    {
      get { return (DrawMode)GetValue(SelectionModeProperty); }
      set { SetValue(SelectionModeProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="P:ESRI.ArcGIS.Client.Editor.SelectionMode">SelectionMode</see> dependency property.
    /// </summary>
    public static readonly DependencyProperty SelectionModeProperty
        = DependencyProperty.Register("SelectionMode", typeof(DrawMode), typeof(Editor), new PropertyMetadata(DrawMode.Rectangle, OnSelectionModePropertyChanged));

    /// <summary>
    /// Changing the selection shape restarts Select and Union, the tools that draw with it.
    /// </summary>
    private static void OnSelectionModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var editor = (Editor)d;
      editor.SelectChanged();
      editor.UnionChanged();
      editor.Restart(new List<ICommand> { editor.Select, editor.Union });
    }

    #endregion SelectionMode

    #region MaintainAspectRatio

    /// <summary>
    /// Gets or sets a value indicating whether the aspect ratio will be maintained when Editing (resizing) vertices.
    /// </summary>
    /// <value>A Boolean value specifying whether to maintain the aspect ratio when resizing.
    /// The default value is <b>false</b>.</value>
    public bool MaintainAspectRatio
    {
      get { return (bool)GetValue(MaintainAspectRatioProperty); }
      set { SetValue(MaintainAspectRatioProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="P:ESRI.ArcGIS.Client.Editor.MaintainAspectRatio">MaintainAspectRatio</see> dependency property.
    /// </summary>
    public static readonly DependencyProperty MaintainAspectRatioProperty
        = DependencyProperty.Register("MaintainAspectRatio", typeof(bool), typeof(Editor), new PropertyMetadata(false));

    #endregion MaintainAspectRatio

    #region ScaleEnabled

    /// <summary>
    /// Gets or sets a value indicating whether the Scale handles are visible on the Editing Envelope.
    /// </summary>
    /// <value>A Boolean value specifying whether to show the Scale handles on the Editing Envelope.
    /// The default value is <b>true</b>.</value>
    public bool ScaleEnabled
    {
      get { return (bool)GetValue(ScaleEnabledProperty); }
      set { SetValue(ScaleEnabledProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="P:ESRI.ArcGIS.Client.Editor.ScaleEnabled">ScaleEnabled</see> dependency property.
    /// </summary>
    public static readonly DependencyProperty ScaleEnabledProperty
        = DependencyProperty.Register("ScaleEnabled", typeof(bool), typeof(Editor), new PropertyMetadata(true));

    #endregion ScaleEnabled

    #region RotateEnabled

    /// <summary>
    /// Gets or sets a value indicating whether the Rotate handles are visible on the Editing Envelope.
    /// </summary>
    /// <value>A Boolean value specifying whether to show the Rotate handles on the Editing Envelope.
    /// The default value is <b>true</b>.</value>
    public bool RotateEnabled
    {
      get { return (bool)GetValue(RotateEnabledProperty); }
      set { SetValue(RotateEnabledProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="P:ESRI.ArcGIS.Client.Editor.RotateEnabled">RotateEnabled</see> dependency property.
    /// </summary>
    public static readonly DependencyProperty RotateEnabledProperty
        = DependencyProperty.Register("RotateEnabled", typeof(bool), typeof(Editor), new PropertyMetadata(true));

    #endregion RotateEnabled

    #region MoveEnabled

    /// <summary>
    /// Gets or sets a value indicating whether the Move handles are visible on the Editing Envelope.
    /// </summary>
    /// <value>A Boolean value specifying whether to show the Move handles on the Editing Envelope.
    /// The default value is <b>true</b>.</value>
    public bool MoveEnabled
    {
      get { return (bool)GetValue(MoveEnabledProperty); }
      set { SetValue(MoveEnabledProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="P:ESRI.ArcGIS.Client.Editor.MoveEnabled">MoveEnabled</see> dependency property.
    /// </summary>
    public static readonly DependencyProperty MoveEnabledProperty
        = DependencyProperty.Register("MoveEnabled", typeof(bool), typeof(Editor), new PropertyMetadata(true));

    #endregion MoveEnabled

    #region EditVerticesEnabled

    /// <summary>
    /// Gets or sets a value indicating whether the Vertices of the edited geometry can be edited.
    /// </summary>
    /// <value>A Boolean value specifying whether to interact with Vertices and Handles of the Envelope.
    /// The default value is <b>true</b>.</value>
    public bool EditVerticesEnabled
    {
      get { return (bool)GetValue(EditVerticesEnabledProperty); }
      set { SetValue(EditVerticesEnabledProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="P:ESRI.ArcGIS.Client.Editor.EditVerticesEnabled">EditVerticesEnabled</see> dependency property.
    /// </summary>
    public static readonly DependencyProperty EditVerticesEnabledProperty
        = DependencyProperty.Register("EditVerticesEnabled", typeof(bool), typeof(Editor), new PropertyMetadata(true));

    #endregion EditVerticesEnabled

    #region LayerIDs

    /// <summary>
    /// Gets or sets a collection of LayerIDs to which Editing will be limited.
    /// </summary>
    /// <value>The collection of LayerIDs to which Editing will be limited.</value>
    [TypeConverter(typeof(StringToStringArrayConverter))]
    public IEnumerable<string> LayerIDs
    {
      get { return (IEnumerable<string>)GetValue(LayerIDsProperty); }
      set { SetValue(LayerIDsProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="P:ESRI.ArcGIS.Client.Editor.LayerIDs">LayerIDs</see> dependency property.
    /// </summary>
    public static readonly DependencyProperty LayerIDsProperty
        = DependencyProperty.Register("LayerIDs", typeof(IEnumerable<string>), typeof(Editor), new PropertyMetadata(OnLayerIDsPropertyChanged));

    /// <summary>
    /// Detaches from the layers matched by the old IDs and attaches to the new ones on the same
    /// map. A null ID list means every graphics layer with an ID.
    /// </summary>
    private static void OnLayerIDsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var editor = (Editor)d;
      var newValues = (IEnumerable<string>)e.NewValue;
      var oldValues = (IEnumerable<string>)e.OldValue;
      editor.DetachLayerEvents(GetGraphicsLayers(editor.Map, oldValues));
      editor.AttachLayerEvents(GetGraphicsLayers(editor.Map, newValues));
      editor.RaiseAllCommandsChanged();
    }

    #endregion LayerIDs

    #region Freehand

    /// <summary>
    /// Gets or sets a value indicating whether the vertices are based on the mouse movement rather than mouse clicks.
    /// </summary>
    /// <value>A Boolean value specifying whether the sketching is collected using freehand movement or mouse clicks.
    /// The default value is <b>false</b>.</value>
    public bool Freehand
    {
      get { return (bool)GetValue(FreehandProperty); }
      set { SetValue(FreehandProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="P:ESRI.ArcGIS.Client.Editor.Freehand">Freehand</see> dependency property.
    /// </summary>
    public static readonly DependencyProperty FreehandProperty
        = DependencyProperty.Register("Freehand", typeof(bool), typeof(Editor), new PropertyMetadata(false, OnFreehandPropertyChanged));

    private static void OnFreehandPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var editor = (Editor)d;
      editor.RaiseAllCommandsChanged();
      editor.Restart(new List<ICommand> { editor.Cut, editor.Reshape, editor.Union, editor.Add });
    }

    #endregion Freehand

    #region AutoComplete

    /// <summary>
    /// Gets or sets a value indicating whether the Editor will automatically create the portion of
    /// a new polygon that is common along other polygon boundaries when the new polygon's
    /// geometry extends across polygon boundaries.
    /// </summary>
    /// <value>A Boolean value specifying whether the Editor should auto complete new polygons;
    /// the default value is <b>false</b>.</value>
    public bool AutoComplete
    {
      get { return (bool)GetValue(AutoCompleteProperty); }
      set { SetValue(AutoCompleteProperty, value); }
    }

    /// <summary>
    /// Identifies the <see cref="P:ESRI.ArcGIS.Client.Editor.AutoComplete">AutoComplete</see> dependency property.
    /// </summary>
    public static readonly DependencyProperty AutoCompleteProperty
        = DependencyProperty.Register("AutoComplete", typeof(bool), typeof(Editor), new PropertyMetadata(false, OnAutoCompletePropertyChanged));

    private static void OnAutoCompletePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var editor = (Editor)d;
      editor.RaiseAllCommandsChanged();
      editor.Restart(new List<ICommand> { editor.Add });
    }

    #endregion AutoComplete

    #endregion Public Properties

    #endregion Public Events and Properties

    #region Private Event and Property Handlers

    private void DetachLayerEvents(IEnumerable<GraphicsLayer> layers)
    {
      foreach (var layer in layers)
      {
        DetachLayerEvents(layer);
      }
    }

    /// <summary>
    /// Graphics may be null on a layer; then only the layer-level handlers are removed.
    /// </summary>
    private void DetachLayerEvents(GraphicsLayer layer)
    {
      layer.Initialized -= layer_Initialized;
      layer.PropertyChanged -= layer_PropertyChanged;
      if (layer.Graphics != null)
      {
        layer.Graphics.CollectionChanged -= Graphics_CollectionChanged;
      }
    }

    private void AttachLayerEvents(IEnumerable<GraphicsLayer> layers)
    {
      foreach (var layer in layers)
      {
        AttachLayerEvents(layer);
      }
    }

    private void AttachLayerEvents(GraphicsLayer layer)
    {
      layer.Initialized += layer_Initialized;
      layer.PropertyChanged += layer_PropertyChanged;
      if (layer.Graphics != null)
      {
        layer.Graphics.CollectionChanged += Graphics_CollectionChanged;
      }
    }

    /// <summary>
    /// Layers added to or removed from the map are hooked or unhooked whether or not they match
    /// LayerIDs.
    /// </summary>
    private void Layers_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      if (e.NewItems != null)
      {
        foreach (var item in e.NewItems)
        {
          if (item is GraphicsLayer)
          {
            AttachLayerEvents(item as GraphicsLayer);
          }
        }
      }
      if (e.OldItems != null)
      {
        foreach (var item in e.OldItems)
        {
          if (item is GraphicsLayer)
          {
            DetachLayerEvents(item as GraphicsLayer);
          }
        }
      }
      RaiseAllCommandsChanged();
    }

    private void layer_Initialized(object sender, EventArgs e)
    {
      RaiseAllCommandsChanged();
    }

    /// <summary>
    /// Selection changes refresh only the commands that depend on selection. EditUserName changes
    /// the edit permissions, so geometry tools that are running restart under the new user.
    /// </summary>
    private void layer_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (e.PropertyName == "HasEdits")
      {
        RaiseAllCommandsChanged();
      }
      else if (e.PropertyName == "AutoSave")
      {
        SaveChanged();
        UndoEditsChanged();
      }
      else if (e.PropertyName == "SelectedGraphics")
      {
        SelectChanged();
        AddChanged();
        UnionChanged();
        CutChanged();
        ClearSelectionChanged();
        DeleteSelectedChanged();
        ReshapeChanged();
      }
      else if (e.PropertyName == "Visible")
      {
        RaiseAllCommandsChanged();
      }
      else if (e.PropertyName == "Clusterer")
      {
        EditVerticesChanged();
      }
      else if (e.PropertyName == "EditUserName")
      {
        RaiseAllCommandsChanged();
        Restart(new List<ICommand> { Cut, Reshape, Union, EditVertices });
      }
    }

    private void Graphics_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
      UnionChanged();
      CutChanged();
      ClearSelectionChanged();
      DeleteSelectedChanged();
      ReshapeChanged();
    }

    #endregion Private Event and Property Handlers

    #region Private Properties

    #region GraphicsLayers
    private IEnumerable<FeatureLayer> FeatureLayersInitialized()
    {
      foreach (var l in GraphicsLayersInitialized)
      {
        if (l is FeatureLayer)
        {
          yield return l as FeatureLayer;
        }
      }
    } 
    private IEnumerable<FeatureLayer> FeatureLayersEditableInitialized(bool requiresZAndM)
    {
      foreach (var l in GraphicsLayersEditableInitialized(requiresZAndM))
      {
        if (l is FeatureLayer)
        {
          yield return l as FeatureLayer;
        }
      }
    } 

    /// <summary>
    /// Only visible layers are editable. With requiresZAndM, feature layers that are read-only,
    /// have M values, or have Z without Z defaults are left out, because commands built on it
    /// cannot supply those values.
    /// </summary>
    private IEnumerable<GraphicsLayer> GraphicsLayersEditableInitialized(bool requiresZAndM)
    {
      foreach (var layer in GraphicsLayersInitialized)
      {
        if (layer.Visible)
        {
          if (layer is FeatureLayer)
          {
            var fLayer = layer as FeatureLayer;
            if (requiresZAndM && (fLayer.IsReadOnly || fLayer.LayerInfo.HasM ||
                                  fLayer.LayerInfo.HasZ && !fLayer.LayerInfo.EnableZDefaults))
            {
              // Don't allow editing M or forced Z layers with code; only through UI.
              continue;
            }
          }
          yield return layer;
        }
      }
    } 

    /// <summary>
    /// Feature layers are kept if they have new graphics, or allow both update and geometry update.
    /// Plain graphics layers only need to be unclustered.
    /// </summary>
    private IEnumerable<GraphicsLayer> EditableGraphicsLayerNoClusterer(bool requiresZAndM)
    {
      foreach (var layer in GraphicsLayersEditableInitialized(requiresZAndM))
      {
        if (layer.Clusterer == null)
        {
          if (layer is FeatureLayer)
          {
            if ((layer as FeatureLayer).HasNewGraphics || (CanUpdateLayer(layer as FeatureLayer) && CanUpdateGeometry(layer as FeatureLayer)))
            {
              yield return layer;
            }
          }
          else
          {
            yield return layer;
          }
        }
      }
    } 

    /// <summary>
    /// All visible polygon feature layers on the map, regardless of LayerIDs.
    /// </summary>
    private IEnumerable<FeatureLayer> PolygonLayers()
    {
      foreach (var layer in Map.Layers.EnumerateChildLayers())
      {
        if (layer.Visible && layer is FeatureLayer)
        {
          var featureLayer = layer as FeatureLayer;
          if (featureLayer != null
              && featureLayer.LayerInfo != null
              && featureLayer.LayerInfo.GeometryType == GeometryType.Polygon)
          {
            yield return featureLayer;
          }
        }
      }
    }

    /// <summary>
    /// Selected polygons from every visible graphics layer on the map, not limited by LayerIDs.
    /// Each call enumerates afresh, so the selection is read at that moment.
    /// </summary>
    private IEnumerable<Graphic> SelectedPolygons()
    {
      foreach (var layer in Map.Layers.EnumerateChildLayers())
      {
        var graphicLayer = layer as GraphicsLayer;
        if (graphicLayer != null && graphicLayer.Visible && graphicLayer.SelectionCount != 0)
        {
          foreach (var selectedGraphic in graphicLayer.SelectedGraphics)
          {
            if (selectedGraphic.Geometry is Polygon)
            {
              yield return selectedGraphic;
            }
          }
        }
      }
    }

    /// <summary>
    /// Gets a collection of the <see cref="T:ESRI.ArcGIS.Client.GraphicsLayer">GraphicsLayers</see> to which Editing will be limited.
    /// </summary>
    /// <value>The collection of <see cref="T:ESRI.ArcGIS.Client.GraphicsLayer">GraphicsLayers</see> to which Editing will be limited.</value>
    public IEnumerable<GraphicsLayer> GraphicsLayers
    {
      get
      {
        return GetGraphicsLayers(Map, LayerIDs);
      }
    }
    private IEnumerable<GraphicsLayer> GraphicsLayersInitialized
    {
      get
      {
        return GetGraphicsLayers(Map, LayerIDs, true);
      }
    }

    /// <summary>
    /// With explicit IDs, layers are looked up by ID and missing ones are skipped. Otherwise all
    /// child layers are used, but only those with a non-empty ID. initOnly keeps just layers that
    /// initialized without failure.
    /// </summary>
    private static IEnumerable<GraphicsLayer> GetGraphicsLayers(Map map, IEnumerable<string> layerIDs, bool initOnly = false)
    {
      if (map != null && map.Layers != null)
      {
        if (layerIDs != null)
        {
          foreach (var layerID in layerIDs)
          {
            Layer layer = map.Layers[layerID];
            if (layer is GraphicsLayer && (!initOnly || layer.IsInitialized && layer.InitializationFailure == null))
            {
              yield return layer as GraphicsLayer;
            }
          }
        }
        else
        {
          foreach (Layer layer in map.Layers.EnumerateChildLayers())
          {
            if (layer is GraphicsLayer && (!initOnly || layer.IsInitialized && layer.InitializationFailure == null) && !string.IsNullOrEmpty(layer.ID))
            {
              yield return layer as GraphicsLayer;
            }
          }
        }
      }
    } 

    /// <summary>
    /// Checks only whether at least one layer exists, without enumerating them all.
    /// </summary>
    private bool HasGraphicsLayers
    {
      get
      {
        return GraphicsLayersInitialized.GetEnumerator().MoveNext();
      }
    }

    private bool HasFeatureLayers
    {
      get
      {
        return FeatureLayersInitialized().GetEnumerator().MoveNext();
      }
    }

    private bool HasEditableFeatureLayers
    {
      get
      {
        return FeatureLayersEditableInitialized(false).GetEnumerator().MoveNext();
      }
    }

    private bool HasEditableLayers
    {
      get
      {
        return GraphicsLayersEditableInitialized(false).GetEnumerator().MoveNext();
      }
    }

    /// <summary>
    /// Counts all initialized layers in scope; CanAdd requires this to be exactly one.
    /// </summary>
    private int GraphicsLayerCount
    {
      get
      {
        int count = 0;
        foreach (var layer in GraphicsLayersInitialized)
        {
          count++;
        }
        return count;
      }
    }
    #endregion GraphicsLayers 
    #endregion Private Properties

    #region Commands

    #region UndoEdits

    private DelegateCommand undoEditsCommand;
    /// <summary>
    /// Gets the UndoEdits command.
    /// </summary>
    /// <value>The UndoEdits command.</value>
    public ICommand UndoEdits { get { return undoEditsCommand ?? (undoEditsCommand = new DelegateCommand(OnUndoEdits, CanSave)); } }

    /// <summary>
    /// Only layers with unsaved edits that are writable and not auto-saving are reverted, the same
    /// filter CanSave uses. Each gets a Change that carries the layer but no graphic.
    /// </summary>
    private void OnUndoEdits(object commandParameter)
    {
      SetActiveAction(null, UndoEdits, commandParameter);
      List<Change> changes = new List<Change>();
      foreach (var layer in FeatureLayersInitialized())
      {
        if (layer.HasEdits && !layer.IsReadOnly && !layer.AutoSave)
        {
          layer.UndoEdits();
          changes.Add(new Change { Layer = layer });
        }
      }

      if (changes.Count > 0)
      {
        OnEditCompleted(changes, EditAction.UndoEdits);
      }
    }

    private void UndoEditsChanged()
    {
      commandChanged(undoEditsCommand);
    }
    #endregion UndoEdits

    #region Save

    private DelegateCommand saveCommand;
    /// <summary>
    /// Gets the Save command.
    /// </summary>
    /// <value>The Save command.</value>
    public ICommand Save { get { return saveCommand ?? (saveCommand = new DelegateCommand(OnSave, CanSave)); } }

    private bool CanSave(object commandParameter)
    {
      if (Map == null)
      {
        return false;
      }

      foreach (var layer in FeatureLayersInitialized())
      {
        if (layer.HasEdits && !layer.IsReadOnly && !layer.AutoSave)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Saves each qualifying layer. EditCompleted is raised only if at least one layer was saved.
    /// </summary>
    private void OnSave(object commandParameter)
    {
      SetActiveAction(null, Save, commandParameter);
      List<Change> changes = new List<Change>();
      foreach (var layer in FeatureLayersInitialized())
      {
        if (layer.HasEdits && !layer.IsReadOnly && !layer.AutoSave)
        {
          layer.SaveEdits();
          changes.Add(new Change { Layer = layer });
        }
      }
      if (changes.Count > 0)
      {
        OnEditCompleted(changes, EditAction.Save);
      }
    }

    private void SaveChanged()
    {
      commandChanged(saveCommand);
    }
    #endregion Save

    #region Select

    private DelegateCommand selectCommand;
    /// <summary>
    /// Gets the Select command.
    /// </summary>
    /// <value>The Select command.</value>
    public ICommand Select { get { return selectCommand ?? (selectCommand = new DelegateCommand(OnSelect, CanSelect)); } }

    /// <summary>
    /// With a selection shape other than point or rectangle, feature collections block selection
    /// entirely. A "remove" parameter needs an existing selection. Otherwise a visible feature
    /// layer is needed, or any layer for point or rectangle selection.
    /// </summary>
    private bool CanSelect(object commandParameter)
    {
      if (SelectionMode != DrawMode.Point && SelectionMode != DrawMode.Rectangle)
      {
        foreach (var layer in GraphicsLayersInitialized)
        {
          if (layer is FeatureLayer && (layer as FeatureLayer).IsFeatureCollection)
          {
            return false;
          }
        }
      }
      // The "remove" check ignores case, matching OnSelect.
      if (commandParameter != null && commandParameter is string && string.Equals("remove", commandParameter.ToString(), StringComparison.OrdinalIgnoreCase))
      {
        foreach (var layer in GraphicsLayersInitialized)
        {
          if (layer.SelectionCount > 0)
          {
            return true;
          }
        }
      }
      else if (SelectionMode != DrawMode.None && FeatureLayersInitialized().GetEnumerator().MoveNext())
      {
        foreach (var layer in FeatureLayersInitialized())
        {
          if (layer.Visible)
          {
            return true;
          }
        }
      }
      else if (SelectionMode == DrawMode.Point || SelectionMode == DrawMode.Rectangle)
      {
        return GraphicsLayersInitialized.GetEnumerator().MoveNext();
      }
      return false;
    }

    /// <summary>
    /// A SelectionMode value is used directly. A string picks add, remove or new, ignoring case.
    /// Anything else, including null, selects in keyboard mode.
    /// </summary>
    private void OnSelect(object commandParameter)
    {
      CancelActiveAction();
      currentCommand = Select;
      currentParameter = commandParameter;

      var spatialSelectMode = ESRI.ArcGIS.Client.FeatureService.Editing.SpatialSelect.SelectionMode.Keyboard;
      if (commandParameter is ESRI.ArcGIS.Client.FeatureService.Editing.SpatialSelect.SelectionMode)
      {
        spatialSelectMode = (ESRI.ArcGIS.Client.FeatureService.Editing.SpatialSelect.SelectionMode)commandParameter;
      }
      else if (commandParameter is string)
      {
        switch (commandParameter.ToString().ToLower())
        {
          case "add":
            spatialSelectMode = ESRI.ArcGIS.Client.FeatureService.Editing.SpatialSelect.SelectionMode.Add;
            break;
          case "remove":
            spatialSelectMode = ESRI.ArcGIS.Client.FeatureService.Editing.SpatialSelect.SelectionMode.Remove;
            break;
          case "new":
            spatialSelectMode = ESRI.ArcGIS.Client.FeatureService.Editing.SpatialSelect.SelectionMode.New;
            break;
          default:
            spatialSelectMode = ESRI.ArcGIS.Client.FeatureService.Editing.SpatialSelect.SelectionMode.Keyboard;
            break;
        }
      }
      var sel = new ESRI.ArcGIS.Client.FeatureService.Editing.SpatialSelect
      {
        Map = Map,
        Continuous = ContinuousMode,
        Mode = spatialSelectMode,
        Layers = new List<GraphicsLayer>(GraphicsLayersInitialized),
        DrawMode = SelectionMode,
        IsEnabled = true
      };

      sel.SpatialSelectCompleted += (s, e) =>
      {
        sel.IsEnabled = false;
        // The layer for results without their own layer comes from the request's user state, when
        // it is a graphics layer.
        OnEditCompleted(Change.CreateChangeList(e.Results, e.UserState as GraphicsLayer), EditAction.Select);

        // Restarts or clears only if this command and this exact parameter are still current. A
        // different command started meanwhile replaces currentCommand, and this stale completion
        // then does nothing. Parameters are compared by reference.
        if (currentCommand == Select && currentParameter == commandParameter)
        {
          if (ContinuousMode && Select.CanExecute(commandParameter))
          {
            Select.Execute(commandParameter);
          }
          else
          {
            ClearActiveAction();
          }
        }
      };
      SetActiveAction(() => { sel.IsEnabled = false; }, Select, commandParameter);
    }

    private void SelectChanged()
    {
      commandChanged(selectCommand);
    }
    #endregion Select

    #region Union

    private DelegateCommand unionCommand;
    private bool unionProcessing;
    /// <summary>
    /// Gets the Union command.
    /// </summary>
    /// <value>The Union command.</value>
    public ICommand Union { get { return unionCommand ?? (unionCommand = new DelegateCommand(OnUnion, CanUnion)); } }

    /// <summary>
    /// Union needs a geometry service URL and at least one layer that qualifies. It is refused if
    /// any editable layer that does not qualify still has a selection, so a mixed selection across
    /// layers blocks the whole command.
    /// </summary>
    private bool CanUnion(object commandParameter)
    {
      if (Map == null)
      {
        return false;
      }

      // Union also waits for any union still in progress.
      if (unionProcessing || string.IsNullOrEmpty(GeometryServiceUrl))
      {
        return false;
      }

      bool hasSelection = false;
      bool isNew = false;

      foreach (var layer in GraphicsLayersEditableInitialized(true))
      {
        if (CanUnionLayer(layer))
        {
          isNew = true;
        }
        // This does not perform geoemtry validation on the graphics, because only polygon and polyline can be unioned and
        // are wholly in client memory and result is immediate.
        else if (layer.SelectionCount > 0)
        {
          hasSelection = true;
        }
      }

      return !hasSelection && isNew;
    }

    /// <summary>
    /// A layer qualifies with at least two graphics. Feature layers must hold polygons or polylines
    /// and, unless they contain new unsaved graphics, allow update, delete and geometry update.
    /// With several selected, the first selected graphic is the survivor, so it must allow a
    /// geometry update and every other one must allow delete.
    /// </summary>
    private bool CanUnionLayer(GraphicsLayer layer)
    {
      if (layer == null || layer.Graphics == null || layer.Graphics.Count < 2)
      {
        return false;
      }

      if (layer is FeatureLayer)
      {
        var fLayer = (layer as FeatureLayer);
        if (fLayer.LayerInfo == null
            || (fLayer.LayerInfo.GeometryType != GeometryType.Polygon
                && fLayer.LayerInfo.GeometryType != GeometryType.Polyline)
                || !fLayer.HasNewGraphics
                && (!CanUpdateLayer(fLayer) || !CanDeleteLayer(fLayer) || !CanUpdateGeometry(fLayer)))
        {
          return false;
        }
        if (fLayer.SelectionCount > 1)
        {
          // For example, with three selected graphics, the first needs geometry-update permission
          // and the other two need delete permission.
          return fLayer.IsGeometryUpdateAllowed(fLayer.SelectedGraphics.First()) && fLayer.SelectedGraphics.Skip(1).All(fLayer.IsDeleteAllowed);
        }
      }

      if (layer.SelectionCount > 1)
      {
        var geometryType = GetGeometryType(layer.SelectedGraphics);
        if (geometryType == typeof(Polygon) || geometryType == typeof(Polyline))
        {
          return true;
        }
      }
      else if (layer.SelectionCount == 0 && AutoSelect)
      {
        if (layer is FeatureLayer)
        {
          return true;
        }
        else if (layer.Graphics != null)
        {
          if (SelectionMode == DrawMode.Point || SelectionMode == DrawMode.Rectangle)
          {
            GraphicsLayer tempLayer = layer as GraphicsLayer;
            Type geometryType = GetGeometryType(tempLayer.Graphics);
            if (geometryType == typeof(MapPoint) || geometryType == typeof(MultiPoint))
            {
              return false;
            }
            // Line and polygon graphics can be auto-selected by point or rectangle.
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Auto-select is turned off for this run when any editable layer already has a selection; the
    /// existing selection is then unioned directly. Only the auto-select path cancels the current
    /// action and becomes the cancellable active action.
    /// </summary>
    private void OnUnion(object commandParameter)
    {
      bool autoSelect = AutoSelect;
      if (autoSelect)
      {
        foreach (var layer in GraphicsLayersEditableInitialized(true))
        {
          if (layer.SelectionCount > 0)
          {
            autoSelect = false;
            break;
          }
        }
      }
      if (autoSelect)
      {
        CancelActiveAction();
      }
      // Union is recorded as current even when it never registers as the active action.
      currentCommand = Union;
      currentParameter = commandParameter;
      var union = new ESRI.ArcGIS.Client.FeatureService.Editing.Union
      {
        Map = Map,
        Continuous = ContinuousMode,
        AutoSelect = autoSelect,
        DrawMode = SelectionMode,
        Layers = new List<GraphicsLayer>(GraphicsLayersEditableInitialized(true)),
        GeometryServiceCredentials = GeometryServiceCredentials,
        ProxyUrl = ProxyUrl,
        GeometryServiceUrl = GeometryServiceUrl,
      };

      // hook method to events of union operation to be raised for begin/end edit session
      union.IsEnabled = true;
      if (autoSelect)
      {
        SetActiveAction(() => { union.IsEnabled = false; }, Union, commandParameter);
      }

      union.UnionCompleted += (s, e) =>
      {
        union.IsEnabled = false;
        OnEditCompleted(Change.CreateChangeList(e.Results), EditAction.Union);
        // Unlike the other commands, a non-auto-select Union never registers itself as the active
        // action. It therefore clears the active action only when auto-select registered it. In
        // continuous mode it restarts only while CanUnion still holds.
        if (currentCommand == Union && currentParameter == commandParameter)
        {
          if (ContinuousMode && CanUnion(commandParameter))
          {
            OnUnion(commandParameter);
          }
          else if (!ContinuousMode)
          {
            if (autoSelect)
            {
              ClearActiveAction();
            }
          }
        }
      };
      // Union itself sets unionProcessing only through unseen code paths, so the command state is
      // refreshed here after the operation starts.
      UnionChanged();
    }

    private void UnionChanged()
    {
      commandChanged(unionCommand);
    }
    #endregion Union

    #region ClearSelection

    private DelegateCommand clearSelectionCommand;
    /// <summary>
    /// Gets the ClearSelection command.
    /// </summary>
    /// <value>The ClearSelection command.</value>
    public ICommand ClearSelection { get { return clearSelectionCommand ?? (clearSelectionCommand = new DelegateCommand(OnClearSelection, CanClearSelection)); } }

    private bool CanClearSelection(object commandParameter)
    {
      if (Map == null)
      {
        return false;
      }

      foreach (var layer in GraphicsLayersInitialized)
      {
        if (layer.SelectionCount > 0)
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// The changes are collected before ClearSelection, while the selected graphics are still
    /// enumerable. The event is raised even when the list is empty.
    /// </summary>
    private void OnClearSelection(object commandParameter)
    {
      SetActiveAction(null, ClearSelection, commandParameter);
      List<Change> changes = new List<Change>();
      foreach (var layer in GraphicsLayersInitialized)
      {
        foreach (var change in Change.CreateChangeList(layer.SelectedGraphics))
        {
          changes.Add(change);
        }

        layer.ClearSelection();
      }
      OnEditCompleted(changes, EditAction.ClearSelection);
    }

    private void ClearSelectionChanged()
    {
      commandChanged(clearSelectionCommand);
    }
    #endregion ClearSelection

    #region Add

    private DelegateCommand addCommand;
    /// <summary>
    /// Gets the Add command.
    /// </summary>
    /// <value>The Add command.</value>
    public ICommand Add { get { return addCommand ?? (addCommand = new DelegateCommand(OnAdd, CanAdd)); } }

    /// <summary>
    /// Add is only available when exactly one initialized graphics layer is in scope, because OnAdd
    /// targets a single layer. For a feature layer the answer comes from its first editable layer
    /// alone: the loop always returns on its first pass.
    /// </summary>
    private bool CanAdd(object commandParameter)
    {
      if (Map == null || (GraphicsLayerCount != 1))
      {
        return false;
      }

      foreach (var layer in FeatureLayersEditableInitialized(true))
      {
        // With auto-select and auto-complete on, an unsaved edit with no selection blocks Add,
        // since auto-complete builds on selected polygons.
        if (layer.LayerInfo == null || !layer.LayerInfo.IsAddAllowed || AutoSelect && AutoComplete && layer.HasEdits && layer.SelectionCount == 0)
        {
          return false;
        }

        // Layers with M values cannot be added to, since nothing here supplies M.
        if (layer.LayerInfo.HasM)
        {
          return false;
        }

        // Z layers need Z defaults enabled to be added to.
        if (layer.LayerInfo.HasZ && !layer.LayerInfo.EnableZDefaults)
        {
          return false;
        }

        object featureType;
        string featureTemplate;
        GetFeatureTypeAndTemplate(commandParameter, layer, out featureType, out featureTemplate);

        // Cannot add without a Symbol
        return (ESRI.ArcGIS.Client.FeatureService.Editing.Add.GetSymbol(layer, featureType, featureTemplate, null) != null);
      }

      // When there is no editable feature layer, only a Symbol parameter can be drawn into a plain
      // graphics layer.
      return commandParameter is Symbol;
    }

    /// <summary>
    /// Feature layers take priority. The first editable feature layer gets an Add tool and the
    /// method returns, so plain graphics layers are only used when no feature layer qualifies.
    /// </summary>
    private void OnAdd(object commandParameter)
    {
      CancelActiveAction();
      currentCommand = Add;
      currentParameter = commandParameter;

      // Add to the feature service
      foreach (var layer in FeatureLayersEditableInitialized(true))
      {
        // Add the feature
        var add = CreateAdd(commandParameter, layer);
        add.IsEnabled = true;
        // The cancel delegate disables this Add tool only.
        SetActiveAction(() => { add.IsEnabled = false; }, Add, commandParameter);
        add.AddCompleted += (s, e) =>
        {
          add.IsEnabled = false;
          OnEditCompleted(Change.CreateChangeList(e.Results), EditAction.Add);
          if (currentCommand == Add && currentParameter == commandParameter)
          {
            if (ContinuousMode && CanAdd(commandParameter))
            {
              OnAdd(commandParameter);
            }
            else
            {
              ClearActiveAction();
            }
          }
        };

        return;
      }

      // Add to the graphics                              
      foreach (var layer in GraphicsLayersEditableInitialized(false))
      {
        Symbol symbol = null;
        var mode = DrawMode.None;
        // The draw mode follows the symbol type. A marker symbol gives a point; otherwise Freehand
        // wins over fill and line symbols. A symbol of any other type leaves the mode as None.
        if (commandParameter is Symbol)
        {
          symbol = commandParameter as Symbol;
          if (commandParameter is MarkerSymbol)
          {
            mode = DrawMode.Point;
          }
          else if (Freehand)
          {
            mode = DrawMode.Freehand;
          }
          else if (commandParameter is FillSymbol)
          {
            mode = DrawMode.Polygon;
          }
          else if (commandParameter is LineSymbol)
          {
            mode = DrawMode.Polyline;
          }
        }
        else
        {
          return; // Cannot add without a Symbol
        }

        var draw = new Draw() { Map = Map, DrawMode = mode, IsEnabled = true };
        if (symbol is FillSymbol)
        {
          var fillSymbol = symbol as FillSymbol;
          // With auto-complete, the sketch is shown with a transparent fill and only the border.
          // The visible shape comes from the completed result, not from the sketch.
          if (AutoComplete)
          {
            draw.FillSymbol = new FillSymbol { Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent), BorderBrush = fillSymbol.BorderBrush, BorderThickness = fillSymbol.BorderThickness };
          }
          else
          {
            draw.FillSymbol = fillSymbol;
          }
          // Freehand and polyline sketches of a fill symbol are drawn as lines, so a line symbol
          // is built from the fill's border colour, width and style.
          if (draw.DrawMode == DrawMode.Freehand || draw.DrawMode == DrawMode.Polyline)
          {
            var borderLineSymbol = new SimpleLineSymbol { Color = fillSymbol.BorderBrush, Width = fillSymbol.BorderThickness };
            if (fillSymbol is SimpleFillSymbol)
            {
              borderLineSymbol.Style = (fillSymbol as SimpleFillSymbol).BorderStyle;
            }
            else if (fillSymbol is PictureFillSymbol)
            {
              borderLineSymbol.Style = (fillSymbol as PictureFillSymbol).BorderStyle;
            }
            draw.LineSymbol = borderLineSymbol;
          }
        }
        else if (symbol is LineSymbol)
        {
          draw.LineSymbol = symbol as LineSymbol;
        }
        // Registered before drawing starts, so a cancel stops this draw.
        SetActiveAction(() => { draw.IsEnabled = false; }, Add, commandParameter);
        draw.DrawComplete += (s, e) =>
        {
          draw.IsEnabled = false;
          Graphic newGraphic = null;
          ESRI.ArcGIS.Client.Geometry.Geometry newGeometry = e.Geometry;
          // Auto-complete with selected polygons goes to the geometry service. The service first
          // tests whether the sketch intersects them, and the graphic is added later from the
          // callbacks, so this handler returns without adding anything.
          if (AutoComplete && (newGeometry is Polyline || newGeometry is Polygon))
          {
            if (SelectedPolygons().GetEnumerator().MoveNext())
            {
              var service = GetGeometryService();
              if (service != null)
              {
                var drawnPolygons = new List<Graphic> { new Graphic { Geometry = newGeometry } };
                service.Failed += GeometryService_Failed;
                service.RelationCompleted += GeometryService_RelationCompleted;
                // The user state always holds four items: geometry, drawn graphics, target layer
                // and command parameter. The Failed, Relation and AutoComplete handlers rely on
                // this length and order.
                service.RelationAsync(SelectedPolygons().ToList(), drawnPolygons,
                      GeometryRelation.esriGeometryRelationIntersection, null, new object[] { newGeometry, drawnPolygons, layer, commandParameter });
                return;
              } 
            }
            else
            {
              // Without selected polygons, a drawn polyline is closed into a polygon locally.
              var newPolygon = newGeometry is Polygon
                  ? newGeometry as Polygon
                  : ClosePolyline(newGeometry as Polyline);
              newGraphic = new Graphic { Geometry = newPolygon, Symbol = symbol };
            }
          }
          else
          {
            // A freehand sketch with a fill symbol arrives as a polyline and must be closed into a
            // polygon.
            if (draw.DrawMode == DrawMode.Freehand && commandParameter is FillSymbol)
            {
              newGeometry = ClosePolyline(e.Geometry as Polyline);
            }
            if (newGeometry is Polygon)
            {
              var polygon = newGeometry as Polygon;
              // Only the first ring is made clockwise. Other rings keep the order they were drawn
              // in.
              if (!polygon.Rings[0].IsClockwise)
              {
                polygon.Rings[0] = polygon.Rings[0].Reverse();
              }
            }
            newGraphic = new Graphic { Geometry = newGeometry, Symbol = symbol };
          }
          // A null newGraphic means the service path took over, or that there was no target
          // collection; no Add event is raised then.
          if (newGraphic != null && layer.Graphics != null)
          {
            layer.Graphics.Add(newGraphic);
            OnEditCompleted(new Change { Layer = layer, Graphic = newGraphic }, EditAction.Add);
          }
          if (currentCommand == Add && currentParameter == commandParameter)
          {
            if (ContinuousMode && CanAdd(commandParameter))
            {
              OnAdd(commandParameter);
            }
            else
            {
              ClearActiveAction();
            }
          }
        };
        return;
      }
    }

    private ESRI.ArcGIS.Client.FeatureService.Editing.Add CreateAdd(object commandParameter, FeatureLayer layer)
    {
      var add = new ESRI.ArcGIS.Client.FeatureService.Editing.Add 
        {   Continuous = ContinuousMode,
            GeometryServiceCredentials = GeometryServiceCredentials, 
            GeometryServiceUrl = GeometryServiceUrl, 
            ProxyUrl = ProxyUrl, 
            Layer = layer, 
            PolygonLayers = PolygonLayers(), 
            SelectedPolygons = SelectedPolygons(), 
            Map = Map,
            Freehand = Freehand, 
            AutoComplete = AutoComplete,
            AutoSelect = AutoSelect 
        };

      object featureType;
      string featureTemplate;
      GetFeatureTypeAndTemplate(commandParameter, layer, out featureType, out featureTemplate);
      add.FeatureType = featureType;
      add.FeatureTemplate = featureTemplate;

      return add;
    }

    /// <summary>
    /// With feature types defined, a non-string enumerable parameter is read as [featureType,
    /// templateName?]. For example, { typeA, "Template1" } gives typeA and "Template1", and an
    /// empty list gives neither. Any other parameter is itself the feature type. Without feature
    /// types, only a string parameter is used, as the template name.
    /// </summary>
    private static void GetFeatureTypeAndTemplate(object commandParameter, FeatureLayer layer, out object featureType, out string featureTemplate)
    {
      featureType = null;
      featureTemplate = null;
      // This reads LayerInfo.FeatureTypes directly, so callers must pass a layer whose LayerInfo
      // is set.
      if (layer.LayerInfo.FeatureTypes != null && layer.LayerInfo.FeatureTypes.Count > 0)
      {
        // A string is enumerable too, so it is excluded here to keep it whole as the feature type.
        if (commandParameter is System.Collections.IEnumerable && !(commandParameter is string))
        {
          var list = new List<object>();
          foreach (var item in (commandParameter as System.Collections.IEnumerable))
          {
            list.Add(item);
          }
          if (list.Count > 0)
          {
            featureType = list[0];
          }
          if (list.Count > 1 && list[1] is string)
          {
            featureTemplate = (string)list[1];
          }
        }
        else
        {
          featureType = commandParameter;
        }
      }
      else if (commandParameter is string)
      {
        featureTemplate = (string)commandParameter;
      }
    }

    /// <summary>
    /// Shared by the relation, auto-complete and simplify requests. Only the four-item Add state is
    /// acted on, so a failed simplify from EditVertices (two items) never restarts or clears here.
    /// </summary>
    private void GeometryService_Failed(object sender, TaskFailedEventArgs e)
    {
      var args = e.UserState as object[];
      if (args != null && args.Length == 4)
      {
        var commandParameter = args[3];
        if (currentCommand == Add && currentParameter == commandParameter)
        {
          if (ContinuousMode && CanAdd(commandParameter))
          {
            OnAdd(commandParameter);
          }
          else
          {
            ClearActiveAction();
          }
        }
      }
    }

    /// <summary>
    /// An intersecting sketch is sent on to the service's auto-complete with the selected polygons.
    /// A sketch that touches none is added as drawn, closed into a polygon.
    /// </summary>
    private void GeometryService_RelationCompleted(object sender, RelationEventArgs e)
    {
      var args = e.UserState as object[];
      if (args != null && args.Length == 4)
      {
        var newGeometry = args[0] as ESRI.ArcGIS.Client.Geometry.Geometry;
        var layer = args[2] as GraphicsLayer;
        var commandParameter = args[3];

        // A polygon sketch is sent to auto-complete as its rings converted to paths.
        Polyline polyline = (newGeometry is Polyline ? newGeometry as Polyline : ConvertToPolylineOrNull(newGeometry as Polygon));
        if (polyline != null && SelectedPolygons().GetEnumerator().MoveNext())
        {
          // Found selected polygons in layers, Auto complete polygon using selected
          // polygons in projection spatial reference
          if (e.Results != null && e.Results.Count > 0)
          {
            var service = sender as GeometryService;
            // Only the first selected polygon gets the map's spatial reference before the request.
            SelectedPolygons().ToList()[0].Geometry.SpatialReference = Map.SpatialReference;
            var results = new List<Graphic> { new Graphic { Geometry = polyline } };
            service.Failed += GeometryService_Failed;
            service.AutoCompleteCompleted += GeometryService_AutoCompleteCompleted;
            service.AutoCompleteAsync(SelectedPolygons().ToList(), results, new object[] { polyline, results, layer, commandParameter });
          }
          else
          {
            AddFeatureToGraphicLayer(newGeometry, layer, commandParameter);
          }
        }
      }
    }

    /// <summary>
    /// Every returned graphic takes the command's symbol and is added to the target layer. A single
    /// EditCompleted event lists all of them. If the service returns no results, nothing is added
    /// and the active action is left as it is.
    /// </summary>
    private void GeometryService_AutoCompleteCompleted(object sender, GraphicsEventArgs e)
    {
      var args = e.UserState as object[];
      if (args != null && args.Length == 4)
      {
        var layer = args[2] as GraphicsLayer;
        var commandParameter = args[3];
        var symbol = commandParameter as Symbol;
        if (e.Results != null && e.Results.Count > 0 && layer != null && layer.Graphics != null)
        {
          IList<Graphic> completedGraphics = new List<Graphic>();
          foreach (var g in e.Results)
          {
            g.Symbol = symbol;
            completedGraphics.Add(g);
            layer.Graphics.Add(g);
          }
          OnEditCompleted(Change.CreateChangeList(completedGraphics), EditAction.Add);
          if (currentCommand == Add && currentParameter == commandParameter)
          {
            if (ContinuousMode && CanAdd(commandParameter))
            {
              OnAdd(commandParameter);
            }
            else
            {
              ClearActiveAction();
            }
          }
        }
      }
    }

    private void AddFeatureToGraphicLayer(ESRI.ArcGIS.Client.Geometry.Geometry geometry, GraphicsLayer layer, object commandParameter)
    {
      if (layer == null || layer.Graphics == null)
      {
        return;
      }
      var symbol = commandParameter as Symbol;
      var newPolygon = geometry is Polygon
                          ? geometry as Polygon
                          : ClosePolyline(geometry as Polyline);
      var newGraphic = new Graphic { Geometry = newPolygon, Symbol = symbol };
      layer.Graphics.Add(newGraphic);
      OnEditCompleted(new Change { Layer = layer, Graphic = newGraphic }, EditAction.Add);
      if (currentCommand == Add && currentParameter == commandParameter)
      {
        if (ContinuousMode && CanAdd(commandParameter))
        {
          OnAdd(commandParameter);
        }
        else
        {
          ClearActiveAction();
        }
      }
    }

    /// <summary>
    /// Appends a clone of the first vertex to close the path, so the closing point is a separate
    /// object from the start point. The first path is reversed if counter-clockwise and becomes the
    /// polygon's only ring. This changes the polyline passed in, and only Paths[0] is used.
    /// </summary>
    private Polygon ClosePolyline(Polyline polyline)
    {
      polyline.Paths[0].Add(polyline.Paths[0][0].Clone());
      if (!polyline.Paths[0].IsClockwise)
      {
        polyline.Paths[0] = polyline.Paths[0].Reverse();
      }
      var newPolygon = new Polygon { SpatialReference = polyline.SpatialReference };
      newPolygon.Rings.Add(polyline.Paths[0]);
      return newPolygon;
    }

    /// <summary>
    /// Each polygon ring becomes a path, and the spatial reference is kept. A null input, including
    /// any non-polygon passed in with a cast, gives null.
    /// </summary>
    private Polyline ConvertToPolylineOrNull(Polygon polygon)
    {
      if (polygon != null)
      {
        var polyline = new Polyline { SpatialReference = polygon.SpatialReference };
        foreach (var ring in polygon.Rings)
        {
          polyline.Paths.Add(ring);
        }
        return polyline;
      }
      return null;
    }
    private void AddChanged()
    {
      commandChanged(addCommand);
    }
    #endregion Add

    #region Cut

    private DelegateCommand cutCommand;
    /// <summary>
    /// Gets the Cut command.
    /// </summary>
    /// <value>The Cut command.</value>
    public ICommand Cut { get { return cutCommand ?? (cutCommand = new DelegateCommand(OnCut, CanCut)); } }

    private bool CanCut(object commandParameter)
    {
      if (Map == null || string.IsNullOrEmpty(GeometryServiceUrl))
      {
        return false;
      }

      foreach (var layer in GraphicsLayersEditableInitialized(true))
      {
        if (CanCutLayer(layer))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Shared by Cut and Reshape. Reshape passes reshapeOnly, because reshaping changes geometry
    /// without adding features and so does not need add permission. Layers holding new unsaved
    /// graphics skip the permission checks.
    /// </summary>
    private bool CanCutLayer(GraphicsLayer layer, bool reshapeOnly = false)
    {
      if (layer == null || layer.Graphics == null || layer.Graphics.Count == 0)
      {
        return false;
      }

      if (layer is FeatureLayer)
      {
        var fLayer = (layer as FeatureLayer);
        if (fLayer.LayerInfo == null
            || (fLayer.LayerInfo.GeometryType != GeometryType.Polygon
                && fLayer.LayerInfo.GeometryType != GeometryType.Polyline)
            || !fLayer.HasNewGraphics
                && (!CanUpdateLayer(fLayer) || !reshapeOnly && !CanAddLayer(fLayer) || !CanUpdateGeometry(fLayer)))
        {
          return false;
        }

        // With a selection, at least one selected graphic must allow a geometry update. With none,
        // auto-select is needed, and the layer must have no unsaved edits.
        if (layer.SelectionCount > 0)
        {
          return fLayer.SelectedGraphics.Any(fLayer.IsGeometryUpdateAllowed);
        }
        else
        {
          // Unsaved edits must be saved before auto-select can pick targets.
          return AutoSelect && !fLayer.HasEdits;
        }
      }

      // For plain graphics layers, the selection must all be polygons or all be polylines.
      if (layer.SelectionCount > 0)
      {
        var geometryType = GetGeometryType(layer.SelectedGraphics);
        if (geometryType == typeof(Polygon) || geometryType == typeof(Polyline))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Auto-select applies only when no editable layer already has a selection, so an existing
    /// selection is always cut as is.
    /// </summary>
    private void OnCut(object commandParameter)
    {
      CancelActiveAction();
      currentCommand = Cut;
      currentParameter = commandParameter;
      var autoSelect = AutoSelect;
      if (autoSelect)
      {
        foreach (var layer in GraphicsLayersEditableInitialized(true))
        {
          if (layer.SelectionCount > 0)
          {
            autoSelect = false;
            break;
          }
        }
      }
      var cut = new ESRI.ArcGIS.Client.FeatureService.Editing.Cut
      {
        Map = Map,
        Continuous = ContinuousMode,
        AutoSelect = autoSelect,
        Layers = new List<GraphicsLayer>(GraphicsLayersEditableInitialized(true)),
        GeometryServiceCredentials = GeometryServiceCredentials,
        GeometryServiceUrl = GeometryServiceUrl,
        ProxyUrl = ProxyUrl,
        IsEnabled = true,
        Freehand = Freehand,
      };
      SetActiveAction(() => { cut.IsEnabled = false; }, Cut, commandParameter);

      // Hook local method to events of cut operation so we can raise events for begin/end edit session
      cut.CutCompleted += (s, e) =>
      {
        cut.IsEnabled = false;
        OnEditCompleted(Change.CreateChangeList(e.Results), EditAction.Cut);
        if (currentCommand == Cut && currentParameter == commandParameter)
        {
          if (ContinuousMode && CanCut(commandParameter))
          {
            OnCut(commandParameter);
          }
          else
          {
            ClearActiveAction();
          }
        }
      };
    }

    private void CutChanged()
    {
      commandChanged(cutCommand);
    }
    #endregion Cut

    #region DeleteSelected

    private DelegateCommand deleteSelectedCommand;
    /// <summary>
    /// Gets the DeleteSelected command.
    /// </summary>
    /// <value>The DeleteSelected command.</value>
    public ICommand DeleteSelected { get { return deleteSelectedCommand ?? (deleteSelectedCommand = new DelegateCommand(OnDeleteSelected, CanDeleteSelected)); } }

    /// <summary>
    /// Every visible editable layer must allow deleting all of its selected graphics, not only the
    /// layers with a selection. One undeletable selected feature anywhere disables the command.
    /// </summary>
    private bool CanDeleteSelected(object commandParameter)
    {
      if (Map == null)
      {
        return false;
      }
      return GraphicsLayersEditableInitialized(false).Any(HasSelection)
        && GraphicsLayersEditableInitialized(false).All(CanDeleteAllSelected);
    }

    private static bool HasSelection(GraphicsLayer layer)
    {
      return layer.SelectedGraphics.Any();
    }

    private static bool CanDeleteAllSelected(GraphicsLayer layer)
    {
      return layer.SelectedGraphics.All(graphic => CanDeleteGraphic(layer, graphic));
    }

    private static bool CanDeleteGraphic(GraphicsLayer layer, Graphic graphic)
    {
      if (!(layer is FeatureLayer))
      {
        return true;
      }
      return (layer as FeatureLayer).IsDeleteAllowed(graphic);
    }

    private void OnDeleteSelected(object commandParameter)
    {
      if (Map != null)
      {
        SetActiveAction(null, DeleteSelected, commandParameter);
        List<Change> changes = new List<Change>();
        var delete = new ESRI.ArcGIS.Client.FeatureService.Editing.DeleteSelected()
        {
          Map = Map,
          Layers = new List<GraphicsLayer>()
        };

        // This Where clause receives each layer as the command parameter and runs the whole-map
        // check, so each layer is either included whole or the result is the same for all. The
        // changes are collected before Invoke, while the selection still exists.
        foreach (var layer in GraphicsLayersEditableInitialized(false).Where(CanDeleteSelected))
        {
          delete.Layers.Add(layer);
          var selectedGraphics = layer.SelectedGraphics;
          foreach (var graphic in selectedGraphics.Where(graphic => CanDeleteGraphic(layer, graphic)))
          {
            changes.Add(new Change { Graphic = graphic, Layer = layer });
          }
        }
        delete.Invoke();
        OnEditCompleted(changes, EditAction.DeleteSelected);
      }
    }

    private void DeleteSelectedChanged()
    {
      commandChanged(deleteSelectedCommand);
    }
    #endregion DeleteSelected

    #region EditVertices

    private DelegateCommand editVerticesCommand;
    /// <summary>
    /// Gets the EditVertices command.
    /// </summary>
    /// <value>The EditVertices command.</value>
    public ICommand EditVertices { get { return editVerticesCommand ?? (editVerticesCommand = new DelegateCommand(OnEditVertices, CanEditVertices)); } }

    private bool CanEditVertices(object commandParameter)
    {
      if (Map == null)
      {
        return false;
      }

      // A graphic parameter edits that graphic alone. A feature layer without new graphics defers
      // to its geometry-update permission. Other graphics need a non-point geometry on a layer
      // without a clusterer.
      if (commandParameter is Graphic)
      {
        Graphic graphic = commandParameter as Graphic;
        if (graphic.Layer is FeatureLayer && !(graphic.Layer as FeatureLayer).HasNewGraphics)
        {
          // For existing features, permission decides alone, so point geometries are not excluded
          // on this path.
          return CanUpdateGeometry(graphic.Layer as FeatureLayer);
        }
        return graphic.Geometry != null && !(graphic.Geometry is ESRI.ArcGIS.Client.Geometry.MapPoint) && graphic.Layer != null && graphic.Layer.Clusterer == null;
      }
      else if (EditableGraphicsLayerNoClusterer(true).Count() > 0)
      {
        return true;
      }
      return false;
    }

    private static bool CanAddLayer(FeatureLayer fLayer)
    {
      return fLayer.LayerInfo != null
          && fLayer.LayerInfo.IsAddAllowed;
    }

    private static bool CanUpdateGeometry(FeatureLayer fLayer)
    {
      return fLayer != null && fLayer.LayerInfo != null
          && fLayer.LayerInfo.IsUpdateAllowed
          && fLayer.LayerInfo.AllowGeometryUpdates;
    }

    private static bool CanUpdateLayer(FeatureLayer fLayer)
    {
      return fLayer.LayerInfo != null
          && fLayer.LayerInfo.IsUpdateAllowed;
    }

    private static bool CanDeleteLayer(FeatureLayer fLayer)
    {
      return fLayer.LayerInfo != null
          && fLayer.LayerInfo.IsDeleteAllowed;
    }

    private void SetEditorBinding(string path, DependencyProperty dependencyProperty, DependencyObject dependencyObject)
    {
      var binding = new System.Windows.Data.Binding(path);
      binding.Source = this;
      binding.Mode = System.Windows.Data.BindingMode.TwoWay;
      System.Windows.Data.BindingOperations.SetBinding(dependencyObject, dependencyProperty, binding);
    }

    private void OnEditVertices(object commandParameter)
    {
      CancelActiveAction();
      currentCommand = EditVertices;
      currentParameter = commandParameter;

      var ev = new ESRI.ArcGIS.Client.FeatureService.Editing.EditVertices
      {
        Map = Map,
        Continuous = ContinuousMode,
        IsEnabled = true
      };

      // Two-way bindings keep the handle and vertex options in sync with this Editor while the
      // tool is live, including changes made on the tool side.
      SetEditorBinding("MaintainAspectRatio", ESRI.ArcGIS.Client.FeatureService.Editing.EditVertices.MaintainAspectRatioProperty, ev);
      SetEditorBinding("ScaleEnabled", ESRI.ArcGIS.Client.FeatureService.Editing.EditVertices.ScaleEnabledProperty, ev);
      SetEditorBinding("RotateEnabled", ESRI.ArcGIS.Client.FeatureService.Editing.EditVertices.RotateEnabledProperty, ev);
      SetEditorBinding("MoveEnabled", ESRI.ArcGIS.Client.FeatureService.Editing.EditVertices.MoveEnabledProperty, ev);
      SetEditorBinding("EditVerticesEnabled", ESRI.ArcGIS.Client.FeatureService.Editing.EditVertices.EditVerticesEnabledProperty, ev);

      // A point graphic parameter cannot be vertex-edited on its own, so it falls back to editing
      // across all eligible layers.
      if (commandParameter is Graphic && !((commandParameter as Graphic).Geometry is MapPoint))
      {
        ev.StartEdit(commandParameter as Graphic);
      }
      else
      {
        ev.Layers = new List<GraphicsLayer>(EditableGraphicsLayerNoClusterer(true));
      }
      // Hook local method to events of edit operation so we can raise events for begin/end edit session
      ev.EditVerticesCanceled += (s, e) =>
      {
        ev.IsEnabled = false;
        // A cancel still raises EditVertices completion, with an empty change list.
        OnEditCompleted(Change.CreateChangeList(null), EditAction.EditVertices);
        if (currentCommand == EditVertices && currentParameter == commandParameter)
        {
          // A single-graphic edit never restarts in continuous mode; only a layer-wide edit does.
          if (commandParameter is Graphic == false && ContinuousMode && CanEditVertices(commandParameter))
          {
            OnEditVertices(commandParameter);
          }
          else
          {
            ClearActiveAction();
          }
        }
      };

      ev.EditVerticesCompleted += (s, e) =>
      {
        if (e.Results != null && e.Results.Count > 0)
        {
          var result = e.Results[0];
          // Edited polygons are simplified by the geometry service before completion is reported,
          // so self-intersections from dragging do not reach the layer. Without a service, the
          // unsimplified result is reported as is.
          if (result.Geometry is Polygon && result.Geometry != null && Map != null)
          {
            // The edited geometry takes the map's spatial reference before it is sent for
            // simplifying.
            result.Geometry.SpatialReference = Map.SpatialReference;
            var service = GetGeometryService();
            if (service != null)
            {
              IList<Graphic> results = new List<Graphic> { result };
              service.Failed += GeometryService_Failed;
              service.SimplifyCompleted += GeometryService_SimplifyCompleted;
              // The edited graphic and the command parameter travel in a two-item state read back
              // by the simplify handler.
              ev.IsEnabled = false;
              service.SimplifyAsync(results, new object[] { result, commandParameter });
              return;
            }
          }
        }
        ev.IsEnabled = false;
        OnEditCompleted(Change.CreateChangeList(e.Results), EditAction.EditVertices);
        if (currentCommand == EditVertices && currentParameter == commandParameter)
        {
          if (commandParameter is Graphic == false && ContinuousMode && CanEditVertices(commandParameter))
          {
            OnEditVertices(commandParameter);
          }
          else
          {
            ClearActiveAction();
          }
        }
      };
      SetActiveAction(() => { ev.IsEnabled = false; }, EditVertices, commandParameter);
    }

    /// <summary>
    /// The simplified geometry replaces the edited graphic's geometry only if the graphic is still
    /// in a layer. Otherwise nothing is reported and the active action stays set.
    /// </summary>
    private void GeometryService_SimplifyCompleted(object sender, GraphicsEventArgs e)
    {
      var args = e.UserState as object[];
      if (args != null && args.Length == 2)
      {
        var graphic = args[0] as Graphic;
        var commandParameter = args[1];
        if (e.Results != null && e.Results.Count > 0 && e.Results[0] != null
            && graphic != null && graphic.Layer != null)
        {
          graphic.Geometry = e.Results[0].Geometry;
          OnEditCompleted(Change.CreateChangeList(new List<Graphic> { graphic }), EditAction.EditVertices);
          if (currentCommand == EditVertices && currentParameter == commandParameter)
          {
            if (ContinuousMode && CanEditVertices(commandParameter))
            {
              OnEditVertices(commandParameter);
            }
            else
            {
              ClearActiveAction();
            }
          }
        }
      }
    }
    private void EditVerticesChanged()
    {
      commandChanged(editVerticesCommand);
    }
    #endregion EditVertices

    #region Reshape

    private DelegateCommand reshapeCommand;
    /// <summary>
    /// Gets the Reshape command.
    /// </summary>
    /// <value>The Reshape command.</value>
    public ICommand Reshape { get { return reshapeCommand ?? (reshapeCommand = new DelegateCommand(OnReshape, CanReshape)); } }

    private bool CanReshape(object commandParameter)
    {
      if (Map == null || string.IsNullOrEmpty(GeometryServiceUrl))
      {
        return false;
      }

      foreach (var layer in GraphicsLayersEditableInitialized(true))
      {
        if (CanCutLayer(layer, true))
        {
          return true;
        }
      }
      return false;
    }

    private void OnReshape(object commandParameter)
    {
      CancelActiveAction();
      currentCommand = Reshape;
      currentParameter = commandParameter;
      var autoSelect = AutoSelect;
      if (autoSelect)
      {
        foreach (var layer in GraphicsLayersEditableInitialized(true))
        {
          if (layer.SelectionCount > 0)
          {
            autoSelect = false;
            break;
          }
        }
      }
      var reshape = new ESRI.ArcGIS.Client.FeatureService.Editing.Reshape
      {
        Map = Map,
        Continuous = ContinuousMode,
        AutoSelect = autoSelect,
        Layers = new List<GraphicsLayer>(GraphicsLayersEditableInitialized(true)),
        GeometryServiceCredentials = GeometryServiceCredentials,
        GeometryServiceUrl = GeometryServiceUrl,
        ProxyUrl = ProxyUrl,
        IsEnabled = true,
        Freehand = Freehand,
      };
      SetActiveAction(() => { reshape.IsEnabled = false; }, Reshape, commandParameter);

      // Hook local method to events of reshape operation so we can raise events for begin/end edit session
      reshape.ReshapeCompleted += (s, e) =>
      {
        reshape.IsEnabled = false;
        OnEditCompleted(Change.CreateChangeList(e.Results), EditAction.Reshape);
        if (currentCommand == Reshape && currentParameter == commandParameter)
        {
          if (ContinuousMode && CanReshape(commandParameter))
          {
            OnReshape(commandParameter);
          }
          else
          {
            ClearActiveAction();
          }
        }
      };
    }

    private void ReshapeChanged()
    {
      commandChanged(reshapeCommand);
    }
    #endregion Reshape

    #region CancelActive

    private DelegateCommand cancelActiveCommand;
    /// <summary>
    /// Gets the CancelActive command.
    /// </summary>
    /// <value>The CancelActive command.</value>
    public ICommand CancelActive { get { return cancelActiveCommand ?? (cancelActiveCommand = new DelegateCommand(OnCancelActive, CanCancelActive)); } }
    private Action cancelAction;
    private ICommand currentCommand;
    private object currentParameter;

    /// <summary>
    /// Looks at the editor stored on the Map rather than at this instance, so any Editor on the
    /// same map can cancel another editor's running tool.
    /// </summary>
    private bool CanCancelActive(object commandParameter)
    {
      if (Map != null && Map.GetValue(ActiveEditorProperty) != null)
      {
        var activeEditor = Map.GetValue(ActiveEditorProperty) as Editor;
        if (activeEditor.cancelAction != null)
        {
          return true;
        }
      }
      return false;
    }

    private void OnCancelActive(object commandParameter)
    {
      CancelActiveAction();
      SetActiveAction(null, CancelActive, commandParameter);
    }

    /// <summary>
    /// Cancels whichever Editor is active on this Map, which may be a different Editor instance
    /// sharing the map, because the active editor is stored as an attached value on the Map. This
    /// editor's currentCommand is nulled before the cancel delegate runs, so no completion handler
    /// fired during cancellation sees a matching command and restarts itself. EditCompleted with
    /// the Cancel action is raised only when there was something to cancel.
    /// </summary>
    void CancelActiveAction()
    {
      if (Map != null && Map.GetValue(ActiveEditorProperty) != null)
      {
        var activeEditor = Map.GetValue(ActiveEditorProperty) as Editor;
        if (activeEditor.cancelAction != null)
        {
          this.currentCommand = null;
          // The cancel delegate belongs to the active editor, not necessarily to this one.
          activeEditor.cancelAction();
          activeEditor.ClearActiveAction();
          OnEditCompleted(EditAction.Cancel);
        }
      }
    }

    private void ClearActiveAction()
    {
      cancelAction = null;
      currentCommand = null;
      currentParameter = null;
      if (Map != null)
      {
        // Clearing the map value means no editor is active for CancelActive.
        Map.ClearValue(ActiveEditorProperty);
      }
      CancelActiveChanged();
    }

    /// <summary>
    /// Records the running command before raising EditorActivated, so a handler that queries
    /// CanCancelActive already sees this editor as active. A null cancel delegate marks a command
    /// that runs at once, such as Save or ClearSelection, and leaves nothing to cancel.
    /// </summary>
    private void SetActiveAction(Action cancel, ICommand command, object commandParameter)
    {
      currentCommand = command;
      currentParameter = commandParameter;
      cancelAction = cancel;
      if (Map != null)
      {
        // Later CancelActiveAction calls from any editor on this map will find this one.
        Map.SetValue(ActiveEditorProperty, this);
      }
      CancelActiveChanged();

      // Raise the editor activated event
      var action = (
          command == Add ? EditAction.Add
          : command == ClearSelection ? EditAction.ClearSelection
          : command == Cut ? EditAction.Cut
          : command == DeleteSelected ? EditAction.DeleteSelected
          : command == EditVertices ? EditAction.EditVertices
          : command == Reshape ? EditAction.Reshape
          : command == Save ? EditAction.Save
          : command == UndoEdits ? EditAction.UndoEdits
          : command == Select ? EditAction.Select
          : command == Union ? EditAction.Union
          : EditAction.Cancel);

      if (EditorActivated != null)
      {
        EditorActivated(this, new CommandEventArgs(commandParameter, GraphicsLayers, action));
      }
    }

    /// <summary>
    /// Re-executes the active command only when it is one of the listed commands and can still run
    /// with its saved parameter. Property-changed handlers call this so that a running tool picks
    /// up new settings, such as Freehand or the geometry service URL. If CanExecute is now false,
    /// the old tool stays as it is.
    /// </summary>
    private void Restart(List<ICommand> commands)
    {
      if (currentCommand != null && commands.Contains(currentCommand))
      {
        if (currentCommand.CanExecute(currentParameter))
        {
          currentCommand.Execute(currentParameter);
        }
      }
    }

    private void CancelActiveChanged()
    {
      commandChanged(cancelActiveCommand);
    }

    #endregion CancelActive

    #region Support Methods

    private void RaiseAllCommandsChanged()
    {
      UnionChanged();
      SaveChanged();
      UndoEditsChanged();
      SelectChanged();
      ClearSelectionChanged();
      AddChanged();
      CutChanged();
      DeleteSelectedChanged();
      EditVerticesChanged();
      ReshapeChanged();
    }

    /// <summary>
    /// Commands are created lazily on first access, so a command never read has nothing to notify.
    /// </summary>
    private void commandChanged(DelegateCommand command)
    {
      if (command != null)
      {
        command.RaiseCanExecuteChanged();
      }
    }

    /// <summary>
    /// Returns null without a URL, which callers treat as "skip the server step". A new service
    /// instance is made for each request, so the handlers added to it do not pile up.
    /// </summary>
    private GeometryService GetGeometryService()
    {
      if (string.IsNullOrEmpty(GeometryServiceUrl))
      {
        return null;
      }

      var geometryService = new GeometryService
      {
        ProxyURL = ProxyUrl,
        Url = GeometryServiceUrl,
        Credentials = GeometryServiceCredentials
      };
      return geometryService;
    }

    /// <summary>
    /// Turns off auto-save during an edit and marks the layer with the attached flag, so
    /// EndEditLayer knows to save once and restore it. Layers that were not auto-saving are left
    /// untouched.
    /// </summary>
    private static void BeginEditLayer(GraphicsLayer layer)
    {
      FeatureLayer fLayer = layer as FeatureLayer;
      if (fLayer != null && fLayer.AutoSave)
      {
        fLayer.AutoSave = false;
        fLayer.SetValue(changedAutoSaveProperty, true);
      }
    }

    /// <summary>
    /// Saves and re-enables auto-save only on layers that BeginEditLayer switched off, then clears
    /// the flag.
    /// </summary>
    private static void EndEditLayer(GraphicsLayer layer)
    {
      FeatureLayer fLayer = layer as FeatureLayer;
      if (fLayer != null && (bool)fLayer.GetValue(changedAutoSaveProperty))
      {
        fLayer.SaveEdits();
        fLayer.AutoSave = true;
        fLayer.ClearValue(changedAutoSaveProperty);
      }
    }

    /// <summary>
    /// Returns the most general geometry type shared by all non-null geometries, or null if they
    /// are mixed across unrelated types or there are none. For example, a polygon followed by a
    /// subclass of polygon gives Polygon, while a polygon and a polyline give null.
    /// </summary>
    private static Type GetGeometryType(IEnumerable<Graphic> graphics)
    {
      Type geometryType = null;
      foreach (var graphic in graphics)
      {
        if (graphic != null && graphic.Geometry != null)
        {
          var currentType = graphic.Geometry.GetType();
          if (geometryType == null)
          {
            geometryType = currentType;
          }
          else if (geometryType != currentType && !currentType.IsSubclassOf(geometryType))
          {
            if (geometryType.IsSubclassOf(currentType))
            {
              geometryType = currentType;
            }
            else
            {
              return null;
            }
          }
        }
      }
      return geometryType;
    }

    /// <summary>
    /// A polygon or polyline with no extent, or with a zero-width and zero-height extent (one
    /// repeated point), counts as empty. Points and other geometries are empty only when null.
    /// </summary>
    internal static bool IsGeometryEmpty(ESRI.ArcGIS.Client.Geometry.Geometry geometry)
    {
      if (geometry == null)
      {
        return true;
      }
      else if (geometry is Polygon || geometry is Polyline)
      {
        if (geometry.Extent == null || (geometry.Extent.Width == 0 && geometry.Extent.Height == 0))
        {
          return true;
        }
      }
      return false;
    }

    private void OnEditCompleted(Editor.EditAction action)
    {
      OnEditCompleted(new Change[] { }, action);
    }

    private void OnEditCompleted(Editor.Change edit, Editor.EditAction action)
    {
      OnEditCompleted(new Change[] { edit }, action);
    }

    /// <summary>
    /// The handler is copied first, so a subscriber leaving mid-raise cannot cause a null call.
    /// </summary>
    private void OnEditCompleted(IEnumerable<Editor.Change> edits, Editor.EditAction action)
    {
      var handler = EditCompleted;
      if (handler != null)
      {
        handler(this, new EditEventArgs(edits, action));
      }
    }
    #endregion Support Methods

    #endregion Commands

    #region Editor Settings

    #region SnapKey

    /// <summary>
    /// Gets a value for the specified <see cref="T:ESRI.ArcGIS.Client.Map">Map</see>
    /// which identifies the Snap Key.
    /// </summary>
    /// <returns>
    /// One of the <see cref="T:System.Windows.Input.Key">Key</see> enums.
    /// The default value is <b>LeftCtrl</b>.
    /// </returns>
    public static Key GetSnapKey(DependencyObject map)
    {
      return (Key)map.GetValue(SnapKeyProperty);
    }

    /// <summary>
    /// Sets a value for the specified <see cref="T:ESRI.ArcGIS.Client.Map">Map</see>
    /// which identifies the Snap Key.
    /// </summary>
    /// <param name="map">The <see cref="T:ESRI.ArcGIS.Client.Map">Map</see>
    /// which will receive the Snap Key value.</param>
    /// <param name="key">One of the <see cref="T:System.Windows.Input.Key">Key</see> enums.</param>
    public static void SetSnapKey(DependencyObject map, Key key)
    {
      map.SetValue(SnapKeyProperty, key);
    }

    /// <summary>
    /// Identifies the SetSnapKey (GetSnapKey) dependency property.
    /// </summary>
    public static readonly DependencyProperty SnapKeyProperty
        = DependencyProperty.RegisterAttached(
            "SnapKey", typeof(Key), typeof(Editor), new PropertyMetadata(Key.LeftCtrl));

    #endregion SnapKey

    #region SnapDistance

    /// <summary>
    /// Gets a value for the specified <see cref="T:ESRI.ArcGIS.Client.Map">Map</see>
    /// which identifies the Snap Distance.
    /// </summary>
    /// <returns>The distance in screen units.
    /// The default value is <b>15</b>.</returns>
    public static double GetSnapDistance(DependencyObject map)
    {
      return (double)map.GetValue(SnapDistanceProperty);
    }

    /// <summary>
    /// Sets a value for the specified <see cref="T:ESRI.ArcGIS.Client.Map">Map</see>
    /// which identifies the Snap Distance.
    /// </summary>
    /// <param name="map">The <see cref="T:ESRI.ArcGIS.Client.Map">Map</see>
    /// which will receive the Snap Distance value.</param>
    /// <param name="distance">The distance in screen units.</param>
    public static void SetSnapDistance(DependencyObject map, double distance)
    {
      map.SetValue(SnapDistanceProperty, distance);
    }

    /// <summary>
    /// Identifies the SetSnapDistance (GetSnapDistance) dependency property.
    /// </summary>
    public static readonly DependencyProperty SnapDistanceProperty
        = DependencyProperty.RegisterAttached(
            "SnapDistance", typeof(double), typeof(Editor), new PropertyMetadata(Convert.ToDouble(15)));

    #endregion SnapDistance

    #region SnapToEdgeEnabled

    /// <summary>
    /// Gets a value for the specified <see cref="T:ESRI.ArcGIS.Client.Map">Map</see>
    /// which identifies whether Snap to Edge is enabled.
    /// </summary>
    /// <returns>A Boolean value specifying whether Snap to Edge is enabled.</returns>
    public static bool GetSnapToEdgeEnabled(DependencyObject map)
    {
      return (bool)map.GetValue(SnapToEdgeEnabledProperty);
    }

    /// <summary>
    /// Sets a value for the specified <see cref="T:ESRI.ArcGIS.Client.Map">Map</see>
    /// which identifies whether Snap to Edge is enabled.
    /// </summary>
    /// <param name="map">The <see cref="T:ESRI.ArcGIS.Client.Map">Map</see>
    /// which will receive the Snap to Edge value.</param>
    /// <param name="enable">A Boolean value specifying whether Snap to Edge will be enabled.</param>
    public static void SetSnapToEdgeEnabled(DependencyObject map, bool enable)
    {
      map.SetValue(SnapToEdgeEnabledProperty, enable);
    }

    /// <summary>
    /// Identifies the SetSnapToEdgeEnabled (GetSnapToEdgeEnabled) dependency property.
    /// </summary>
    public static readonly DependencyProperty SnapToEdgeEnabledProperty
        = DependencyProperty.RegisterAttached(
            "SnapToEdgeEnabled", typeof(bool), typeof(Editor), new PropertyMetadata(false));

    #endregion SnapToEdgeEnabled

    #region IsTouchMagnifierEnabled

    /// <summary>
    /// Gets a value for the specified <see cref="T:ESRI.ArcGIS.Client.Map">Map</see>
    /// which identifies whether Touch Magnifier is enabled.
    /// </summary>
    /// <returns>A Boolean value specifying whether Touch Magnifier is enabled.</returns>
    public static bool GetIsTouchMagnifierEnabled(DependencyObject map)
    {
      return (bool)map.GetValue(IsTouchMagnifierEnabledProperty);
    }

    /// <summary>
    /// Sets a value for the specified <see cref="T:ESRI.ArcGIS.Client.Map">Map</see>
    /// which identifies whether Touch Magnifier is enabled.
    /// </summary>
    /// <param name="map">The <see cref="T:ESRI.ArcGIS.Client.Map">Map</see>
    /// which will receive the Touch Magnifier value.</param>
    /// <param name="isEnabled">A Boolean value specifying whether Touch Magnifier will be enabled.</param>
    public static void SetIsTouchMagnifierEnabled(DependencyObject map, bool isEnabled)
    {
      map.SetValue(IsTouchMagnifierEnabledProperty, isEnabled);
    }

    /// <summary>
    /// Identifies the SetIsTouchMagnifierEnabled (GetIsTouchMagnifierEnabled) dependency property.
    /// </summary>
    public static readonly DependencyProperty IsTouchMagnifierEnabledProperty
        = DependencyProperty.RegisterAttached(
            "IsTouchMagnifierEnabled", typeof(bool), typeof(Editor), new PropertyMetadata(true));
    #endregion IsTouchMagnifierEnabled

    #endregion Editor Settings

    #region ChangedAutoSave
    /// <summary>
    /// Marks layers whose auto-save was turned off by BeginEditLayer. It is cleared again after the
    /// save.
    /// </summary>
    private static readonly DependencyProperty changedAutoSaveProperty = DependencyProperty.RegisterAttached(
        "ChangedAutoSave", typeof(bool), typeof(Editor), null);
    #endregion ChangedAutoSave 

    #region Enumerations

    /// <summary>
    /// Command event types for Editor commands
    /// </summary>
    public enum EditAction
    {
      /// <summary>
      /// Add a <see cref="T:ESRI.ArcGIS.Client.Graphic">Graphic</see> to a layer.
      /// </summary>
      Add,
      /// <summary>
      /// Remove a <see cref="T:ESRI.ArcGIS.Client.Graphic">Graphic</see> from a layer.
      /// </summary>
      Remove,
      /// <summary>
      /// Cut
      /// </summary>
      Cut,
      /// <summary>
      /// DeleteSelected
      /// </summary>
      DeleteSelected,
      /// <summary>
      /// ClearSelection
      /// </summary>
      ClearSelection,
      /// <summary>
      /// Select
      /// </summary>
      Select,
      /// <summary>
      /// Reshape
      /// </summary>
      Reshape,
      /// <summary>
      /// Cancel the currently active Editor command.
      /// </summary>
      Cancel,
      /// <summary>
      /// Start an Edit session.
      /// </summary>
      EditVertices,
      /// <summary>
      /// Save edits
      /// </summary>
      Save,
      /// <summary>
      /// Revert edits
      /// </summary>
      UndoEdits,
      /// <summary>
      /// Union
      /// </summary>
      Union
    }
    #endregion Enumerations
  }
}
