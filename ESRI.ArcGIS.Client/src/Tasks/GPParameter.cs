namespace ESRI.ArcGIS.Client.Tasks
{
  /// <summary>
  /// A geoprocessing task parameter.
  /// </summary>
  /// <remarks>
  /// Parameter values defined by this geoprocessing task used as task inputs are defined by the
  /// SubmitJob call, e.g. DE and text on RunToolwithGP.
  /// </remarks>
  public abstract class GPParameter
  {
    /// <summary>Create a new geoprocessing task parameter.</summary>
    /// <param name="name">The name of the task parameter to identify the task input or output.</param>
    public GPParameter(string name)
    {
      // The name must match the task parameter name, since it identifies the input or output.
      Name = name;
    }

    /// <summary>
    /// Gets the name of the task parameter.
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    /// A JSON encoded string representing the task parameter
    /// </summary>
    /// <returns>The JSON encoded task parameter</returns>
    internal abstract string ToJson();
  }
}
