using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Mapping.Core;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.BusinessData.Infrastructure;

namespace ESRI.ArcGIS.Mapping.SharePoint.WebParts
{
    /// <summary>
    /// Joins a connected list to the external content type of its table: the external data column,
    /// and the list's items for the table's rows.
    /// </summary>
    public class BdcConnectListHelper
    {
        private readonly IEntity entity;

        public BdcConnectListHelper(IEntity entity)
        {
            this.entity = entity;
        }

        /// <summary>
        /// Adds the external data column: a BusinessData field naming the entity and its system
        /// instance. Its hidden related field holds each item's encoded identity.
        /// </summary>
        public void addExternalDataColumn(SPList list, string fieldName)
        {
            list.Fields.AddFieldAsXml(new XElement("Field", new XAttribute("Type", SPConstants.BCSEXternalColumnTypeAsString),
                new XAttribute("Name", fieldName), new XAttribute("DisplayName", fieldName),
                new XAttribute("EntityNamespace", entity.Namespace), new XAttribute("EntityName", entity.Name),
                new XAttribute("SystemInstance", SystemInstance().Name)).ToString());
            list.Update();
        }

        /// <summary>
        /// Adds an item for each row the list does not hold yet: its title is the row's identity,
        /// its external column refers to the row, and its location is the row's, as ShapeX and ShapeY
        /// or as the Shape JSON, after the list's geometry pattern.
        /// </summary>
        public void populateExternalDataColumn(SPList list)
        {
            var column = (SPBusinessDataField)list.Fields[(string)list.GetRootFolderProperty(SPConstants.ExternalDataFieldName)];
            bool isShapeXY = Convert.ToInt32(list.GetRootFolderProperty(SPConstants.ExternalGeometryPattern)) == (int)BdcGeometryPattern.XY;
            var held = new HashSet<string>(list.Items.Cast<SPListItem>().Select(i => i[column.RelatedField] as string));
            using (IEntityInstanceEnumerator rows = entity.FindFiltered(entity.GetDefaultFinderFilters(), SystemInstance()))
            {
                while (rows.MoveNext())
                {
                    object[] identity = rows.Current.GetIdentity().GetIdentifierValues();
                    string encodedId = EntityInstanceIdEncoder.EncodeEntityInstanceId(identity);
                    if (!held.Add(encodedId))
                        continue;
                    SPListItem item = list.Items.Add();
                    string title = Convert.ToString(identity[0], CultureInfo.InvariantCulture);
                    item[ListConstants.Title] = title;
                    item[column.InternalName] = title;
                    item[column.RelatedField] = encodedId;
                    if (isShapeXY)
                    {
                        item[SPConstants.ShapeX] = rows.Current[SPConstants.BCSShapeX];
                        item[SPConstants.ShapeY] = rows.Current[SPConstants.BCSShapeY];
                    }
                    else
                    {
                        item[SPConstants.ShapeColumn] = ToJson(rows.Current[SPConstants.BCSShapeColumn] as string);
                    }
                    item.Update();
                }
            }
        }

        private ILobSystemInstance SystemInstance()
        {
            return entity.GetLobSystem().GetLobSystemInstances().Values.First();
        }

        /// <summary>
        /// The JSON of a geometry given as "SRID=n;" and its well-known text: a point, line string or
        /// polygon, single or multi; null for none or another type. Rings get the JSON's orientation:
        /// the first ring of a polygon clockwise, its holes counterclockwise.
        /// </summary>
        internal static string ToJson(string shape)
        {
            if (string.IsNullOrEmpty(shape) || shape.EndsWith("EMPTY", StringComparison.Ordinal))
                return null;
            int separator = shape.IndexOf(';');
            var sref = new SpatialReference(int.Parse(shape.Substring("SRID=".Length, separator - "SRID=".Length), CultureInfo.InvariantCulture));
            string wkt = shape.Substring(separator + 1);
            string type = wkt.Substring(0, wkt.IndexOf('(')).Trim().ToUpperInvariant();
            var parts = new List<PointCollection>();
            var outer = new List<bool>();
            foreach (Match part in Regex.Matches(wkt, @"\(([^()]*)\)"))
            {
                parts.Add(new PointCollection(part.Groups[1].Value.Split(',').Select(p => p.Trim().Split(' '))
                    .Select(c => new MapPoint(double.Parse(c[0], CultureInfo.InvariantCulture), double.Parse(c[1], CultureInfo.InvariantCulture)))));
                outer.Add(wkt.Substring(0, part.Index).TrimEnd().EndsWith("(", StringComparison.Ordinal));
            }
            Geometry geometry;
            if (type == "POINT")
                geometry = new MapPoint(parts[0][0].X, parts[0][0].Y, sref);
            else if (type == "MULTIPOINT")
                geometry = new MultiPoint(new PointCollection(parts.SelectMany(p => p)), sref);
            else if (type.EndsWith("LINESTRING", StringComparison.Ordinal))
            {
                var polyline = new Polyline { SpatialReference = sref };
                parts.ForEach(polyline.Paths.Add);
                geometry = polyline;
            }
            else if (type.EndsWith("POLYGON", StringComparison.Ordinal))
            {
                var polygon = new Polygon { SpatialReference = sref };
                for (int i = 0; i < parts.Count; i++)
                    polygon.Rings.Add(IsClockwise(parts[i]) == outer[i] ? parts[i] : parts[i].Reverse());
                geometry = polygon;
            }
            else
                return null;
            return JavaScriptGeometrySerializer.Serialize(geometry);
        }

        private static bool IsClockwise(PointCollection ring)
        {
            double sum = 0;
            for (int i = 1; i < ring.Count; i++)
                sum += (ring[i].X - ring[i - 1].X) * (ring[i].Y + ring[i - 1].Y);
            return sum > 0;
        }
    }
}
