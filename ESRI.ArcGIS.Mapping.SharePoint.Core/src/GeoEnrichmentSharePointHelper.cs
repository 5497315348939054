/*
 * Geo-enriches SharePoint list items and stores the values in the item, and also in an external
 * SQL Server table when one is configured. EnrichDataWithGeometry reads the enrichment settings
 * saved as JSON on the list's root folder and calls GeoEnrich, which calls getSourceCountry when
 * no country is set. On token errors it retries once with a renewed token, then writes the
 * returned attributes to the table and to the item. AddColumnsToDatabaseTable and
 * AddColumnsToSharePointList create the target columns beforehand.
 * GeoEnrichmentHelper.LocationServer and Result are static, so every caller shares the last
 * endpoint set and the last result.
 */
using System;
using System.Collections.Generic;
using ESRI.ArcGIS.Client.Tasks;
using ESRI.ArcGIS.Client.Geometry;
using System.Data.SqlClient;
using ESRI.ArcGIS.Mapping.Core.GeoEnrich;
using System.Data.Common;
using Microsoft.SharePoint;
using System.Linq;
using Microsoft.SharePoint.BusinessData.Administration;
using Microsoft.SharePoint.Workflow;
using Microsoft.BusinessData.MetadataModel;
using System.Web.UI;
using ESRI.ArcGIS.Mapping.Core;
using ESRI.ArcGIS.Mapping.SharePoint.Core.Security;
using ESRI.ArcGIS.Mapping.SharePoint.Core.Resources;
using ESRI.ArcGIS.Mapping.PlaceNameLookup;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    public static class GeoEnrichmentSharePointHelper
    {
        private static String sourceCountry = "-";
        /// <summary>
        /// Holds the result of the most recent GeoEnrich call. It is assigned before the error
        /// check, so it also keeps a failed result, and every call overwrites it.
        /// </summary>
        public static GeoEnrichmentResult Result;
        /// <summary>
        /// Finds the source country by enriching a one-mile buffer around the center of the
        /// geometry's extent with the GlobalIntersect pack, then reading sourceCountry from the
        /// first returned feature. The geometry must not be null: the lines before the try
        /// dereference it, so that exception is not caught.
        /// </summary>
        private static String getSourceCountry( Geometry geometry,string GeoEnrichServerUrl,string token)
        {
            GeoEnrichmentParameters parameters = new GeoEnrichmentParameters();
            parameters.EnrichmentPacks.Add("GlobalIntersect");
            BufferedStudyArea studyArea = new BufferedStudyArea(1, BufferType.Distance,
                "esriMiles");
            parameters.StudyAreaOptions = studyArea;
            Feature[] features = new Feature[]
                              {   new Feature()
                                      {
                                          Geometry = geometry.Extent.GetCenter(),
                                          Attributes = new Dictionary<string, object>()
                                      }
                              };
            parameters.Features = features;
            // Input coordinates are taken as WGS84 (WKID 4326) when the geometry carries no
            // spatial reference.
            parameters.InSR = geometry.SpatialReference ?? new SpatialReference(4326);
            parameters.OutSR = new SpatialReference(4326);
            // Replaces the shared endpoint for every later GeoEnrichmentHelper call, not only for
            // this lookup.
            GeoEnrichmentHelper.LocationServer = new
                        LocationServer(GeoEnrichServerUrl, 50, 4);
            GeoEnrichmentResult result;
            try
            {
            result = GeoEnrichmentHelper.GeoEnrich(parameters,token);
            // An empty Features array, or a missing sourceCountry key, throws on indexing; the
            // catch below turns that into null as well.
            if (result.Error != null || result.Features == null || result.Features[0] == null)
            {
                return null;
            }

            // as string yields null when the attribute holds a value that is not a string.
            return result.Features[0].Attributes["sourceCountry"] as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds enrichment parameters from the saved settings, runs the enrichment and returns
        /// the parameters it sent rather than the result, which goes to the static Result field.
        /// features must be non-empty and have a geometry on its first item; that geometry's
        /// spatial reference becomes InSR for all features. A service error is logged and thrown as
        /// a plain Exception carrying the error text.
        /// </summary>
        public static GeoEnrichmentParameters GeoEnrich(GeoEnrichmentParameterDataContract dataEnrichmentParameter, Feature[] features,String token)
        {
            GeoEnrichmentParameters enrichmentParameters = new GeoEnrichmentParameters();
            foreach (string pack in dataEnrichmentParameter.DataPacks)
            {
                enrichmentParameters.EnrichmentPacks.Add(pack);
            }
            // The buffer type comes from the unit text. A unit containing "DriveTime" gives a
            // drive-time area; any other unit, such as "esriMiles", gives a distance ring of the
            // given radii.
            BufferedStudyArea studyArea = new BufferedStudyArea(dataEnrichmentParameter.Radii,
                        (dataEnrichmentParameter.Unit.Contains("DriveTime")? BufferType.DriveTime:BufferType.Distance)
                        , dataEnrichmentParameter.Unit);

            
            enrichmentParameters.StudyAreaOptions = studyArea;
            enrichmentParameters.Features = features;
            enrichmentParameters.InSR = features[0].Geometry.SpatialReference;
            enrichmentParameters.OutSR = SPConstants.GCSSpatialReference;
            string country = dataEnrichmentParameter.SourceCountry;
            // A null SourceCountry triggers a lookup from the first feature's geometry. That
            // lookup also resets GeoEnrichmentHelper.LocationServer to the settings' server URL
            // and may itself return null.
            if (country == null)
            {
                country = getSourceCountry(features[0].Geometry, dataEnrichmentParameter.GeoEnrichServerUrl,token);

            }
            sourceCountry = country;
            var countryCode = new Dictionary<String, String> {{"sourceCountry", country}};
            // UseData carries the country as a one-entry JSON object keyed sourceCountry.
            enrichmentParameters.UseData = JsonSerializer.Serialize<Dictionary<String, String>>(countryCode);
            foreach (PackVariable variable in dataEnrichmentParameter.Variables)
            {
                // Only the variable Id is sent; the other two constructor arguments are null.
                enrichmentParameters.EnrichmentAttributes.Add(new EnrichmentAttribute(variable.Id,null,null));
            }
            GeoEnrichmentResult result = GeoEnrichmentHelper.GeoEnrich(enrichmentParameters,token);
            Result = result;
            if (result.Error != null)
            {
                var exception = new Exception(result.Error);
                Logger.LogError(exception, null);
                throw exception;
            }
            return enrichmentParameters;
         }


		/// <summary>
		/// Adds a nullable column for each enriched field name (the key) that is not yet in the
		/// table and is not rejected by FilerFields. The value is an Esri field type mapped to a
		/// SQL type, and unknown types fall back to float. Example:
		/// {"TOTPOP":"esriFieldTypeInteger"} on dbo.Stores runs alter table [dbo].[Stores] add
		/// [TOTPOP] int NULL. Existing columns are matched by exact name, so a second run with the
		/// same dictionary adds nothing.
		/// </summary>
		public static void AddColumnsToDatabaseTable(string connectionString, string tableName,Dictionary<string, string> enrichedColumns)
            {

                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    try
                    {
                        connection.Open();
                        List<BDCDbField> currentFileds = BdcDbHelper.getDbTableFields(connection, tableName);
                        // The server resolves and quotes the table name once, so an unknown table
                        // throws before any column is added.
                        string quotedTableName = QuoteTableName(connection, tableName);
                        foreach (KeyValuePair<string, string> enrichedColumn in enrichedColumns)
                        {
                            var fieldname = enrichedColumn.Key;
                                if (FilerFields(fieldname) && currentFileds.FirstOrDefault(item => item.BdcDbFieldName == fieldname)== null)
                                {
                                    string fieldType=string.Empty;
                                    switch (enrichedColumn.Value)
                                    {
                                        case "esriFieldTypeString":
                                            // String fields get a fixed width of 100 characters.
                                            fieldType="nvarchar(100)";
                                            break;
                                        case "esriFieldTypeDouble":
                                            fieldType="float";
                                            break;
                                        case "esriFieldTypeInteger":
                                            fieldType = "int";
                                            break;
                                        case "esriFieldTypeDate":
                                            fieldType = "date";
                                            break;
                                        default:
                                            fieldType = "float";
                                            break;
                                    }

                                    // Names are bracket-quoted because DDL cannot take them as
                                    // parameters; the type text comes only from the switch above.
                                    using (DbCommand alterTableCommand = new SqlCommand(string.Format("alter table {0} add {1} {2} NULL",quotedTableName,QuoteIdentifier(fieldname),fieldType)))
                                    {
                                        alterTableCommand.Connection = connection;
                                        alterTableCommand.ExecuteNonQuery();
                                    }

                                }
                            }

                    }
                    catch (Exception e)
                    {

                         throw e;
                    }
                }
            }

            /// <summary>
            /// Updates the one row where idColumnName equals key. For each enriched entry, the
            /// column named by the entry's value is set to the attribute stored under its key.
            /// Nothing runs when enrichedColumns is empty. Every key is read through the attributes
            /// indexer, so attributes must contain each one. Entries whose attribute is null are
            /// left out of the statement, and a null key is matched as an empty string.
            /// </summary>
            public static void UpdateRowInDb(string connectionstring, string tableName, IDictionary<string, object> attributes, string idColumnName, string key,Dictionary<string, string> enrichedColumns)
            {
                if (enrichedColumns.Count > 0)
                {
                    using (SqlConnection connection = new SqlConnection(connectionstring))
                    {
                        try
                        {
                            connection.Open();
                            SqlCommand command = null;
                            SqlParameter parameter = null;

                            command = new SqlCommand();
                            command.Connection = connection;
                            command.CommandText = string.Format("update {0} set ", QuoteTableName(connection, tableName));
                            foreach (var enrichedColumn in enrichedColumns)
                            {
                                if (attributes[enrichedColumn.Key] != null)
                                {
                                    var enrichedcolumnname=enrichedColumn.Value;
                                    parameter = new SqlParameter(RemoveUnregularChars(enrichedcolumnname), attributes[enrichedColumn.Key] ?? DBNull.Value);
                                    command.Parameters.Add(parameter);
                                    // Each value is bound as a parameter named from a hash of the
                                    // column name, so spaces or symbols in the name never reach
                                    // the parameter text. Example: {"TOTPOP_CY":"Total
                                    // Population"} appends [Total Population] = @Hash_ followed by
                                    // the absolute hash value and a comma.
                                    command.CommandText = command.CommandText + string.Format(" {0} = @{1},", QuoteIdentifier(enrichedcolumnname),RemoveUnregularChars(enrichedcolumnname));
                                }
                            }
                            // Drops the comma after the last assignment before the where clause is
                            // appended.
                            command.CommandText = command.CommandText.Substring(0, command.CommandText.Length - 1);
                            command.CommandText = command.CommandText + string.Format(" where {0}=@RowKey", QuoteIdentifier(idColumnName));
                            command.Parameters.Add(new SqlParameter("@RowKey", key ?? string.Empty));
                            command.ExecuteNonQuery();

                        }
                        catch (Exception e)
                        {
                            throw e;
                        }
                    }
                }
            }
            /// <summary>
            /// Wraps a name in brackets and doubles any closing bracket inside it, so a]b becomes
            /// [a]]b]. The whole text is one identifier, so a dotted name is not split.
            /// </summary>
            private static string QuoteIdentifier(string name)
            {
                return "[" + name.Replace("]", "]]") + "]";
            }

            /// <summary>
            /// Asks SQL Server to resolve the name through object_id and return it as
            /// [schema].[name], for example [dbo].[Stores]. For an unknown table both functions
            /// return NULL, which makes the concatenation NULL; ExecuteScalar's DBNull is not a
            /// string, so an ArgumentException follows. The connection must already be open.
            /// </summary>
            private static string QuoteTableName(SqlConnection connection, string tableName)
            {
                using (SqlCommand command = new SqlCommand("select quotename(object_schema_name(object_id(@TableName))) + '.' + quotename(object_name(object_id(@TableName)))", connection))
                {
                    command.Parameters.Add(new SqlParameter("@TableName", tableName ?? string.Empty));
                    string quoted = command.ExecuteScalar() as string;
                    if (string.IsNullOrEmpty(quoted))
                    {
                        throw new ArgumentException(string.Format("Table '{0}' was not found.", tableName));
                    }
                    return quoted;
                }
            }

            /// <summary>
            /// Ignores the characters of the input and returns Hash_ followed by the absolute value
            /// of its string hash code, so the result holds only letters, digits and an underscore.
            /// Within one process, equal column names always give equal parameter names.
            /// </summary>
            public static string RemoveUnregularChars(string inputstring)
            {
                int hascode = inputstring.GetHashCode();
                return string.Format("Hash_{0}",Math.Abs(hascode).ToString());
            }

            /// <summary>
            /// Copies attributes into list fields: each entry's key names the attribute and its
            /// value names the field. A field is set only when the list has it and the attribute is
            /// non-null; otherwise the existing value stays. Update is called once after the loop
            /// and is skipped when any assignment throws.
            /// </summary>
            public static void UpdateItemInSPList(SPListItem listItem, IDictionary<string, object> attributes, Dictionary<string, string> enrichedColumns)
            {
                try
                {
                    foreach (KeyValuePair<string, string> enrichedColumn in enrichedColumns)
                    {
                        if (listItem.ParentList.Fields.ContainsField(enrichedColumn.Value) && attributes[enrichedColumn.Key] != null)
                        {
                            listItem[enrichedColumn.Value] = attributes[enrichedColumn.Key];

                        }
                    }
                }
                catch (Exception e)
                {

                    throw e;
                }
                listItem.Update();
            }

            /// <summary>
            /// Creates a non-required field for each enriched name that FilerFields does not reject
            /// and no field already has as its title, then adds it to the default view. Strings
            /// become Text and dates DateTime; integer, double and any other type become Number.
            /// The view and the list are saved once at the end, inside an AllowUnsafeUpdateScope on
            /// the parent web.
            /// </summary>
            public static void AddColumnsToSharePointList(SPList list, Dictionary<string, string> enrichedColumns)
            {
                using (new AllowUnsafeUpdateScope(list.ParentWeb))
                {
                    SPView view = list.DefaultView;
                    foreach (KeyValuePair<string, string> enrichedColumn in enrichedColumns)
                    {
                        var fieldname = enrichedColumn.Key;
                        if ((FilerFields(fieldname)) && (list.Fields.Cast<SPField>().FirstOrDefault(item => item.Title == fieldname) == null))
                        {
                            switch (enrichedColumn.Value)
                            {
                                case "esriFieldTypeString":
                                    list.Fields.Add(fieldname, SPFieldType.Text, false);
                                    break;
                                case "esriFieldTypeInteger":
                                    list.Fields.Add(fieldname, SPFieldType.Number, false);
                                    break;
                                case "esriFieldTypeDouble":
                                    list.Fields.Add(fieldname, SPFieldType.Number, false);
                                    break;
                                case "esriFieldTypeDate":
                                    list.Fields.Add(fieldname, SPFieldType.DateTime, false);
                                    break;
                                default:
                                    list.Fields.Add(fieldname, SPFieldType.Number, false);
                                    break;
                            }
                            // The view needs the field's internal name, which SharePoint can
                            // derive differently from the title given to Add, so the field is
                            // looked up again by title.
                            view.ViewFields.Add(list.Fields[fieldname].InternalName);
                        }
                    }
                    view.Update();
                    list.Update();
                }
            }
             /// <summary>
             /// Returns false for the seven fixed names listed, so they never become columns in the
             /// table or in the list. The comparison is case-sensitive, so "objectid" passes.
             /// </summary>
             private static bool FilerFields(String fieldName)
            {
                if (fieldName != "__enrichId__" && fieldName != "areaType" && fieldName != "bufferRadii" && fieldName != "bufferUnits" && fieldName != "ID" && fieldName != "sourceCountry" && fieldName != "ObjectId")
                {
                    return true;
                }
                return false;

            }
            /// <summary>
            /// Turns every list item into a feature whose only attribute, UniqueId, is the item's
            /// Title. With isShapeXY, the ShapeX and ShapeY values are unboxed to double and placed
            /// in WKID 4326; an empty or non-double value throws. Otherwise the Shape field's
            /// string is passed to JavaScriptGeometrySerializer.
            /// </summary>
            public static List<Feature> GenerateFeatures(SPList list,bool isShapeXY)
            {
                List<Feature> features = new List<Feature>(); ;
                foreach (SPListItem item in list.Items)
                {
                    Geometry geometry;
                    if (isShapeXY)
                    {
                        geometry = new MapPoint((double)item["ShapeX"], (double)item["ShapeY"],new SpatialReference(4326));
                    }
                    else
                    {
                        geometry = JavaScriptGeometrySerializer.Deserialize((string)item["Shape"]);
                    }
                    Dictionary<string ,object> attributes= new Dictionary<string,object>();
                    attributes.Add("UniqueId", item["Title"]);
                    Feature feature = new Feature()
                                          {
                                              Geometry = geometry,
                                              Attributes = attributes
                                          };
                    features.Add(feature);
                }
                return features;
            }

            /// <summary>
            /// Enriches one list item from a geometry, using the settings stored as JSON in the
            /// list's DataEnrichParameter root-folder property. The values are written first to the
            /// external table, when EnrichDatabaseTable is set, matching the row on the item's
            /// Title, and then to the item. Every failure is logged here and rethrown, and a table
            /// failure stops the item update.
            /// </summary>
            public static void EnrichDataWithGeometry(SPListItem listItem, Geometry geometry)
            {           
                try
                {
                    SPList list = listItem.ParentList;
                    var dataEnrichmentProperty=list.GetRootFolderProperty("DataEnrichParameter") as string;
                    GeoEnrichmentParameterDataContract dataEnrichmentParameter = JsonSerializer.Deserialize<GeoEnrichmentParameterDataContract>(dataEnrichmentProperty);
                    Feature[] features = new Feature[]
                              {   new Feature()
                                      {
                                          Geometry = geometry
                                      }
                              };

                    // Points the shared endpoint at the settings' server before the first request.
                    GeoEnrichmentHelper.LocationServer=new LocationServer(dataEnrichmentParameter.GeoEnrichServerUrl, 50, 4);

                    GeoEnrichmentParameters parameters = null;
                    
                    try
                    {
                        // The first attempt passes false as GetToken's second argument.
                        parameters = GeoEnrich(dataEnrichmentParameter, features, TokenProvider.GetToken(list.ParentWeb.Site,false));
                    }
                    catch (Exception e)
                    {
                        string msg = e.Message.ToLower();
                        // Only errors whose lower-cased message contains "invalid" or "token" get
                        // one retry with GetToken(site, true). If that gives an empty token,
                        // parameters stays null and the call fails with
                        // DataEnrichmentReturnNullMessage. Any other error is rethrown unchanged.
                        if (msg.Contains("invalid") || msg.Contains("token"))
                        {
                            try
                            {
                                var token = TokenProvider.GetToken(list.ParentWeb.Site, true);
                                if (!string.IsNullOrEmpty(token))
                                {
                                    parameters = GeoEnrich(dataEnrichmentParameter, features, token);
                                }
                            }
                            catch (Exception tokenException)
                            {
                                throw new Exception(string.Format(Strings.TokenGenerationFailed, tokenException.Message));
                            }
                        }
                        else
                        {
                            throw e;
                        }
                    }

                    // Only the first feature is checked and used, because only one was sent.
                    if (parameters != null && parameters.Features != null && parameters.Features[0] != null && 
                                        parameters.Features[0].Attributes!= null && parameters.Features[0].Attributes.Count > 0)
                    {
                        var enrichedColumns = new Dictionary<string, string>();
                        foreach (PackVariable variable in dataEnrichmentParameter.Variables)
                        {
                            // The variable Id is the attribute key and Alias is the column or
                            // field name; a repeated Id makes Add throw.
                            enrichedColumns.Add(variable.Id,variable.Alias);
                        }

                        try
                        {
                            if (list.GetRootFolderProperty("EnrichDatabaseTable") != null)
                            {
                                var dbTableJson = list.GetRootFolderProperty("EnrichDatabaseTable") as string;
                                // The property holds JSON naming the connection string, the table
                                // and the identity column matched against the item's Title.
                                BDCDbTableConnection connection = JsonSerializer.Deserialize<BDCDbTableConnection>(dbTableJson);
                                UpdateRowInDb(connection.BdcDbConnectionString, connection.BdcDbTableName, parameters.Features[0].Attributes, connection.IdentityColumnName, listItem["Title"] as string, enrichedColumns);
                            }
                        }
                        catch (Exception ex)
                        {

                            throw new Exception(string.Format("{0} {1}" ,Strings.EnrichingExternalDatabaseFailMessage,ex.Message) );
                        }
                        try
                        {
                            if (list.GetRootFolderProperty("DataEnrichParameter") != null)
                            {
                                UpdateItemInSPList(listItem, parameters.Features[0].Attributes, enrichedColumns);
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(string.Format("{0} {1}" , Strings.EnrichingSharePointListFailMessage ,ex.Message));
                        }
                    }
                    else
                    {
                        throw new Exception(Strings.DataEnrichmentReturnNullMessage);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, null);
                    throw ex;
                }
            }



            /// <summary>
            /// Writes already-known attribute values, keyed by each field's Id, to the list fields
            /// named by its Alias, then to the external table. Unlike EnrichDataWithGeometry, the
            /// item is updated first, so a table failure leaves the item already changed. Failures
            /// are wrapped with the list or database message but not logged here; a repeated field
            /// Id makes Add throw.
            /// </summary>
            public static void EnrichDataWithLookupAttributes(SPListItem listItem, List<CustomLocationTypeField> fields, IDictionary<string, object> attributes)
            {
                SPList list = listItem.ParentList;
                var enrichedColumns = new Dictionary<string, string>();
                foreach (CustomLocationTypeField field in fields)
                {
                    enrichedColumns.Add(field.Id, field.Alias);
                }
                try
                {
                    UpdateItemInSPList(listItem, attributes, enrichedColumns);
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("{0} {1}", Strings.EnrichingSharePointListFailMessage, ex.Message));
                }

                try
                {
                    if (list.GetRootFolderProperty("EnrichDatabaseTable") != null)
                    {
                        var dbTableJson = list.GetRootFolderProperty("EnrichDatabaseTable") as string;
                        BDCDbTableConnection connection = JsonSerializer.Deserialize<BDCDbTableConnection>(dbTableJson);
                        UpdateRowInDb(connection.BdcDbConnectionString, connection.BdcDbTableName, attributes, connection.IdentityColumnName, listItem["Title"] as string, enrichedColumns);
                    }
                }
                catch (Exception ex)
                {

                    throw new Exception(string.Format("{0} {1}", Strings.EnrichingExternalDatabaseFailMessage, ex.Message));
                }
            }
        }
}
