using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.WebControls;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using ESRI.ArcGIS.Mapping.Core;

namespace ESRI.ArcGIS.Mapping.SharePoint.WebParts
{
    [ToolboxItem(false)]
    public class MapWebPart : WebPart, IEsriMapWebPart
    {
        [Personalizable(PersonalizationScope.Shared), WebBrowsable(false)]
        public string Configuration { get; set; }

        [Personalizable(PersonalizationScope.User), WebBrowsable(false)]
        public string Configuration_User { get; set; }

        /// <summary>
        /// The web part's own editor part edits its configuration.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            return new EditorPartCollection(base.CreateEditorParts(), new EditorPart[] { new EsriMapWebPartEditorPart(ID) });
        }

		protected override void CreateChildControls()
        {
            // Silverlight functionality is no longer supported
            base.CreateChildControls();

            // Display the message that Silverlight is no longer supported
            Literal msgControl = new Literal();
            msgControl.Text = "This application cannot be rendered, as Silverlight is no longer supported in ArcGIS Maps for SharePoint.";

            // Removes whatever the base added so that only the notice is rendered.
            Controls.Clear(); 
			
            Controls.Add(msgControl);
        }
    }
}
