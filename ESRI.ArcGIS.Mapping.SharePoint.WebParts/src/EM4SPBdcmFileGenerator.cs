/*
 * Builds the BDC model as XML text in one GenerateSchema call, from properties the caller sets
 * beforehand. GenerateSchema brackets the table, geometry and identity names. It then writes three
 * SQL commands: a list read, the same read filtered by @Id, and an update of the non-identity
 * fields plus, for the XY pattern, the point. It lays out type descriptors in the same order as
 * the selected columns. Descriptor, Record, Parameter and Method are small builders that it nests
 * into the Model, LobSystem and Entity elements. Nothing is cached, so each call reflects the
 * current property values.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Xml.Linq;
using ESRI.ArcGIS.Mapping.SharePoint.Core;

namespace ESRI.ArcGIS.Mapping.SharePoint.WebParts
{
    /// <summary>
    /// Writes the Business Data Connectivity model (.bdcm) of the external content type that
    /// connects a SQL Server table: one database system instance with the table's connection, and
    /// one entity with the table's fields and its location, read by a finder and a specific finder
    /// and written by an updater.
    /// </summary>
    public class EM4SPBdcmFileGenerator
    {
        /// <summary>
        /// Every element is created in this namespace, so the serialized model declares it once on
        /// the root Model element and its descendants inherit it.
        /// </summary>
        private static readonly XNamespace Bdc = "http://schemas.microsoft.com/windows/2007/BusinessDataCatalog";

        /// <summary>
        /// The entity's version; null gives 1.0.0.0.
        /// </summary>
        public string Version { get; set; }
        public string EntityName { get; set; }
        public string NameSpace { get; set; }
        public string DatabaseConnectionString { get; set; }
        /// <summary>
        /// May be dotted; each part is bracketed on its own, so dbo.Parcels becomes
        /// [dbo].[Parcels].
        /// </summary>
        public string DatabaseTableName { get; set; }
        public string GeometryColumnName { get; set; }

        /// <summary>
        /// The table's fields that the entity carries, spatial fields left out.
        /// </summary>
        public List<BDCDbField> FieldInfos { get; set; }
        /// <summary>
        /// Matched to FieldInfos by name: a field of the same name is left out of the field list,
        /// so the identity column is selected once, first, and never appears in the update's SET
        /// list.
        /// </summary>
        public BDCDbField IdentityField { get; set; }

        /// <summary>
        /// The full name of the geometry column's type: SqlGeometry or SqlGeography.
        /// </summary>
        public string NativeSpatialType { get; set; }

        /// <summary>
        /// XY gives the entity the point's coordinates as BCSShapeX and BCSShapeY, which the
        /// updater writes back; Shape gives it the geometry as "SRID=n;" and its well-known text,
        /// BCSShapeColumn, which is only read.
        /// </summary>
        public BdcGeometryPattern GeometryPattern { get; set; }

        /// <summary>
        /// Kept as a property of the entity.
        /// </summary>
        public string GeometryServiceUrl { get; set; }

        /// <summary>
        /// DatabaseTableName, GeometryColumnName, IdentityField, FieldInfos, EntityName and
        /// NameSpace must be set: a null name fails when it is split or bracketed, and XAttribute
        /// rejects a null value.
        /// </summary>
        public string GenerateSchema()
        {
            string table = string.Join(".", DatabaseTableName.Split('.').Select(Quote));
            string geometry = Quote(GeometryColumnName);
            string id = Quote(IdentityField.BdcDbFieldName);
            // With FieldInfos Id, Name, Area and identity Id, this leaves Name and Area at
            // positions 0 and 1; those positions become the @p0 and @p1 parameters below.
            List<BDCDbField> fields = FieldInfos.Where(f => f.BdcDbFieldName != IdentityField.BdcDbFieldName).ToList();
            bool geography = NativeSpatialType == SPConstants.SQLServerGeographyTypeFullName;

            // The location as the entity reads it, and as the updater writes it.
            var location = new List<BDCDbField>();
            // update stays null for the Shape pattern, and that null later keeps the location out
            // of both the SET list and the updater's parameters.
            string select, update = null;
            if (GeometryPattern == BdcGeometryPattern.XY)
            {
                location.Add(new BDCDbField { BdcDbFieldName = SPConstants.BCSShapeX, BdcDbFieldType = "System.Double" });
                location.Add(new BDCDbField { BdcDbFieldName = SPConstants.BCSShapeY, BdcDbFieldType = "System.Double" });
                // Geography points expose Long and Lat, geometry points STX and STY; the aliases
                // give both the same column names.
                select = geography ? string.Format("{0}.Long AS [BCSShapeX], {0}.Lat AS [BCSShapeY]", geometry)
                    : string.Format("{0}.STX AS [BCSShapeX], {0}.STY AS [BCSShapeY]", geometry);
                // Geography points take latitude first; a geometry point keeps the column's SRID.
                update = geography ? string.Format("{0} = geography::Point(@BCSShapeY, @BCSShapeX, 4326)", geometry)
                    : string.Format("{0} = geometry::Point(@BCSShapeX, @BCSShapeY, ISNULL({0}.STSrid, 0))", geometry);
            }
            else
            {
                location.Add(new BDCDbField { BdcDbFieldName = SPConstants.BCSShapeColumn, BdcDbFieldType = "System.String" });
                // A column holding POINT (1 2) with SRID 4326 yields SRID=4326;POINT (1 2);
                // varchar(11) fits any int SRID, the longest being -2147483648.
                select = string.Format("'SRID=' + CAST({0}.STSrid AS varchar(11)) + ';' + {0}.STAsText() AS [BCSShapeColumn]", geometry);
            }

            // Columns come as identity, fields, location, for example [Id], [Name], [Area],
            // [Shape].STX AS [BCSShapeX], [Shape].STY AS [BCSShapeY].
            string columns = string.Join(", ", new[] { id }.Concat(fields.Select(f => Quote(f.BdcDbFieldName))).Concat(new[] { select }));
            string readList = string.Format("SELECT {0} FROM {1}", columns, table);
            string readItem = string.Format("{0} WHERE {1} = @Id", readList, id);
            // Each field is written from the parameter of its position.
            var sets = fields.Select((f, i) => string.Format("{0} = @p{1}", Quote(f.BdcDbFieldName), i)).ToList();
            if (update != null)
                sets.Add(update);
            // With the example fields and a geometry column: UPDATE [dbo].[Parcels] SET [Name] =
            // @p0, [Area] = @p1, [Shape] = geometry::Point(@BCSShapeX, @BCSShapeY,
            // ISNULL([Shape].STSrid, 0)) WHERE [Id] = @Id.
            string updateItem = string.Format("UPDATE {0} SET {1} WHERE {2} = @Id", table, string.Join(", ", sets), id);

            // Both finders describe their rows with this one list, so it keeps the column order of
            // the SELECT above.
            List<BDCDbField> record = new[] { IdentityField }.Concat(fields).Concat(location).ToList();
            // This element goes to ReadItem and to the updater; LINQ to XML copies an element that
            // already has a parent when it is added again, so each method holds its own @Id
            // parameter. Built unwritten, its descriptor carries IdentifierName.
            var identifierParameter = Parameter("In", "@Id", Descriptor(IdentityField));
            var updaterParameters = new List<XElement> { identifierParameter };
            // The index walks the same fields list as the SET list, so @p0 here is the parameter
            // the SQL assigns to the first field.
            updaterParameters.AddRange(fields.Select((f, i) => Parameter("In", "@p" + i, Descriptor(f, true))));
            if (update != null)
                updaterParameters.AddRange(location.Select(f => Parameter("In", "@" + f.BdcDbFieldName, Descriptor(f, true))));

            var connection = new SqlConnectionStringBuilder(DatabaseConnectionString);
            // PassThrough is chosen when the string sets Integrated Security to true,
            // RdbCredentials otherwise.
            var instanceProperties = new List<XElement>
            {
                Property("AuthenticationMode", connection.IntegratedSecurity ? "PassThrough" : "RdbCredentials"),
                Property("DatabaseAccessProvider", "SqlServer")
            };
            // Keys holds every keyword the builder knows, but ShouldSerialize is true only for
            // those the string set, so Data Source=srv;Initial Catalog=gis gives just
            // RdbConnection Data Source and RdbConnection Initial Catalog.
            foreach (string key in connection.Keys)
            {
                if (connection.ShouldSerialize(key))
                    instanceProperties.Add(Property("RdbConnection " + key, connection[key].ToString()));
            }

            string systemName = EntityName + "System";
            // The LobSystem and its single instance share systemName; Version and
            // GeometryServiceUrl are the only values given fallbacks, every other one goes in as
            // set.
            var model = new XElement(Bdc + "Model", new XAttribute("Name", EntityName),
                new XElement(Bdc + "LobSystems",
                    new XElement(Bdc + "LobSystem", new XAttribute("Name", systemName), new XAttribute("Type", "Database"),
                        new XElement(Bdc + "LobSystemInstances",
                            new XElement(Bdc + "LobSystemInstance", new XAttribute("Name", systemName),
                                new XElement(Bdc + "Properties", instanceProperties))),
                        new XElement(Bdc + "Entities",
                            new XElement(Bdc + "Entity", new XAttribute("Namespace", NameSpace), new XAttribute("Name", EntityName),
                                new XAttribute("Version", Version ?? "1.0.0.0"),
                                new XElement(Bdc + "Properties",
                                    Property("Title", EntityName),
                                    Property("GeometryServiceUrl", GeometryServiceUrl ?? string.Empty)),
                                new XElement(Bdc + "Identifiers",
                                    new XElement(Bdc + "Identifier", new XAttribute("Name", IdentityField.BdcDbFieldName), new XAttribute("TypeName", IdentityField.BdcDbFieldType))),
                                new XElement(Bdc + "Methods",
                                    Method("ReadList", "Finder", readList, new XElement[0],
                                        Parameter("Return", "Records", new XElement(Bdc + "TypeDescriptor", new XAttribute("TypeName", "System.Data.IDataReader, System.Data, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"),
                                            new XAttribute("IsCollection", "true"), new XAttribute("Name", "Records"),
                                            new XElement(Bdc + "TypeDescriptors", Record(record))))),
                                    Method("ReadItem", "SpecificFinder", readItem, new[] { identifierParameter },
                                        Parameter("Return", "Record", new XElement(Bdc + "TypeDescriptor", new XAttribute("TypeName", "System.Data.IDataReader, System.Data, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"),
                                            new XAttribute("IsCollection", "true"), new XAttribute("Name", "Record"),
                                            new XElement(Bdc + "TypeDescriptors", Record(record))))),
                                    Method("Update", "Updater", updateItem, updaterParameters.ToArray(), null)))))));
            return new XDocument(new XDeclaration("1.0", "utf-8", null), model).ToString();
        }

        /// <summary>
        /// A name as a bracketed SQL identifier: "a]b" gives "[a]]b]".
        /// </summary>
        private static string Quote(string name)
        {
            return "[" + name.Replace("]", "]]") + "]";
        }

        private static XElement Property(string name, string value)
        {
            return new XElement(Bdc + "Property", new XAttribute("Name", name), new XAttribute("Type", "System.String"), value);
        }

        /// <summary>
        /// The descriptor of a field: one the updater writes is marked so, and the identity field's
        /// names the identifier it holds.
        /// </summary>
        private XElement Descriptor(BDCDbField field, bool written = false)
        {
            var descriptor = new XElement(Bdc + "TypeDescriptor", new XAttribute("TypeName", field.BdcDbFieldType), new XAttribute("Name", field.BdcDbFieldName));
            // written wins: an updater parameter gets UpdaterField even for a field named like the
            // identity, and only unwritten descriptors, as in records and @Id, can get
            // IdentifierName.
            if (written)
                descriptor.Add(new XAttribute("UpdaterField", "true"));
            else if (field.BdcDbFieldName == IdentityField.BdcDbFieldName)
                descriptor.Add(new XAttribute("IdentifierName", field.BdcDbFieldName));
            return descriptor;
        }

        /// <summary>
        /// One IDataRecord descriptor named after the entity, holding one unwritten descriptor per
        /// field in list order; each finder nests it inside its IDataReader collection.
        /// </summary>
        private XElement Record(List<BDCDbField> fields)
        {
            return new XElement(Bdc + "TypeDescriptor", new XAttribute("TypeName", "System.Data.IDataRecord, System.Data, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"),
                new XAttribute("Name", EntityName), new XElement(Bdc + "TypeDescriptors", fields.Select(f => Descriptor(f))));
        }

        private static XElement Parameter(string direction, string name, XElement descriptor)
        {
            return new XElement(Bdc + "Parameter", new XAttribute("Direction", direction), new XAttribute("Name", name), descriptor);
        }

        private static XElement Method(string name, string type, string commandText, XElement[] inputs, XElement result)
        {
            // The updater passes a null result, which XElement skips as content, so its Parameters
            // hold the inputs only.
            var parameters = new XElement(Bdc + "Parameters", inputs, result);
            var instance = new XElement(Bdc + "MethodInstance", new XAttribute("Type", type), new XAttribute("Name", name), new XAttribute("Default", "true"));
            // Both attributes take the return parameter's name, Records or Record, which is also
            // the name of the collection descriptor it holds.
            if (result != null)
                instance.Add(new XAttribute("ReturnParameterName", result.Attribute("Name").Value), new XAttribute("ReturnTypeDescriptorPath", result.Attribute("Name").Value));
            return new XElement(Bdc + "Method", new XAttribute("Name", name),
                new XElement(Bdc + "Properties", Property("RdbCommandText", commandText), Property("RdbCommandType", "Text")),
                parameters, new XElement(Bdc + "MethodInstances", instance));
        }
    }
}
