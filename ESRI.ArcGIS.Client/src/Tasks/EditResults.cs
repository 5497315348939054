using System.Collections;
using System.Collections.Generic;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client.Tasks
{
  /// <summary>
  /// Defines the result items for adding, updating and deleting features items for multiple features
  /// </summary>
  public sealed class EditResults
  {
    private EditResults() { }

    /// <summary>
    /// Add results returned
    /// </summary>
    public IList<EditResultItem> AddResults { get; private set; }

    /// <summary>
    /// Update results returned
    /// </summary>
    public IList<EditResultItem> UpdateResults { get; private set; }

    /// <summary>
    /// Delete results returned
    /// </summary>
    public IList<EditResultItem> DeleteResults { get; private set; }

    /// <summary>
    /// Returns the EditResults from the JSON.
    /// </summary>
    /// <param name="json"></param>
    /// <returns></returns>
    internal static EditResults FromString(string json)
    {
      // Throws if the JSON is not an object, because result would be null. A list whose key is
      // absent is left null rather than empty.
      JavaScriptSerializer ser = new JavaScriptSerializer();
      IDictionary<string, object> result = ser.DeserializeObject(json) as IDictionary<string, object>;

      EditResults er = new EditResults();
      if (result.ContainsKey("addResults"))
        er.AddResults = getEditResultItems(result["addResults"] as IEnumerable);

      if (result.ContainsKey("updateResults"))
        er.UpdateResults = getEditResultItems(result["updateResults"] as IEnumerable);

      if (result.ContainsKey("deleteResults"))
        er.DeleteResults = getEditResultItems(result["deleteResults"] as IEnumerable);      

      return er;
    }

    /// <summary>
    /// Entries that FromDictionary rejects are dropped, so the list can be shorter than the reply.
    /// A missing or non-list value gives null.
    /// </summary>
    private static IList<EditResultItem> getEditResultItems(IEnumerable items)
    {
      if (items != null)
      {
        IList<EditResultItem> l = new List<EditResultItem>();
        EditResultItem eri = null;
        foreach (IDictionary<string, object> dict in items)
        {
          eri = EditResultItem.FromDictionary(dict);
          if (eri != null)
            l.Add(eri);
        }
        return l;
      }
      return null;
    }

  }
}
