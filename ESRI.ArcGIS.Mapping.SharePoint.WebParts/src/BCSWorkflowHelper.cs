/*
 * Turns a SQL Server table into a SharePoint list connected through Business Connectivity
 * Services, driven by a site workflow. The entry point reads association data holding three JSON
 * strings, each wrapped in double square brackets, which is the form the background starter at the
 * end builds. For an empty table it adds a geography column and sets up a locate workflow. For a
 * table with data it samples stored shapes to choose a point or shape layout. It then imports an
 * external content type, builds or reuses the connected list, and schedules an hourly timer job.
 * Each stage wraps its failure in a message naming that stage.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using ESRI.ArcGIS.Mapping.Core;
using ESRI.ArcGIS.Mapping.Core.GeoEnrich;
using ESRI.ArcGIS.Mapping.PlaceNameLookup;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using ESRI.ArcGIS.Mapping.SharePoint.WebParts.Resources;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.BusinessData.Administration;
using Microsoft.SharePoint.BusinessData.Parser;
using Microsoft.SharePoint.BusinessData.SharedService;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Microsoft.SqlServer.Types;

namespace ESRI.ArcGIS.Mapping.SharePoint.WebParts
{
	public static class BCSWorkflowHelper
	{
		/// <summary>
		/// The steps run in a fixed order. The external content type must exist before the list is
		/// built, because createConnectList looks the entity up by name. The list must exist before
		/// the timer job and the locate workflow refer to it. Any exception is written to workflow
		/// history and then rethrown.
		/// </summary>
		public static void InvokeWorkflow(SPWorkflowActivationProperties workflowProperties)
		{
			try
			{
				SPWeb web = workflowProperties.Web;
				SPSite site = workflowProperties.Site;
				SPFarm farm = SPFarm.Local;
				List<string> associationParts = new List<string>();
				// Each match is one "[[...]]" segment, and the Substring call strips two brackets
				// from each end. For example, "[[A]],[[B]],[[C]]" yields "A", "B" and "C". A
				// segment ends at the first closing double bracket.
				MatchCollection matchCollection = Regex.Matches(workflowProperties.AssociationData, "\\[\\[(.+?)*?\\]\\]");
				foreach (Match item in matchCollection)
				{
					string text = item.ToString();
					associationParts.Add(text.Substring(2, text.Length - 4));
				}
				// The three parts are positional: part 0 is the workflow settings, part 1 the
				// location field configuration and part 2 the enrichment parameters. If fewer than
				// three segments are found, the indexer throws and the outer handler records the
				// message.
				BCSWorkflowAssociationData workflowData = JsonSerializer.Deserialize<BCSWorkflowAssociationData>(associationParts[0]);
				LocationFieldConfiguration lfc = JsonSerializer.Deserialize<LocationFieldConfiguration>(associationParts[1]);
				GeoEnrichmentParameterDataContract geoEnrichmentParameterDataContract = JsonSerializer.Deserialize<GeoEnrichmentParameterDataContract>(associationParts[2]);
				string geometryService = string.Empty;
				try
				{
					// The geometry service URL comes from the configuration list item titled
					// "GeometryService". If the list or item is missing, the catch below falls
					// back to the public service. If the stored value is null or not a string, the
					// result is null or empty.
					SPList allGeometryConfigurationSettings = web.Lists[ListConstants.ConfigurationSettingList];
					var geometryConfig = from SPListItem item1 in allGeometryConfigurationSettings.Items
							 where object.Equals(item1[ListConstants.Title], "GeometryService")
							 select item1;
					geometryService = (((SPListItem)(geometryConfig.First()))[ListConstants.ConfigurationSettingList_Value] ?? ("")) as string;
				}
				catch
				{
					geometryService = "http://tasks.arcgisonline.com/ArcGIS/rest/services/Geometry/GeometryServer";
				}

				string eCTName = workflowData.ECTName;
				string databaseConnectionString = workflowData.DBConnString;
				string databaseTableName = workflowData.DBTableName;
				string geometryColumnName = workflowData.GeometryField;
				string idColumnName = workflowData.IDField;
				string nativeSpatialType = workflowData.NativeSpatialType;
				string[] excludedFields = workflowData.ExcludedFields;
				// Internal name of the external data column added to the list. createConnectList
				// also uses it to detect a column that already exists.
				string idFieldName = "ExtCol";
				string connectListName = workflowData.ConnectListName;
				try
				{
					// An empty table has no native geometry to inspect. The spatial type and
					// column name are therefore forced to geography on a fixed column, and that
					// column is added before the content type is generated over it.
					if (!workflowData.HasData)
					{
						nativeSpatialType = "Microsoft.SqlServer.Types.SqlGeography";
						geometryColumnName = "EsriShape";
						createShapeColumn(databaseConnectionString, databaseTableName, geometryColumnName);
					}
				}
				catch (Exception ex)
				{
					throw new Exception(string.Format("{0} {1}", Strings._BCS_CreateSpatialColumnFailMessage, ex.Message));
				}
				bool isShapeXY = workflowData.IsShapeXY;
				// With existing data, the location configuration from the association data is
				// discarded and rebuilt from the sampled geometry. A point yields the
				// ShapeX/ShapeY coordinate mapping. A line or polygon yields a single Shape field
				// carrying that type. If no shape is recognised, the workflow fails.
				if (workflowData.HasData)
				{
					lfc = new LocationFieldConfiguration();
					GeometryType geometryPattern = GetGeometryPattern(nativeSpatialType, databaseConnectionString, databaseTableName, geometryColumnName);
					if (geometryPattern != GeometryType.Unknown)
					{
						if (geometryPattern == GeometryType.Point)
						{
							isShapeXY = true;
							lfc.CoordinateFieldsMapping = new CoordinateFieldsMapping
							{
								XCoordinateFieldName = "ShapeX",
								YCoordinateFieldName = "ShapeY"
							};
							lfc.ShapeFieldMapping = null;
						}
						else
						{
							isShapeXY = false;
							lfc.ShapeFieldMapping = new ShapeFieldMapping
							{
								ShapeFieldName = "Shape",
								GeometryType = geometryPattern
							};
							lfc.CoordinateFieldsMapping = null;
						}
					}
					else
					{
						throw new Exception(Strings._BCS_GeometryTypeNotDeterminedMessage);
					}
				}
				// The same pattern is passed to both the content type and the list, so the
				// generated model and the list's fields agree on XY versus Shape storage.
				BdcGeometryPattern bdcGeometryPattern = isShapeXY ? BdcGeometryPattern.XY : BdcGeometryPattern.Shape;
				// When an existing content type is reused, no import happens. An entity with this
				// name must already exist in the namespace createConnectList searches.
				if (!workflowData.UseExistECT)
                    {
                        try
                        {

                            createExteralContentType(databaseConnectionString, databaseTableName, idColumnName, geometryColumnName, excludedFields, eCTName, nativeSpatialType, bdcGeometryPattern, geometryService,farm,site);
                        }
                        catch (Exception ex)
                        {
                            throw new Exception(string.Format("{0} {1}", string.Format(Strings._BCS_CreateECTFailMessage, eCTName), ex.Message));
                        }
                    }
				
				
				SPList list = null;
				try
				{
					list = createConnectList(site,web, connectListName, eCTName, idFieldName, bdcGeometryPattern, lfc, geoEnrichmentParameterDataContract, databaseConnectionString, databaseTableName, idColumnName);
				}
				catch (Exception ex)
				{
					throw new Exception(string.Format("{0} {1}", Strings._BCS_CreateConnectListFailMessage, ex.Message));
				}
				// The timer job step sits outside any stage-specific try block. Its failure
				// reaches the outer handler with the raw exception message.
				createTimejob(workflowData.ConnectListName, site, web.ServerRelativeUrl);
				try
				{
					// The form digest is validated before elevation, so the elevated block runs
					// only for a request that passed digest validation.
					SPUtility.ValidateFormDigest();
					SPSecurity.CodeToRunElevated secureCode = delegate
					{
						// The locate workflow is attached only when the table started empty. The
						// delegate captures the list built above.
						if (!workflowData.HasData)
						{
							addEsriMapsLocateWorkflow(list);
						}
					};
					SPSecurity.RunWithElevatedPrivileges(secureCode);
					web.Update();
				}
				catch (Exception ex)
				{
					throw new Exception(string.Format("{0} {1}", Strings._BCS_AttachWFToConnectListFailMessage, ex.Message));
				}
			}
			catch (Exception ex)
			{
				// Writes the failure message to the workflow history, then rethrows so the
				// workflow instance ends in error.
				SPWorkflow.CreateHistoryEvent(workflowProperties.Web, workflowProperties.WorkflowId, 0, workflowProperties.OriginatorUser, default(TimeSpan), "", ex.Message, "");
				throw ex;
			}
		}

		/// <summary>
		/// Reads the table's column metadata and removes geometry and geography columns plus any
		/// excluded names. It passes the rest to the model generator and imports the generated
		/// package into the farm's BDC administration catalog. The identity column is found by
		/// exact name; if no column matches, indexing the empty list throws.
		/// </summary>
		private static void createExteralContentType(string databaseConnectionString, string databaseTableName, string idColumnName, string geometryColumnName, string[] excludedFields, string bdcEntityName, string nativeGeometryType, BdcGeometryPattern geometryPattern, string geometryServiceUrl,SPFarm farm, SPSite site)
		{
			BDCDbTable dbTableMetadata = BdcDbHelper.getDbTableMetadata(databaseConnectionString, databaseTableName);
			//Exclude internal spatial data type fields
			var fields = dbTableMetadata.BdcDbFields.Where(item => 
				item.BdcDbFieldType != "Microsoft.SqlServer.Types.SqlGeometry"
				&& item.BdcDbFieldType != "Microsoft.SqlServer.Types.SqlGeography"
				&& (excludedFields == null || excludedFields.All(o => item.BdcDbFieldName != o))).ToList();
			BDCDbField identityField = dbTableMetadata.BdcDbFields.Where(item => item.BdcDbFieldName == idColumnName).ToList()[0];
			EM4SPBdcmFileGenerator generator = new EM4SPBdcmFileGenerator();
			generator.Version = null;
			generator.EntityName = bdcEntityName;
			// This namespace must match the one createConnectList passes to GetEntity, or the
			// imported entity will not be found.
			generator.NameSpace = "ESRI.ArcGIS.Mapping.SharePoint";
			generator.DatabaseConnectionString = databaseConnectionString;
			generator.DatabaseTableName = databaseTableName;
			generator.GeometryColumnName = geometryColumnName;
			generator.FieldInfos = fields;
			generator.IdentityField = identityField;
			generator.NativeSpatialType = nativeGeometryType;
			generator.GeometryPattern = geometryPattern;
			generator.GeometryServiceUrl = geometryServiceUrl;
			string generateSchema = generator.GenerateSchema();
			// Without a BDC service on the farm, no catalog is available, so the import cannot
			// proceed.
			BdcService bdcService = farm.Services.GetValue<BdcService>();
			if (bdcService == null)
			{
				throw new Exception(Strings._BCS_BDCServiceNotFound);
			}
			AdministrationMetadataCatalog administrationMetadataCatalog = bdcService.GetAdministrationMetadataCatalog(SPServiceContext.GetContext(site));
			string[] errors;
			try
			{
				administrationMetadataCatalog.ImportPackage(generateSchema, out errors, PackageContents.Model | PackageContents.Properties | PackageContents.LocalizedNames | PackageContents.Permissions | PackageContents.InlineProxies);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Reuses the list with this title or creates a generic list. It then records connection
		/// settings in root folder properties and adds the fields for the geometry pattern and the
		/// configured location field. It registers item and list event receivers, adds the external
		/// data column if missing, adds enrichment columns to both the database table and the list,
		/// and finally populates the external column.
		/// </summary>
		private static SPList createConnectList(SPSite site, SPWeb spw, string bcsListName, string bdcEntityName, string newFieldName, BdcGeometryPattern geometryPattern, LocationFieldConfiguration conf, GeoEnrichmentParameterDataContract dataEnrichmentParameter, string databaseConnectionString, string databaseTableName, string idColumnName)
		{
			bool fieldExists = false;
			SPServiceContext context = SPServiceContext.GetContext(site);
			IMetadataCatalog metadataCatalog = null;
			BdcService bdcService = SPFarm.Local.Services.GetValue<BdcService>(string.Empty);
			if (null != bdcService)
			{
				metadataCatalog = bdcService.GetDatabaseBackedMetadataCatalog(context);
			}
			IEntity entity = metadataCatalog.GetEntity("ESRI.ArcGIS.Mapping.SharePoint", bdcEntityName);


			SPList list;
			// A list is matched by title. A second run with the same name reuses the list, which
			// is why each field below is added only if absent.
			if (spw.Lists.Cast<SPList>().Any(l => l.Title == bcsListName))
			{
				list = spw.Lists[bcsListName];
			}
			else
			{
				var id = spw.Lists.Add(bcsListName, "", SPListTemplateType.GenericList);
				list = spw.Lists[id];
			}
			list.OnQuickLaunch = true;
			// An existing location field is reused. fieldExists stops it from being added a second
			// time further down.
			LocationOnMapCustomField locationOnMapCustomField = SharepointUtils.GetFirstFieldOfTypeName(list, "ESRI.ArcGIS.Mapping.SharePoint.Location") as LocationOnMapCustomField;
			if (locationOnMapCustomField == null)
			{
				locationOnMapCustomField = list.Fields.CreateNewField("ESRI.ArcGIS.Mapping.SharePoint.Location", ListConstants.LocationOnMapDisplayName) as LocationOnMapCustomField;
			}
			else
			{
				fieldExists = true;
			}
			list.RootFolder.Properties["ExternalDataFieldName"] = newFieldName;
			// The geometry pattern is stored as its integer value, not its name.
			list.RootFolder.Properties["ExternalGeometryPattern"] = (int)geometryPattern;
			list.RootFolder.Properties["ListType"] = "ConnectedList";
			List<ESRI.ArcGIS.Mapping.PlaceNameLookup.CustomLocationTypeField> customLocationTypeFields = null;
			if (conf.PlaceNameLookupInfo != null && conf.PlaceNameLookupInfo.IsCustom)
			{
				customLocationTypeFields = conf.PlaceNameLookupInfo.OutFields;
			}
			// The table connection is stored whenever custom place-name fields or enrichment
			// parameters exist. The enrichment parameters themselves are stored only when present.
			if (customLocationTypeFields != null || dataEnrichmentParameter != null)
			{
				if (dataEnrichmentParameter != null)
				{
					list.RootFolder.Properties["DataEnrichParameter"] = JsonSerializer.Serialize<GeoEnrichmentParameterDataContract>(dataEnrichmentParameter);
				}
				list.RootFolder.Properties["EnrichDatabaseTable"] = JsonSerializer.Serialize<BDCDbTableConnection>(new BDCDbTableConnection
				{
					BdcDbConnectionString = databaseConnectionString,
					BdcDbTableName = databaseTableName,
					IdentityColumnName = idColumnName
				});
			}
			list.RootFolder.Update();
			string version = string.Empty;
			string itemReceiverClass = "ESRI.ArcGIS.Mapping.SharePoint.Core.BCSListItemEventReceiver";
			string listReceiverClass = "ESRI.ArcGIS.Mapping.SharePoint.Core.BCSListEventReceiver";
			// Finds the full assembly name of the referenced core library, which the event
			// receivers are registered against. If it is not referenced, the name stays empty.
			AssemblyName[] referencedAssemblies = Assembly.GetExecutingAssembly().GetReferencedAssemblies();
			foreach (AssemblyName assemblyName in referencedAssemblies)
			{
				if (assemblyName.Name == "ESRI.ArcGIS.Mapping.SharePoint.Core")
				{
					version = assemblyName.FullName;
				}
			}
			switch (geometryPattern)
			{
				case BdcGeometryPattern.XY:
				{
					// Two numeric fields hold X and Y. Each is hidden on the display form but
					// shown in views.
					SPField newField = list.Fields.CreateNewField(SPFieldType.Number.ToString(), "ShapeX");
					newField.ShowInDisplayForm = false;
					newField.ShowInViewForms = true;
					if (!list.Fields.ContainsField("ShapeX"))
					{
						list.Fields.Add(newField);
					}
					newField = list.Fields.CreateNewField(SPFieldType.Number.ToString(), "ShapeY");
					newField.ShowInDisplayForm = false;
					newField.ShowInViewForms = true;
					if (!list.Fields.ContainsField("ShapeY"))
					{
						list.Fields.Add(newField);
					}
					break;
				}
				case BdcGeometryPattern.Shape:
				{
					// A shape of any kind goes into one multi-line text field.
					SPField newField = list.Fields.CreateNewField(SPFieldType.Note.ToString(), "Shape");
					newField.ShowInDisplayForm = false;
					newField.ShowInViewForms = true;
					if (!list.Fields.ContainsField("Shape"))
					{
						list.Fields.Add(newField);
					}
					break;
				}
			}
			// The flag is set before the configuration is serialised into the location field, so
			// the stored configuration always carries it.
			conf.CreateFieldsAutomatically = true;
			locationOnMapCustomField.SetConfiguration(JsonSerializer.Serialize<LocationFieldConfiguration>(conf));
			if (!fieldExists)
			{
				list.Fields.Add(locationOnMapCustomField);
			}
			// Registers the core receivers for item update, delete and add, plus list deletion.
			// list.Update() then saves the registrations together with the field changes.
			list.AddEventReceiver(version, itemReceiverClass, 1021, SPEventReceiverType.ItemUpdated, SPEventHostType.ListItem);
			list.AddEventReceiver(version, itemReceiverClass, 1025, SPEventReceiverType.ItemDeleted, SPEventHostType.ListItem);
			list.AddEventReceiver(version, itemReceiverClass, 1122, SPEventReceiverType.ItemAdded, SPEventHostType.ListItem);
			list.AddEventReceiver(version, listReceiverClass, 1130, SPEventReceiverType.ListDeleted, SPEventHostType.List);
			list.Update();
			// An external data column with the same internal name is already on a reused list.
			// This check keeps it from being added twice.
			bool hasExternalColumn = false;
			foreach (SPField field in list.Fields)
			{
				if (field.TypeAsString == "BusinessData" && field.InternalName == newFieldName)
				{
					hasExternalColumn = true;
					break;
				}
			}
			BdcConnectListHelper bdcConnectListHelper = new BdcConnectListHelper(entity);
			if (!hasExternalColumn)
			{
				bdcConnectListHelper.addExternalDataColumn(list, newFieldName);
			}
			SPUtility.ValidateFormDigest();
			SPSecurity.RunWithElevatedPrivileges(delegate
			{
				if (dataEnrichmentParameter != null || customLocationTypeFields != null)
				{
					// Builds a map from alias to type covering enrichment variables and custom
					// place-name fields. A duplicate alias in either source makes Dictionary.Add
					// throw, and the caller reports this as a list-creation failure.
					Dictionary<string, string> dictionary = new Dictionary<string, string>();
					if (dataEnrichmentParameter != null)
					{
						foreach (PackVariable variable in dataEnrichmentParameter.Variables)
						{
							dictionary.Add(variable.Alias, variable.Type);
						}
					}
					if (customLocationTypeFields != null)
					{
						foreach (CustomLocationTypeField item in customLocationTypeFields)
						{
							dictionary.Add(item.Alias, item.Type);
						}
					}
					// The same map drives both calls, so the database table and the list gain
					// columns with matching aliases and types.
					GeoEnrichmentSharePointHelper.AddColumnsToDatabaseTable(databaseConnectionString, databaseTableName, dictionary);
					GeoEnrichmentSharePointHelper.AddColumnsToSharePointList(list, dictionary);
				}
			});
			// Population runs last, after the external column and any enrichment columns exist.
			bdcConnectListHelper.populateExternalDataColumn(list);
			return list;
		}
		/// <summary>
		/// Returns early if the list already has an association with this base ID and name, so a
		/// repeated run does not add a second one. Otherwise it associates the workflow template
		/// with the web's "Tasks" and "Workflow History" lists, which must exist. The workflow
		/// starts on item create and change, and the current user is recorded in the association
		/// data.
		/// </summary>
		private static void addEsriMapsLocateWorkflow(SPList list)
		{
			try
			{
				SPWeb parentWeb = list.ParentWeb;
				GeocodeWorkflowAssociationData geocodeWorkflowAssociationData = new GeocodeWorkflowAssociationData();
				geocodeWorkflowAssociationData.CreateTaskToReviewAddressMatchCandidates = false;
				geocodeWorkflowAssociationData.Description = "";
				geocodeWorkflowAssociationData.Title = "";
				geocodeWorkflowAssociationData.InitiateWorkflowOnFinish = true;
				geocodeWorkflowAssociationData.User = new UserEntity
				{
					LoginName = parentWeb.CurrentUser.LoginName,
					Name = parentWeb.CurrentUser.Name,
					Email = parentWeb.CurrentUser.Email
				};
				foreach (SPWorkflowAssociation workflowAssociation in list.WorkflowAssociations)
				{
					if (workflowAssociation.BaseId.ToString() == "a6ef3fb1-0d21-414b-8a46-b01d484d8e10" && workflowAssociation.Name == "EsriLocateWorkflow")
					{
						return;
					}
				}
				SPWorkflowAssociation association = SPWorkflowAssociation.CreateListAssociation(parentWeb.WorkflowTemplates[new Guid("a6ef3fb1-0d21-414b-8a46-b01d484d8e10")], "EsriLocateWorkflow", parentWeb.Lists["Tasks"], parentWeb.Lists["Workflow History"]);
				association.AllowManual = true;
				association.AutoStartChange = true;
				association.AutoStartCreate = true;
				association.AssociationData = JsonSerializer.Serialize<GeocodeWorkflowAssociationData>(geocodeWorkflowAssociationData);
				// The association is added inside a scope that permits unsafe updates on the
				// parent web.
				using (new AllowUnsafeUpdateScope(parentWeb))
				{
					list.WorkflowAssociations.Add(association);
				}
				// The order of this array must match the indexes that RunWorkflowOnListItems
				// reads.
				object[] state = new object[3]
				{
					association,
					list.ParentWeb.Site.WorkflowManager,
					list
				};
				// Existing items are processed on a pool thread, so this call returns without
				// waiting for them.
				ThreadPool.QueueUserWorkItem(RunWorkflowOnListItems, state);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Starts the association on each item in the target list, passing the association data as
		/// initiation data. The state array holds the association, the workflow manager and the
		/// list, in that order.
		/// </summary>
		private static void RunWorkflowOnListItems(object workflowInfo)
		{
			try
			{
				object[] parameters = workflowInfo as object[];
				SPWorkflowAssociation association = parameters[0] as SPWorkflowAssociation;
				SPWorkflowManager workflowManager = parameters[1] as SPWorkflowManager;
				SPList targetList = parameters[2] as SPList;
				SPListItemCollection items = targetList.Items;
				foreach (SPListItem item in items)
				{
					workflowManager.StartWorkflow(item, association, association.AssociationData, true);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Adds a nullable geography column only if the table has no column with the fixed name
		/// "EsriShape". That name is checked regardless of the parameter value; the caller passes
		/// the same name. The table name is resolved by getQuotedTableName. The column name is
		/// bracket-quoted with any "]" doubled, so a]b becomes [a]]b].
		/// </summary>
		private static void createShapeColumn(string connectionString, string tableName, string shapeColumnName)
		{
			using (SqlConnection sqlConnection = new SqlConnection(connectionString))
			{
				try
				{
					sqlConnection.Open();
					List<BDCDbField> dbTableFields = BdcDbHelper.getDbTableFields(sqlConnection, tableName);
					BDCDbField shapeField = dbTableFields.FirstOrDefault(item => item.BdcDbFieldName == "EsriShape");
					if (shapeField == null)
					{
						string quotedTableName = getQuotedTableName(sqlConnection, tableName);
						string quotedColumnName = "[" + shapeColumnName.Replace("]", "]]") + "]";
						using (SqlCommand sqlCommand = new SqlCommand($"alter table {quotedTableName} add {quotedColumnName} geography NULL"))
						{
							sqlCommand.Connection = sqlConnection;
							sqlCommand.ExecuteNonQuery();
						}
					}
				}
				catch (Exception ex)
				{
					throw ex;
				}
			}
		}

		/// <summary>
		/// Resolves the name through object_id and returns the schema and object names, each
		/// wrapped by quotename. For example, "dbo.Parcels" becomes "[dbo].[Parcels]". An unknown
		/// table makes object_id return NULL, so the result is NULL and an ArgumentException is
		/// thrown.
		/// </summary>
		private static string getQuotedTableName(SqlConnection sqlConnection, string tableName)
		{
			using (SqlCommand sqlCommand = new SqlCommand("select quotename(object_schema_name(object_id(@tableName))) + '.' + quotename(object_name(object_id(@tableName)))", sqlConnection))
			{
				sqlCommand.Parameters.AddWithValue("@tableName", tableName ?? string.Empty);
				string quotedTableName = sqlCommand.ExecuteScalar() as string;
				if (string.IsNullOrEmpty(quotedTableName))
				{
					throw new ArgumentException("Table not found.", "tableName");
				}
				return quotedTableName;
			}
		}

		/// <summary>
		/// Saves a timer job named after the connected list, running with elevated privileges. The
		/// hourly schedule lets it start each hour between minute 1 and minute 45.
		/// </summary>
		private static void createTimejob(string bcsListName, SPSite site, string webUrl)
		{
			SPUtility.ValidateFormDigest();
			SPSecurity.RunWithElevatedPrivileges(delegate
			{
				BdcTimerJob bdcTimerJob = new BdcTimerJob(bcsListName, site.Url, webUrl, bcsListName, site.WebApplication);
				SPHourlySchedule schedule = new SPHourlySchedule();
				schedule.BeginMinute = 1;
				schedule.EndMinute = 45;
				bdcTimerJob.Schedule = schedule;
				bdcTimerJob.Update();
			});
		}

		/// <summary>
		/// Reads at most the first 100 rows and deserialises the geometry column according to the
		/// native type. The first non-null point, line or polygon (including multi-part forms)
		/// decides the result. Null or other shapes are skipped, so a null row followed by a
		/// MultiPolygon gives Polygon. No rows, no recognised shape, or any other native type gives
		/// Unknown.
		/// </summary>
		private static GeometryType GetGeometryPattern(string nativeSpatialType, string connectionString, string databaseTableName, string geometryColumnName)
		{
			using (SqlConnection sqlConnection = new SqlConnection(connectionString))
			{
				try
				{
					sqlConnection.Open();
					string quotedTableName = getQuotedTableName(sqlConnection, databaseTableName);
					SqlCommand sqlCommand = new SqlCommand($"select top 100 * from {quotedTableName}", sqlConnection);
					SqlDataReader sqlDataReader = sqlCommand.ExecuteReader();
					if (sqlDataReader.HasRows)
					{
						while (sqlDataReader.Read())
						{
							if (nativeSpatialType == "Microsoft.SqlServer.Types.SqlGeometry")
							{
								SqlGeometry sqlGeometry = SqlGeometry.Deserialize(sqlDataReader.GetSqlBytes(sqlDataReader.GetOrdinal(geometryColumnName)));
								if (sqlGeometry.IsNull)
								{
									continue;
								}
								if (sqlGeometry.InstanceOf("Point"))
								{
									return GeometryType.Point;
								}
								if ((bool)(sqlGeometry.InstanceOf("LineString") || sqlGeometry.InstanceOf("MultiLineString")))
								{
									return GeometryType.Polyline;
								}
								if ((bool)(sqlGeometry.InstanceOf("Polygon") || sqlGeometry.InstanceOf("MultiPolygon")))
								{
									return GeometryType.Polygon;
								}
								continue;
							}
							if (nativeSpatialType == "Microsoft.SqlServer.Types.SqlGeography")
							{
								SqlGeography sqlGeography = SqlGeography.Deserialize(sqlDataReader.GetSqlBytes(sqlDataReader.GetOrdinal(geometryColumnName)));
								if (!sqlGeography.IsNull)
								{
									if (sqlGeography.InstanceOf("Point"))
									{
										return GeometryType.Point;
									}
									if ((bool)(sqlGeography.InstanceOf("LineString") || sqlGeography.InstanceOf("MultiLineString")))
									{
										return GeometryType.Polyline;
									}
									if ((bool)(sqlGeography.InstanceOf("Polygon") || sqlGeography.InstanceOf("MultiPolygon")))
									{
										return GeometryType.Polygon;
									}
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					throw ex;
				}
			}
			return GeometryType.Unknown;
		}


		/// <summary>
		/// Finds the current web's workflow association by a fixed base ID and captures the site
		/// URL while SPContext is still available. Workflow start-up is then handed to a pool
		/// thread. Failures send the user to the error page.
		/// </summary>
		public static void On_OK_Click_StartWrokflow(string associationData, string lfConfiguration, string enrichParameter)
		{
			try
			{
				SPWorkflowAssociation association = SPContext.Current.Web.WorkflowAssociations.GetAssociationByBaseID(new Guid("d4d8368e-a14c-4fd5-9161-b050effb6abe"));
				object[] state = new object[6]
				{
					association,
					associationData,
					lfConfiguration,
					enrichParameter,
					SPContext.Current.Site.Url,
					SPContext.Current.Web.ServerRelativeUrl
				};
				ThreadPool.QueueUserWorkItem(RunBCSSiteWorkflowInBackground, state);
			}
			catch (Exception ex)
			{
				SPUtility.TransferToErrorPage(ex.Message);
			}
		}
		/// <summary>
		/// Opens its own SPSite from the captured URL, because the request context is not available
		/// on this thread. It stores the three strings as association data and starts the site
		/// workflow asynchronously with no list item. Errors are logged, not rethrown.
		/// </summary>
		private static void RunBCSSiteWorkflowInBackground(object workflow)
		{
			try
			{
				object[] parameters = workflow as object[];
				SPWorkflowAssociation association = parameters[0] as SPWorkflowAssociation;
				string associationData = parameters[1] as string;
				string lfConfiguration = parameters[2] as string;
				string enrichParameter = parameters[3] as string;
				string siteUrl = parameters[4] as string;
				using (SPSite site = new SPSite(siteUrl))
				{
					string[] parts = new string[3]
					{
						associationData,
						lfConfiguration,
						enrichParameter
					};
					// Wraps each part in double brackets and joins them with commas, the format
					// InvokeWorkflow parses. For example, parts A, B and C become
					// "[[A]],[[B]],[[C]]".
					association.AssociationData = string.Join(",", (from o in parts
															   select "[[" + o + "]]").ToArray());
					site.WorkflowManager.StartWorkflow((object)null, association, string.Empty, SPWorkflowRunOptions.Asynchronous);
					return;
				}
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, null);
			}
		}
	}
}
