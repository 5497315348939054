using System;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Mapping.Core;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.BusinessData.Infrastructure;
using Microsoft.SharePoint.BusinessData.SharedService;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// Runs on the items of a connected list, which BCSWorkflowHelper registers it on. The locate
    /// code leaves connected lists to it: an item's location is written to its row of the external
    /// table, and the item is geo-enriched when the list has enrichment parameters.
    /// </summary>
    public class BCSListItemEventReceiver : SPItemEventReceiver
    {
        /// <summary>
        /// An item the list gets from a row holds the row's location already: it is only enriched.
        /// </summary>
        public override void ItemAdded(SPItemEventProperties properties)
        {
            Enrich(properties.ListItem);
        }

        public override void ItemUpdated(SPItemEventProperties properties)
        {
            WriteLocationToRow(properties.ListItem);
            Enrich(properties.ListItem);
        }

        private static bool IsShapeXY(SPList list)
        {
            return Convert.ToInt32(list.GetRootFolderProperty(SPConstants.ExternalGeometryPattern)) == (int)BdcGeometryPattern.XY;
        }

        /// <summary>
        /// The item's location: its ShapeX and ShapeY in WGS 84, or its Shape JSON; null when unset.
        /// </summary>
        private static Geometry Location(SPListItem item)
        {
            if (IsShapeXY(item.ParentList))
            {
                object x = item[SPConstants.ShapeX], y = item[SPConstants.ShapeY];
                return x == null || y == null ? null : new MapPoint(Convert.ToDouble(x), Convert.ToDouble(y), SPConstants.GCSSpatialReference);
            }
            string shape = item[SPConstants.ShapeColumn] as string;
            return string.IsNullOrEmpty(shape) ? null : JavaScriptGeometrySerializer.Deserialize(shape);
        }

        /// <summary>
        /// A point goes to the row's BCSShapeX and BCSShapeY, which the external content type's
        /// updater stores in the table's geometry column; shapes are only read from the table. An
        /// item added in the list itself has no row.
        /// </summary>
        private static void WriteLocationToRow(SPListItem item)
        {
            SPList list = item.ParentList;
            string columnName = list.GetRootFolderProperty(SPConstants.ExternalDataFieldName) as string;
            MapPoint point = Location(item) as MapPoint;
            if (columnName == null || point == null || !IsShapeXY(list))
                return;
            var column = (SPBusinessDataField)list.Fields[columnName];
            string encodedId = item[column.RelatedField] as string;
            if (string.IsNullOrEmpty(encodedId))
                return;
            BdcService service = SPFarm.Local.Services.GetValue<BdcService>(string.Empty);
            IEntity entity = service.GetDatabaseBackedMetadataCatalog(SPServiceContext.GetContext(list.ParentWeb.Site)).GetEntity(column.EntityNamespace, column.EntityName);
            IEntityInstance row = entity.FindSpecific(new Identity(EntityInstanceIdEncoder.DecodeEntityInstanceId(encodedId)),
                entity.GetLobSystem().GetLobSystemInstances()[column.SystemInstanceName]);
            row[SPConstants.BCSShapeX] = point.X;
            row[SPConstants.BCSShapeY] = point.Y;
            row.Update();
        }

        private void Enrich(SPListItem item)
        {
            Geometry location = Location(item);
            if (location == null || item.ParentList.GetRootFolderProperty(SPConstants.DataEnrichParameter) == null)
                return;
            // The enriched values are saved with an update that must not run this receiver again.
            EventFiringEnabled = false;
            try
            {
                GeoEnrichmentSharePointHelper.EnrichDataWithGeometry(item, location);
            }
            finally
            {
                EventFiringEnabled = true;
            }
        }
    }
}
