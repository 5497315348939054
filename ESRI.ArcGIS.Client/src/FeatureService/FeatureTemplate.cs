using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Symbols;
using ESRI.ArcGIS.Client.Tasks;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client.FeatureService
{
  /// <summary>
  /// Represents a feature template inside a feature layer.
  /// </summary>
  public sealed class FeatureTemplate {

    #region Constructor

    private FeatureTemplate() { }

    #endregion

    /// <summary>
    /// Gets the name of the feature template.
    /// </summary>
    public string Name { get; private set; }
    /// <summary>
    /// Gets the descrption of the feature template.
    /// </summary>
    public string Description { get; private set; }
    /// <summary>
    /// Gets the prototype geometry of the feature template.
    /// </summary>
    public Geometry.Geometry PrototypeGeometry { get; private set; }
    /// <summary>
    /// Gets the prototype attributes of the feature template.
    /// </summary>
    public IDictionary<string, object> PrototypeAttributes { get; private set; }
    /// <summary>
    /// Gets the drawing tool for creating features from this feature template.
    /// </summary>
    public FeatureEditTool DrawingTool { get; private set; }

    /// <summary>
    /// Creates a FeatureTemplate from a json dictionary.
    /// </summary>
    internal static FeatureTemplate FromDictionary(IDictionary<string, object> dictionary, GeometryType geometryType, List<Field> fields) {
      if (dictionary == null)
        return null;
      var f = new FeatureTemplate();
      if (dictionary.ContainsKey("name"))
        f.Name = dictionary["name"] as string;
      if (dictionary.ContainsKey("description"))
        f.Description = dictionary["description"] as string;
      if (dictionary.ContainsKey("drawingTool")) {
        var tool = dictionary["drawingTool"] as string;
        // The prefix is 19 characters long, so "esriFeatureEditToolPolygon" is parsed as
        // "Polygon". The parse is case-sensitive, and a name with no matching enum member is
        // ignored, which leaves the default tool.
        if (tool != null && tool.StartsWith("esriFeatureEditTool")) {
          try {
            f.DrawingTool = (FeatureEditTool)Enum.Parse(typeof(FeatureEditTool), tool.Substring(19), false);
          }
          catch { }
        }
      }

      if (dictionary.ContainsKey("prototype")) {
        var pt = dictionary["prototype"] as IDictionary<string, object>;
        if (pt != null) {
          if (pt.ContainsKey("geometry"))
            f.PrototypeGeometry = ArcGISJsonReader.GetGeometry(pt["geometry"] as Dictionary<string, object>, geometryType, null);
          if (pt.ContainsKey("attributes")) {
            // Whatever dictionary this is, it is the same instance that gets corrected in place
            // and then exposed as PrototypeAttributes.
            var at = pt["attributes"] as Dictionary<string, object>;
            JavaScriptObjectDeserializer.CorrectDataTypes(at, fields);
            f.PrototypeAttributes = at;
          }
        }
      }

      return f;
    }

    /// <summary>
    /// Obtains the symbol to render a feature using this template.
    /// </summary>
    /// <param name="renderer">The renderer used to obtain the symbol.</param>
    /// <returns>The symbol from the renderer that best matches the feature template.</returns>
    public ESRI.ArcGIS.Client.Symbols.Symbol GetSymbol(IRenderer renderer) {
      if (renderer != null) {
        var g = new Graphic { Geometry = PrototypeGeometry };
        // Clears the attributes so that only the prototype's values decide which symbol the
        // renderer picks.
        g.Attributes.Clear();
        if (PrototypeAttributes != null) {
          foreach (var key in PrototypeAttributes) {
            // Guards against a duplicate key, because Add throws when the key already exists.
            if (!g.Attributes.ContainsKey(key.Key))
              g.Attributes.Add(key.Key, key.Value);
          }
        }
        return renderer.GetSymbol(g);
      }
      return null;
    }
  }
}
