#region

using Result = ESRI.ArcGIS.Client.Tasks.Utils.JSON.ArcGISJsonReader;

#endregion

namespace ESRI.ArcGIS.Client.Tasks
{
  /// <summary>
  /// Represents a single message within a geoprocessing service job. This is different from
  /// <see cref="GeoprocessingJobMessages"/> which is a collection of messages.
  /// </summary>
  public class GPMessage
  {
    /// <summary>
    /// The constructor is internal, so messages are built only inside this library, from job
    /// responses.
    /// </summary>
    internal GPMessage(string description, GPMessageType messageType)
    {
      Description = description;
      MessageType = messageType;
    }

    /// <summary>
    /// Message description.
    /// </summary>
    public string Description { get; private set; }

    /// <summary>
    /// Message type.
    /// </summary>
    public GPMessageType MessageType { get; private set; }
  }
}
