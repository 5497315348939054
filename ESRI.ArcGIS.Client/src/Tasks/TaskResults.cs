using System;
using System.Collections.Generic;
using System.Windows;
using ESRI.ArcGIS.Client.Tasks.Utils;

namespace ESRI.ArcGIS.Client.Tasks
{
  #region GeneratedRendererResult class

  /// <summary>
  /// Class representing the renderer generated
  /// by the task.
  /// </summary>
  public class GenerateRendererResult
  {
    /// <summary>
    /// Initializes a new instance of the GenerateRendererResult class with the given renderer.
    /// </summary>
    public GenerateRendererResult(IRenderer renderer)
    {
      this.Renderer = renderer;
    }

    public IRenderer Renderer { get; private set; }
  }

  #endregion

  #region FindResult class

  /// <summary>
  /// Class representing the layers and features found
  /// by the task.
  /// </summary>
  public sealed class FindResult
  {
    #region Public Properties

    /// <summary>
    /// Gets the layer ID.
    /// </summary>
    public int LayerId { get; set; }

    /// <summary>
    /// Gets the layer's name.
    /// </summary>
    public string LayerName { get; set; }

    /// <summary>
    /// Gets the field name to display value.
    /// </summary>
    public string DisplayFieldName { get; set; }

    /// <summary>
    /// Gets the field containing the value found.
    /// </summary>
    public string FoundFieldName { get; set; }

    /// <summary>
    /// Gets the value found.
    /// </summary>
    public object Value { get; set; }

    /// <summary>
    /// Gets the graphic object.
    /// </summary>
    public Graphic Feature { get; set; }

    #endregion
    /// <summary>
    /// Converts the JSON returned from the find operation into a list of FindResult.
    /// </summary>
    /// <param name="json">The JSON returned from the find operation.</param>
    /// <returns>List of the results found, or null if the JSON could not be read.</returns>
    internal static List<FindResult> fromFindResults(string json)
    {
        // Returns null, not an empty list, when any step fails: bad JSON, a missing "results" key,
        // a wrong value type or a missing field all land in the catch.
        List<FindResult> r;
        try
        {
            r = new List<FindResult>();
            FindResult result = null;
            // Starts as Point and is carried across iterations, so a result without "geometryType"
            // reuses the type from the previous result.
            GeometryType geomType = GeometryType.Point;

            ESRI.ArcGIS.Client.Utils.JavaScriptSerializer serializer = new ESRI.ArcGIS.Client.Utils.JavaScriptSerializer();
            System.Collections.Generic.IDictionary<string, object> o = serializer.DeserializeObject(json) as System.Collections.Generic.IDictionary<string, object>;
            System.Collections.IEnumerable results = o["results"] as System.Collections.IEnumerable;

            foreach (System.Collections.Generic.IDictionary<string, object> i in results)
            {
                result = new FindResult();
                // The cast requires the deserializer to produce a boxed int; any other numeric
                // type throws, and the whole parse returns null.
                result.LayerId = (int)i["layerId"];
                result.LayerName = i["layerName"] as String;
                result.FoundFieldName = i["foundFieldName"] as String;
                result.Value = i["value"];
                result.DisplayFieldName = i["displayFieldName"] as string;


              if (i.ContainsKey("geometryType"))
                geomType = ESRI.ArcGIS.Client.Tasks.Utils.JSON.ArcGISJsonReader.ToGeometryType(i["geometryType"] as string);
              
              // The whole result dictionary is passed in, so the graphic is read from the same
              // entry that holds the layer fields.
              result.Feature = ESRI.ArcGIS.Client.Tasks.Utils.JSON.ArcGISJsonReader.JsonToGraphic(i, geomType);
              
              // fix for some inconsistency in server's response
              if (result.Feature.Attributes != null && !result.Feature.Attributes.ContainsKey(result.DisplayFieldName) && result.Feature.Attributes.ContainsKey(result.DisplayFieldName.ToUpper()))
                  result.DisplayFieldName = result.DisplayFieldName.ToUpper();

              r.Add(result);
            }
        }
        catch
        {
            r = null;
        }
        return r;
    }
  }

  #endregion

  #region ImageServiceEditResults class

