using System;

namespace ESRI.ArcGIS.Client.Tasks
{
  /// <summary>
  /// Feature set type parameter.
  /// </summary>
  /// <remarks>
  /// Parameter values defined by this geoprocessing task used as task inputs are defined by the
  /// SubmitJob call, e.g. DE and text on RunToolwithGP.
  /// </remarks>
  public class GPRecordSet : GPParameter
  {
    /// <summary> Create a new feature set input/output parameter.  Defaults to an empty feature set. </summary>
    /// <param name="name">The name of the task parameter to identify the task input or output.</param>
    public GPRecordSet(string name)
      : base(name)
    {
      // Starting from an empty set means FeatureSet is never null unless a URL or a null set is
      // given.
      FeatureSet = new FeatureSet();
    }

    /// <summary> Create a new feature set input/output parameter. </summary>
    /// <param name="name">The name of the task parameter to identify the task input or output.</param>
    /// <param name="features">Feature set to initialize parameter to.</param>
    public GPRecordSet(string name, FeatureSet features)
      : base(name)
    {
      FeatureSet = features;
    }

    /// <summary>
    /// Create a new feature set input/output parameter. 
    /// </summary>
    /// <param name="name">The name of the task parameter to identify the task input or output.</param>
    /// <param name="url">Web-accessible URL to obtain initial features from.</param>
    /// <remarks>The URL must return a JSON-encoded FeatureSet.</remarks>
    public GPRecordSet(string name, string url)
      : base(name)
    {
      // This overload leaves FeatureSet null, so ToJson relies on a non-empty Url.
      Url = url;
    }

    /// <summary> URL specifying where to go to obtain the initial values for this paramter.  Either this or FeatureSet are specified, leaving the other null. </summary>
    public string Url { get; set; }

    /// <summary>The features which populate this parameter and will be returned in task outputs. </summary>
    public FeatureSet FeatureSet { get; private set; }

    /// <summary>
    /// A Json representation of the feature collection
    /// </summary>
    /// <param name="normalizeCentralMeridian">Whether geometries are normalized around the central meridian.</param>
    /// <returns>The JSON encoding of the parameter.</returns>
    internal string ToJson(bool normalizeCentralMeridian)
    {
      // A non-empty Url takes priority over any features. It is written into JSON without
      // escaping, so quotes in it would break the output.
      if (!String.IsNullOrEmpty(Url))
        return String.Format(@"{{""url"":""{0}""}}", Url);

      return FeatureSet.ToJson(includeGeometryInJson, normalizeCentralMeridian, false);
    }

    /// <summary>
    /// Set internally to decide whether geometry goes into the JSON. It defaults to false.
    /// </summary>
    internal bool includeGeometryInJson;

    /// <summary> Returns JSON representation of object. </summary>
    /// <returns> Json encoding of object.</returns>
    internal override string ToJson()
    {
      // The no-argument form never normalizes around the central meridian.
      return ToJson(false);
    }
  }
}
