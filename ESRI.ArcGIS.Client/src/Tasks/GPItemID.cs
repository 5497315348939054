/*
 * Carries a named parameter holding one item ID string, which ToJson writes as a single-key itemID
 * JSON object.
 */
using ESRI.ArcGIS.Client.Tasks.Utils;

namespace ESRI.ArcGIS.Client.Tasks
{
  public class GPItemID : GPParameter
  {
    public GPItemID(string name, string itemID) : base (name)
    {
      this.ItemID = itemID;
    }

    public string ItemID { get; set; }


    internal override string ToJson()
    {
      return string.Format("{{\"itemID\":\"{0}\"}}", this.ItemID);
    }

  }
}