  /// <summary>
  /// Defines an ImageService edit result. Each item in <see cref="ImageServiceEditResultItem"/> represents a
  /// status for one item supplied to the Add, Update or Delete operations.
  /// </summary>
  public class ImageServiceEditResults
  {
    /// <summary>
    /// Gets a list of <see cref="ImageServiceEditResultItem"/>s from the add/delete/update edit operations.
    /// </summary>
    /// <value>The results.</value>
    public IList<ImageServiceEditResultItem> Results { get; private set; }

    /// <summary>
    /// The keys are checked in the order add, update, delete, and each match overwrites Results, so
    /// the last key present wins. With none present, Results stays null.
    /// </summary>
    internal static ImageServiceEditResults FromString(string json)
    {
      ESRI.ArcGIS.Client.Utils.JavaScriptSerializer serializer = new ESRI.ArcGIS.Client.Utils.JavaScriptSerializer();
      // If the JSON is not an object, data is null and the next line throws.
      System.Collections.Generic.IDictionary<string, object> data = serializer.DeserializeObject(json) as System.Collections.Generic.IDictionary<string, object>;
      ImageServiceEditResults results = new ImageServiceEditResults();

      if (data.ContainsKey("addResults"))
        results.Results = GetEditResultItems(data["addResults"] as System.Collections.IEnumerable);

      if (data.ContainsKey("updateResults"))
        results.Results = GetEditResultItems(data["updateResults"] as System.Collections.IEnumerable);

      if (data.ContainsKey("deleteResults"))
        results.Results = GetEditResultItems(data["deleteResults"] as System.Collections.IEnumerable);
      return results;
    }

    /// <summary>
    /// Returns null for a missing or non-enumerable value, and an empty list for an empty array.
    /// </summary>
    private static IList<ImageServiceEditResultItem> GetEditResultItems(System.Collections.IEnumerable items)
    {
      if (items != null)
      {
        IList<ImageServiceEditResultItem> results = new List<ImageServiceEditResultItem>();
        ImageServiceEditResultItem resultItem = null;

        // Every element must be a dictionary, otherwise the cast throws.
        foreach (IDictionary<string, object> item in items)
        {
          resultItem = ImageServiceEditResultItem.FromDictionary(item);

          if (resultItem != null)
            results.Add(resultItem);
        }
        return results;
      }
      return null;
    } 
  }

  /// <summary>
  /// Defines an ImageService edit result item.
  /// </summary>
  public sealed class ImageServiceEditResultItem
  {
    /// <summary>
    /// Gets the rasterID for this result.
    /// </summary>
    /// <value>The raster ID.</value>
    public int RasterID  { get; private set; }
    /// <summary>
    /// True if the operation was successful.
    /// </summary>
    /// <value><c>true</c> if the <see cref="Success"/> property was set to true; otherwise, <c>false</c>.</value>
    public bool Success { get; private set; }
    /// <summary>
    /// Error code if <see cref="Success"/> is false.
    /// </summary>
    /// <value>The error code.</value>
    public int ErrorCode { get; private set; }
    /// <summary>
    /// Error description if <see cref="Success"/> is false.
    /// </summary>
    /// <value>The error description.</value>
    public string ErrorDescription { get; private set; }

    internal static ImageServiceEditResultItem FromDictionary(IDictionary<string, object> dictionary)
    {
      ImageServiceEditResultItem rv = new ImageServiceEditResultItem();

      // RasterID is taken only when the value is a boxed int; other numeric types leave it at 0.
      if (dictionary.ContainsKey("rasterId") && dictionary["rasterId"] is int)
        rv.RasterID = System.Convert.ToInt32(dictionary["rasterId"]);

      if (dictionary.ContainsKey("success") && dictionary["success"] != null)
        rv.Success = System.Convert.ToBoolean(dictionary["success"]);

      // ErrorCode and ErrorDescription stay at their defaults, 0 and null, unless an "error"
      // object is present.
      if (dictionary.ContainsKey("error") && dictionary["error"] != null)
      {
        IDictionary<string, object> error = dictionary["error"] as IDictionary<string, object>;

        if (error != null)
        {
          if (error.ContainsKey("description") && error["description"] != null)
            rv.ErrorDescription = error["description"].ToString();

          if (error.ContainsKey("code") && error["code"] != null)
            rv.ErrorCode = System.Convert.ToInt32(error["code"]);
        }
      }
      return rv;
    }
  }

  #endregion
}
