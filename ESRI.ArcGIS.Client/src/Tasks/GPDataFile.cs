#region

using System;
using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

#endregion

namespace ESRI.ArcGIS.Client.Tasks
{
  /// <summary>
  /// Input/Output data file to a geoprocessing service.
  /// </summary>
  public class GPDataFile : GPParameter
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="GPDataFile"/> class.
    /// </summary>
    public GPDataFile(string name, string url) : base(name)
    {
      // The URL is stored as given; no validation is done here or in ToJson.
      Url = url;
    }

    /// <summary>
    /// Gets or sets the URL of the file.
    /// </summary>
    public string Url { get; set; }

    internal override string ToJson()
    {
      // Produces {"url":"..."}. The URL is inserted without escaping, so a quote or backslash in
      // it ends up directly in the JSON.
      return String.Format(@"{{""url"":""{0}""}}", Url);
    }
  }
}
