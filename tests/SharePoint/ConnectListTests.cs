/*
 * Tests a list linked to a database table. The first test generates a model for the table, imports
 * it into the farm's BDC service and checks the generated update command. It then gives a list an
 * external column bound to the entity and saves two items under the item-updated receiver. The
 * second test registers a list-deleted receiver and two timer jobs that share one name in two
 * sites, then checks which job survives the deletion.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using ESRI.ArcGIS.Mapping.SharePoint.WebParts;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.BusinessData.Infrastructure;
using Microsoft.SharePoint.BusinessData.Parser;
using Microsoft.SharePoint.BusinessData.SharedService;
using Xunit;

namespace ESRI.ArcGIS.Mapping.Tests.SharePoint
{
    [Collection("farm")]
    public class ConnectListTests
    {
        // The model written for a table is imported by the BCS service; its updater writes the fields and the
        // point (latitude first) to the row the identity names. The list's external column names the imported
        // entity, and the item receiver writes a located item to its row through it (no SQL Server here: the
        // runtime's connection fails), while an item the list alone holds is saved without it.
        [Fact]
        public void TheGeneratedModelConnectsTheListItemsToTheirRows()
        {
            // The identity field is also the first of FieldInfos; the expected command leaves it
            // out of SET and uses it only in the WHERE clause.
            var id = new BDCDbField { BdcDbFieldName = "StoreId", BdcDbFieldType = "System.Int32" };
            // Port 1 and a one-second timeout make the later row update fail quickly with a
            // SqlException; a fresh Guid in the entity name means each run imports a new entity.
            var generator = new EM4SPBdcmFileGenerator
            {
                EntityName = "Stores" + Guid.NewGuid().ToString("N"),
                NameSpace = SPConstants.DefualtEM4SPBdcNameSpace,
                DatabaseConnectionString = "Data Source=localhost,1;Initial Catalog=Gis;User ID=gis;Password=gis;Connect Timeout=1",
                DatabaseTableName = "dbo.Stores",
                GeometryColumnName = "EsriShape",
                FieldInfos = new List<BDCDbField> { id, new BDCDbField { BdcDbFieldName = "Street", BdcDbFieldType = "System.String" } },
                IdentityField = id,
                NativeSpatialType = SPConstants.SQLServerGeographyTypeFullName,
                GeometryPattern = BdcGeometryPattern.XY
            };
            string model = generator.GenerateSchema();
            // The farm's BDC service is looked up under the empty name.
            BdcService bdc = SPFarm.Local.Services.GetValue<BdcService>(string.Empty);
            string[] errors;
            // The errors array is not asserted on; the entity lookup that follows is what depends
            // on the import having worked.
            bdc.GetAdministrationMetadataCatalog(null).ImportPackage(model, out errors, PackageContents.Model | PackageContents.Properties);
            IEntity entity = bdc.GetDatabaseBackedMetadataCatalog(null).GetEntity(SPConstants.DefualtEM4SPBdcNameSpace, generator.EntityName);

            // For the XY pattern the shape is written from @BCSShapeY, then @BCSShapeX, with 4326;
            // Street is @p0, and the row is chosen by StoreId = @Id.
            Assert.Equal("UPDATE [dbo].[Stores] SET [Street] = @p0, [EsriShape] = geography::Point(@BCSShapeY, @BCSShapeX, 4326) WHERE [StoreId] = @Id",
                XDocument.Parse(model).Descendants().Single(e => e.Name.LocalName == "Method" && (string)e.Attribute("Name") == "Update")
                    .Descendants().Single(e => (string)e.Attribute("Name") == "RdbCommandText").Value);

            SPWeb web = TestSite.Create().RootWeb;
            SPList list = web.Lists[web.Lists.Add("Stores", "", SPListTemplateType.GenericList)];
            list.Fields.Add("ShapeX", SPFieldType.Number, false);
            list.Fields.Add("ShapeY", SPFieldType.Number, false);
            // These root-folder properties name the external column and the geometry pattern for
            // the list; they are set before any item is saved.
            list.RootFolder.Properties[SPConstants.ExternalDataFieldName] = "ExtCol";
            list.RootFolder.Properties[SPConstants.ExternalGeometryPattern] = (int)BdcGeometryPattern.XY;
            list.AddEventReceiver(typeof(BCSListItemEventReceiver).Assembly.FullName, typeof(BCSListItemEventReceiver).FullName, 1021, SPEventReceiverType.ItemUpdated, SPEventHostType.ListItem);
            // Adds the external data column bound to the imported entity, whose name is checked
            // next.
            new BdcConnectListHelper(entity).addExternalDataColumn(list, "ExtCol");
            var column = (SPBusinessDataField)list.Fields["ExtCol"];
            Assert.Equal(generator.EntityName, column.EntityName);

            // Each item is saved once before its coordinates are set, so the coordinates arrive
            // through an update, the only event type registered here.
            SPListItem own = list.Items.Add();
            own.Update();
            own["ShapeX"] = -117.19;
            own["ShapeY"] = 34.05;
            own.Update();
            SPListItem row = list.Items.Add();
            // The related field holds the encoded entity id, here the identity 7, which names the
            // row the updater writes.
            row[column.RelatedField] = EntityInstanceIdEncoder.EncodeEntityInstanceId(new object[] { 7 });
            row.Update();
            row["ShapeX"] = -117.19;
            row["ShapeY"] = 34.05;
            // Only this item carries an entity id, so only its coordinate update reaches the
            // database and fails there.
            Assert.Throws<SqlException>(() => row.Update());
        }

        // Deleting a connected list removes its hourly job, and not the job of a list of that name in another site.
        [Fact]
        public void DeletingTheListRemovesItsTimerJobOnly()
        {
            // A fresh name per run keeps these jobs apart from other jobs in the same web
            // application.
            string name = "Stores" + Guid.NewGuid().ToString("N");
            SPSite site = TestSite.Create();
            SPList list = site.RootWeb.Lists[site.RootWeb.Lists.Add(name, "", SPListTemplateType.GenericList)];
            list.AddEventReceiver(typeof(BCSListEventReceiver).Assembly.FullName, typeof(BCSListEventReceiver).FullName, 1130, SPEventReceiverType.ListDeleted, SPEventHostType.List);
            // Update saves the job definition into the web application's job definitions.
            new BdcTimerJob(name, site.Url, site.RootWeb.ServerRelativeUrl, name, site.WebApplication).Update();
            SPSite other = TestSite.Create();
            new BdcTimerJob(name, other.Url, other.RootWeb.ServerRelativeUrl, name, other.WebApplication).Update();

            list.Delete();

            // Both jobs share the name, so their SiteUrl property tells them apart; the only job
            // left must be the other site's.
            Assert.Equal(new object[] { other.Url }, site.WebApplication.JobDefinitions.Where(j => j.Name == name).Select(j => j.Properties["SiteUrl"]));
        }
    }
}
