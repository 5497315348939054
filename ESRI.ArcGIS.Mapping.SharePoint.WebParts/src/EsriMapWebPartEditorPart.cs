using System;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.WebControls;

namespace ESRI.ArcGIS.Mapping.SharePoint.WebParts
{
    public class EsriMapWebPartEditorPart : EditorPart
    {
        private HiddenField _configuration;

        public EsriMapWebPartEditorPart(String webPartID)
        {
            // Use the id of the current WebPart 
            // to create an unique id for this EditorPart
            this.ID = string.Format("{0}_EsriMapToolPart", webPartID);

            // Disable the minimize/close verbs
            this.ChromeType = PartChromeType.None;
        }

        protected override void CreateChildControls()
        {
            
            this.Controls.Clear();

            _configuration = new HiddenField();

            // The fixed ID keeps the posted value bound to this field across postbacks.
            _configuration.ID = "Configuration";

            this.Controls.Add(_configuration);

            this.SyncChanges();


        }

        bool IsAsyncPostBack
        {
            get
            {
                ScriptManager sm = ScriptManager.GetCurrent(this.Page);
                return sm != null && sm.IsInAsyncPostBack;
            }
        }
        /// <summary>
        /// Applies WebPart properties to the controls.
        /// </summary>
        public override void SyncChanges()
        {
            this.EnsureChildControls();

            IEsriMapWebPart wp = WebPartToEdit as IEsriMapWebPart;

            // Shared scope edits the shared configuration. In user scope the personal copy is
            // shown only when it is longer than 2 characters, so an empty value such as "{}" falls
            // back to shared.
            if (WebPartManager.Personalization.Scope == PersonalizationScope.Shared)
            {
                _configuration.Value = wp.Configuration;
            }
            else
            {
                if (wp.Configuration_User != null && wp.Configuration_User.Length > 2)
                {
                    _configuration.Value = wp.Configuration_User;
                }
                else
                {
                    _configuration.Value = wp.Configuration;
                }
            }
        }

        /// <summary>
        /// Applies any changes made in the editor controls 
        /// to the EsriMapWebPart instance's properties.
        /// </summary>
        /// <returns>true if the changes are successfully applied to the WebPart it edits</returns>
        public override bool ApplyChanges()
        {
            this.EnsureChildControls();

            IEsriMapWebPart esriMapWebPart = WebPartToEdit as IEsriMapWebPart;


            // A user-scope value of 2 characters or fewer is not saved, so the personal
            // configuration is left as it was.
            if (WebPartManager.Personalization.Scope == PersonalizationScope.Shared)
            {
                esriMapWebPart.Configuration = _configuration.Value;
            }
            else
            {
                if (_configuration.Value != null && _configuration.Value.Length > 2)
                {
                    esriMapWebPart.Configuration_User = _configuration.Value;
                }
            }

            return true;
        }
    }
}
