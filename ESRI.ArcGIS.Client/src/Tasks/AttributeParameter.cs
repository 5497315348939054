namespace ESRI.ArcGIS.Client.Tasks
{
  /// <summary>
  /// Contains the network analyst attribute parameters
  /// </summary>
  public sealed class AttributeParameter
  {
    /// <summary>
    /// Defines a new instance of the AttributeParameter class.
    /// </summary>
    public AttributeParameter() { }

    /// <summary>
    ///  Defines a new instance of the AttributeParameter class.
    /// </summary>
    /// <param name="attributeName">Specifies the attribute name.</param>
    /// <param name="parameterName">Specifies the parameter name</param>
    /// <param name="value">Specifies the parameter value</param>
    public AttributeParameter(string attributeName, string parameterName, string value)
    {
      // The values are stored as given, with no checks, so null is accepted. The parameterless
      // constructor leaves all three values null. The lower-case property names stay as they are.
      this.attributeName = attributeName;
      this.parameterName = parameterName;
      this.value = value;
    }

    /// <summary>
    /// Gets or sets the attribute name.
    /// </summary>
    public string attributeName { get; set; }

    /// <summary>
    /// Gets or sets the parameter name.
    /// </summary>
    public string parameterName { get; set; }

    /// <summary>
    /// Gets or sets the parameter value.
    /// </summary>
    public string value { get; set; }
  }
}
