using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Mapping.Core;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using ESRI.ArcGIS.Mapping.SharePoint.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.SharePoint
{
    [Collection("farm")]
    public class LocationColumnTests
    {
        // The item form's field control of the location column, built from its rendering template, writes the
        // location the map widget left in its hidden fields back to the item: the column's JSON and the chosen
        // candidate's coordinates in ShapeX and ShapeY.
        [Fact]
        public void TheFormWritesTheChosenLocationBackToTheItem()
        {
            SPWeb web = TestSite.Create().RootWeb;
            SPList list = web.Lists[web.Lists.Add("Places", "", SPListTemplateType.GenericList)];
            list.Fields.Add(list.Fields.CreateNewField(SPConstants.LocationOnMapCustomFieldTypeName, "Location"));
            list.Fields.Add("ShapeX", SPFieldType.Number, false);
            list.Fields.Add("ShapeY", SPFieldType.Number, false);
            SPListItem item = list.Items.Add();
            item.Update();
            var form = new FormField { FieldName = "Location", List = list, Item = item, ControlMode = SPControlMode.Edit };
            new Page().Controls.Add(form);
            Reflect.Call(form, "EnsureChildControls");
            var control = (LocationOnMapCustomFieldWebControl)form.Controls[0];

            string value = JsonSerializer.Serialize(new LocationOnMapColumnValue { SelectedCandidate = new AddressCandidateExtension("380 New York St", new MapPoint(-117.19, 34.05), 100, null) });
            control.Value = value;
            ((HiddenField)control.TemplateContainer.FindControl("addressHiddenField")).Value = "{\"Street\":\"380 New York St\"}";
            // Unloaded without the form's Save, the item is left as it was.
            Reflect.Call(control, "OnUnload", EventArgs.Empty);
            Assert.Null(list.GetItemById(item.ID)["ShapeX"]);

            form.UpdateFieldValueInItem();
            Reflect.Call(control, "OnUnload", EventArgs.Empty);

            SPListItem saved = list.GetItemById(item.ID);
            Assert.Equal(value, saved["Location"]);
            Assert.Equal(-117.19, saved["ShapeX"]);
            Assert.Equal(34.05, saved["ShapeY"]);
        }
    }
}
