using System.Collections.Generic;

namespace ESRI.ArcGIS.Client.Tasks
{
  /// <summary>
  /// Results of a non-asynchronous, completed GP task.
  /// </summary>
  public class GPExecuteResults
  {
    /// <summary>
    /// Outgoing parameters of the task.
    /// </summary>
    public List<GPParameter> OutParameters { get; private set; }
    
    /// <summary>
    /// Messages outputted from the task.
    /// </summary>
    public List<GPMessage> Messages { get; private set; }

    /// <summary>
    /// The lists are stored as passed, without copying or null checks.
    /// </summary>
    internal GPExecuteResults(List<GPParameter> outParameters, List<GPMessage> messages)
    {
      OutParameters = outParameters;
      Messages = messages;
    }
  }
}
