using System;
using System.Linq;
using ESRI.ArcGIS.Mapping.Core;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using ESRI.ArcGIS.Mapping.SharePoint.Core.Resources;
using ESRI.ArcGIS.Mapping.SharePoint.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Workflow;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.SharePoint
{
    [Collection("farm")]
    public class GeocodeWorkflowTests
    {
        // The locate workflow, started on an item through the workflow manager, keeps the candidate a user
        // picked, clearing the mark, with no locator request and no review task; an item whose locator cannot be
        // reached faults, and the fault handler cancels the run and writes the error to the history list.
        [Fact]
        public void KeepsTheUsersPickAndLogsAFailedLocate()
        {
            SPSite site = TestSite.Create();
            site.Features.Add(TestSite.MapsFeature);
            SPWeb web = site.RootWeb;
            SPList list = web.Lists[web.Lists.Add("Offices", "", SPListTemplateType.GenericList)];
            list.Fields.Add("Street", SPFieldType.Text, false);
            list.Fields.Add("ShapeX", SPFieldType.Number, false);
            list.Fields.Add("ShapeY", SPFieldType.Number, false);
            var configuration = new LocationFieldConfiguration { LocatorInfo = new LocatorInfo { Url = "http://localhost:1/arcgis/rest/services/World/GeocodeServer" } };
            configuration.AddressFieldsMapping.Add("Address", "Street");
            // As the locate wizard does on a list without a location column: the new column is added, then configured.
            var location = (LocationOnMapCustomField)list.Fields.CreateNewField(SPConstants.LocationOnMapCustomFieldTypeName, ListConstants.LocationOnMapDisplayName);
            list.Fields.Add(location);
            location.SetConfiguration(JsonSerializer.Serialize(configuration));
            location.Update();
            // The configuration is that column's alone: a location column added next gets none.
            SPList other = web.Lists[web.Lists.Add("Others", "", SPListTemplateType.GenericList)];
            other.Fields.Add(other.Fields.CreateNewField(SPConstants.LocationOnMapCustomFieldTypeName, "Location"));
            Assert.Null(((LocationOnMapCustomField)other.Fields.GetField("Location")).GetFieldAttribute("LocationFieldConfiguration"));
            SPWorkflowAssociation association = SPWorkflowAssociation.CreateListAssociation(web.WorkflowTemplates[new Guid("a6ef3fb1-0d21-414b-8a46-b01d484d8e10")],
                "EsriLocateWorkflow", web.Lists["Tasks"], web.Lists["Workflow History"]);
            association.AssociationData = JsonSerializer.Serialize(new GeocodeWorkflowAssociationData { CreateTaskToReviewAddressMatchCandidates = true });
            list.WorkflowAssociations.Add(association);

            SPListItem picked = list.Items.Add();
            picked["Street"] = "380 New York St";
            picked["ShapeX"] = -117.19;
            picked["ShapeY"] = 34.05;
            picked[location.Id] = JsonSerializer.Serialize(new LocationOnMapColumnValue { LastGeocodedAddress = "380 New York St", HasSelectionBeenMade = true });
            picked.Update();
            SPWorkflow run = site.WorkflowManager.StartWorkflow(picked, association, association.AssociationData, false);

            Assert.Equal(SPWorkflowState.Completed, run.InternalState);
            Assert.False(JsonSerializer.Deserialize<LocationOnMapColumnValue>((string)picked[location.Id]).HasSelectionBeenMade);

            SPListItem unreachable = list.Items.Add();
            unreachable["Street"] = "1 Main St";
            unreachable.Update();
            run = site.WorkflowManager.StartWorkflow(unreachable, association, association.AssociationData, false);

            Assert.Equal(SPWorkflowState.Cancelled, run.InternalState);
            SPListItem error = web.Lists["Workflow History"].Items.Cast<SPListItem>().Single();
            Assert.Equal((int)SPWorkflowHistoryEventType.WorkflowError, error["Event"]);
            Assert.StartsWith(Strings.MsgGeocodeWorkFlowYourWorkFlowFailed, (string)error["Description"]);
            Assert.Equal(0, web.Lists["Tasks"].ItemCount);
        }
    }
}
