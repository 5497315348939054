/*
 * A token string with its expires value; toJson serializes both with JavaScriptSerializer under
 * their property names as they stand.
 */
using System.Web.Script.Serialization;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core.Portal
{
    public class TokenInfo
    {
        public string token { get; set; }
        public double expires { get; set; }
        public string toJson()
        {
            JavaScriptSerializer jss = new JavaScriptSerializer();
            return jss.Serialize(this);
        }
    }
}
