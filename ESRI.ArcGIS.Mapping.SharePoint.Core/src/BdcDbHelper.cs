using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.Serialization;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.BusinessData.SharedService;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// Reads the metadata of the SQL Server tables that lists are connected to.
    /// </summary>
    public static class BdcDbHelper
    {
        /// <summary>
        /// The names of the database's tables, schema-qualified ("dbo.Sites").
        /// </summary>
        public static List<string> getDbTables(string connectionString)
        {
            var tables = new List<string>();
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand("select TABLE_SCHEMA + '.' + TABLE_NAME from INFORMATION_SCHEMA.TABLES where TABLE_TYPE = 'BASE TABLE' order by TABLE_SCHEMA, TABLE_NAME", connection))
            {
                connection.Open();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        tables.Add(reader.GetString(0));
                }
            }
            return tables;
        }

        /// <summary>
        /// The table's name and columns.
        /// </summary>
        public static BDCDbTable getDbTableMetadata(string connectionString, string tableName)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                connection.Open();
                return new BDCDbTable { BdcDbTableName = tableName, BdcDbFields = getDbTableFields(connection, tableName) };
            }
        }

        /// <summary>
        /// The columns of the table, in order: their names and the full names of the .NET types
        /// their values read as ("System.String", "Microsoft.SqlServer.Types.SqlGeography").
        /// Throws ArgumentException for a table the database does not have.
        /// </summary>
        public static List<BDCDbField> getDbTableFields(SqlConnection connection, string tableName)
        {
            string quotedTableName;
            using (var command = new SqlCommand("select quotename(object_schema_name(object_id(@TableName))) + '.' + quotename(object_name(object_id(@TableName)))", connection))
            {
                command.Parameters.Add(new SqlParameter("@TableName", tableName ?? string.Empty));
                quotedTableName = command.ExecuteScalar() as string;
            }
            if (string.IsNullOrEmpty(quotedTableName))
                throw new ArgumentException(string.Format("Table '{0}' was not found.", tableName));

            var fields = new List<BDCDbField>();
            using (var command = new SqlCommand("select * from " + quotedTableName, connection))
            using (SqlDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly))
            {
                foreach (DataRow column in reader.GetSchemaTable().Rows)
                {
                    // A user-defined type (geometry, geography) names its class in its assembly-qualified name.
                    string udtName = column["UdtAssemblyQualifiedName"] as string;
                    fields.Add(new BDCDbField
                    {
                        BdcDbFieldName = (string)column["ColumnName"],
                        BdcDbFieldType = !string.IsNullOrEmpty(udtName) ? udtName.Split(',')[0].Trim() : ((Type)column["DataType"]).FullName
                    });
                }
            }
            return fields;
        }

        /// <summary>
        /// The external content types of the farm's BDC catalog in this product's namespace, which
        /// the Connect wizard offers for reuse; empty when the farm has no BDC service.
        /// </summary>
        public static List<BdcEntityMetadata> getExsitingEM4SPECT(SPSite site)
        {
            var entities = new List<BdcEntityMetadata>();
            BdcService bdcService = SPFarm.Local.Services.GetValue<BdcService>(string.Empty);
            if (bdcService != null)
            {
                foreach (IEntity entity in bdcService.GetDatabaseBackedMetadataCatalog(SPServiceContext.GetContext(site)).GetEntities(SPConstants.DefualtEM4SPBdcNameSpace))
                    entities.Add(new BdcEntityMetadata { EntityNamespace = entity.Namespace, EntityName = entity.Name });
            }
            return entities;
        }
    }

    [DataContract]
    public class BDCDbTable
    {
        [DataMember]
        public string BdcDbTableName { get; set; }

        [DataMember]
        public List<BDCDbField> BdcDbFields { get; set; }
    }

    [DataContract]
    public class BDCDbField
    {
        [DataMember]
        public string BdcDbFieldName { get; set; }

        [DataMember]
        public string BdcDbFieldType { get; set; }
    }

    /// <summary>
    /// An external content type of the BDC catalog, by its namespace and name.
    /// </summary>
    [DataContract]
    public class BdcEntityMetadata
    {
        [DataMember]
        public string EntityNamespace { get; set; }

        [DataMember]
        public string EntityName { get; set; }
    }

    /// <summary>
    /// The external table a connected list stands for, kept in the list's EnrichDatabaseTable
    /// property.
    /// </summary>
    [DataContract]
    public class BDCDbTableConnection
    {
        [DataMember]
        public string BdcDbConnectionString { get; set; }

        [DataMember]
        public string BdcDbTableName { get; set; }

        [DataMember]
        public string IdentityColumnName { get; set; }
    }
}
