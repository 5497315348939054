// Stand-in for Microsoft.SharePoint.dll (namespaces Microsoft.SharePoint.BusinessData.*): the Business Data
// Connectivity service of the in-memory farm. The farm holds it from the start, with one metadata catalog: ImportPackage
// reads a BDC model (.bdcm XML) and stores its entities; the runtime reads and updates an entity's external items by
// running the model's own SQL (its RdbCommandText, with the connection its "RdbConnection ..." properties give)
// through System.Data.SqlClient, so without a reachable SQL Server they fail as the real runtime does, with the
// SqlException of the failed connection.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.Runtime;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.BusinessData.Administration;
using Microsoft.SharePoint.BusinessData.Parser;

namespace Microsoft.SharePoint.BusinessData.SharedService
{
    /// <summary>The farm's Business Data Connectivity service (its name is empty), holding the farm's one catalog.</summary>
    public class BdcService : SPService
    {
        internal readonly Dictionary<string, IEntity> Entities = new Dictionary<string, IEntity>(StringComparer.OrdinalIgnoreCase);

        internal BdcService(SPFarm farm) : base(string.Empty, farm)
        {
        }

        public AdministrationMetadataCatalog GetAdministrationMetadataCatalog(SPServiceContext serviceContext)
        {
            // This stub ignores the service context and returns a new view over this service's
            // single entity store on every call, whereas the real service returns the catalog of
            // the BDC application that the context connects to.
            return new AdministrationMetadataCatalog(this);
        }

        public DatabaseBackedMetadataCatalog GetDatabaseBackedMetadataCatalog(SPServiceContext serviceContext)
        {
            return new DatabaseBackedMetadataCatalog(this);
        }
    }

    /// <summary>The catalog the runtime reads.</summary>
    public class DatabaseBackedMetadataCatalog : IMetadataCatalog
    {
        private readonly BdcService service;

        internal DatabaseBackedMetadataCatalog(BdcService service)
        {
            this.service = service;
        }

        public IEntity GetEntity(string entityNamespace, string entityName)
        {
            IEntity entity;
            // A missing entity throws KeyNotFoundException in this stub, whereas the real catalog
            // throws MetadataObjectNotFoundException.
            lock (service.Entities)
                if (!service.Entities.TryGetValue(entityNamespace + "/" + entityName, out entity))
                    throw new KeyNotFoundException(string.Format("No entity '{1}' in namespace '{0}' is in the metadata catalog.", entityNamespace, entityName));
            return entity;
        }

        /// <summary>The entities of this namespace, ordered by name.</summary>
        public IList<IEntity> GetEntities(string entityNamespace)
        {
            lock (service.Entities)
                return service.Entities.Values.Where(e => string.Equals(e.Namespace, entityNamespace, StringComparison.OrdinalIgnoreCase)).OrderBy(e => e.Name).ToList();
        }
    }
}

namespace Microsoft.SharePoint.BusinessData.Parser
{
    [Flags]
    public enum PackageContents
    {
        None = 0,
        Model = 1,
        Properties = 2,
        LocalizedNames = 4,
        Permissions = 8,
        InlineProxies = 16
    }
}

namespace Microsoft.SharePoint.BusinessData.Administration
{
    using Microsoft.SharePoint.BusinessData.SharedService;

    /// <summary>The catalog the administration imports models into.</summary>
    public class AdministrationMetadataCatalog
    {
        private static readonly XNamespace Bdc = "http://schemas.microsoft.com/windows/2007/BusinessDataCatalog";
        private readonly BdcService service;

        internal AdministrationMetadataCatalog(BdcService service)
        {
            this.service = service;
        }

        /// <summary>Imports the model the package holds (its XML, or the path of its file): with Model, each of its
        /// entities replaces the one of the same namespace and name; with Properties, the properties of its
        /// connections and methods come along. An XML error throws; errors lists nothing else.</summary>
        public void ImportPackage(string package, out string[] errors, PackageContents packageContents)
        {
            // This stub also accepts the model's XML text when the argument starts with '<',
            // whereas the real method takes only the path of a package file.
            XDocument document = package.TrimStart().StartsWith("<") ? XDocument.Parse(package) : XDocument.Load(package);
            if (document.Root.Name != Bdc + "Model")
                throw new FormatException("The package holds no Business Data Connectivity model.");
            errors = new string[0];
            if ((packageContents & PackageContents.Model) == 0)
                return;
            bool properties = (packageContents & PackageContents.Properties) != 0;
            foreach (XElement system in document.Root.Descendants(Bdc + "LobSystem"))
            {
                var lobSystem = new LobSystem(system.Descendants(Bdc + "LobSystemInstance")
                    .Select(i => new LobSystemInstance((string)i.Attribute("Name"), properties ? ReadProperties(i) : new Dictionary<string, string>())));
                foreach (XElement entity in system.Descendants(Bdc + "Entity"))
                {
                    var methods = entity.Descendants(Bdc + "Method").SelectMany(m => m.Descendants(Bdc + "MethodInstance")
                        .Select(mi => new { Type = (string)mi.Attribute("Type"), Method = new EntityMethod(properties ? ReadProperties(m) : new Dictionary<string, string>(), m.Element(Bdc + "Parameters")) }));
                    var read = new Entity((string)entity.Attribute("Namespace"), (string)entity.Attribute("Name"), lobSystem,
                        entity.Descendants(Bdc + "Identifier").Select(i => (string)i.Attribute("Name")).ToList(),
                        methods.GroupBy(m => m.Type).ToDictionary(g => g.Key, g => g.First().Method));
                    lock (service.Entities)
                        service.Entities[read.Namespace + "/" + read.Name] = read;
                }
            }
        }

        private static Dictionary<string, string> ReadProperties(XElement owner)
        {
            XElement properties = owner.Element(Bdc + "Properties");
            return properties == null ? new Dictionary<string, string>()
                : properties.Elements(Bdc + "Property").ToDictionary(p => (string)p.Attribute("Name"), p => p.Value);
        }

        private class LobSystem : ILobSystem
        {
            private readonly Dictionary<string, ILobSystemInstance> instances;

            public LobSystem(IEnumerable<LobSystemInstance> instances)
            {
                this.instances = instances.ToDictionary(i => i.Name, i => (ILobSystemInstance)i);
            }

            public IDictionary<string, ILobSystemInstance> GetLobSystemInstances()
            {
                return instances;
            }
        }

        private class LobSystemInstance : ILobSystemInstance
        {
            public LobSystemInstance(string name, IDictionary<string, string> properties)
            {
                Name = name;
                Properties = properties;
            }

            public string Name { get; private set; }

            public IDictionary<string, string> Properties { get; private set; }

            /// <summary>The "RdbConnection Data Source", "RdbConnection Initial Catalog"... properties, as a connection string.</summary>
            public SqlConnection Connect()
            {
                var builder = new SqlConnectionStringBuilder();
                foreach (var property in Properties.Where(p => p.Key.StartsWith("RdbConnection ")))
                    builder[property.Key.Substring("RdbConnection ".Length)] = property.Value;
                var connection = new SqlConnection(builder.ConnectionString);
                connection.Open();
                return connection;
            }
        }

        /// <summary>A method of the model: its SQL and its input parameters, each bound to an identifier (by its
        /// IdentifierName) or to a field of the item (by its type descriptor's Name).</summary>
        private class EntityMethod
        {
            private readonly Dictionary<string, string> properties;
            private readonly List<XElement> inputs;

            public EntityMethod(Dictionary<string, string> properties, XElement parameters)
            {
                this.properties = properties;
                inputs = parameters == null ? new List<XElement>() : parameters.Elements(Bdc + "Parameter")
                    .Where(p => (string)p.Attribute("Direction") == "In").ToList();
            }

            public SqlCommand Command(SqlConnection connection, List<string> identifiers, object[] identity, IDictionary<string, object> fields)
            {
                string text;
                properties.TryGetValue("RdbCommandText", out text);
                string type;
                var command = new SqlCommand(text, connection);
                if (properties.TryGetValue("RdbCommandType", out type))
                    command.CommandType = (CommandType)Enum.Parse(typeof(CommandType), type);
                foreach (XElement input in inputs)
                {
                    XElement descriptor = input.Element(Bdc + "TypeDescriptor");
                    string identifier = descriptor == null ? null : (string)descriptor.Attribute("IdentifierName");
                    object value;
                    if (identifier != null)
                        value = identity[identifiers.IndexOf(identifier)];
                    else if (descriptor == null || !fields.TryGetValue((string)descriptor.Attribute("Name"), out value))
                        value = null;
                    command.Parameters.AddWithValue((string)input.Attribute("Name"), value ?? DBNull.Value);
                }
                return command;
            }
        }

        private class Entity : IEntity
        {
            private readonly LobSystem lobSystem;
            private readonly List<string> identifiers;
            private readonly Dictionary<string, EntityMethod> methods;

            public Entity(string entityNamespace, string name, LobSystem lobSystem, List<string> identifiers, Dictionary<string, EntityMethod> methods)
            {
                Namespace = entityNamespace;
                Name = name;
                this.lobSystem = lobSystem;
                this.identifiers = identifiers;
                this.methods = methods;
            }

            public string Namespace { get; private set; }

            public string Name { get; private set; }

            public ILobSystem GetLobSystem()
            {
                return lobSystem;
            }

            public IEntityInstance FindSpecific(Identity id, ILobSystemInstance lobSystemInstance)
            {
                var instance = new EntityInstance(this, (LobSystemInstance)lobSystemInstance, id.GetIdentifierValues());
                using (SqlConnection connection = instance.System.Connect())
                using (SqlDataReader reader = Method("SpecificFinder").Command(connection, identifiers, instance.Identity, instance.Fields).ExecuteReader())
                {
                    // A query that returns no row throws KeyNotFoundException in this stub,
                    // whereas the real runtime throws ObjectNotFoundException.
                    if (!reader.Read())
                        throw new KeyNotFoundException(string.Format("No {0} item has the identity {1}.", Name, string.Join(", ", instance.Identity)));
                    for (int i = 0; i < reader.FieldCount; i++)
                        instance.Fields[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                }
                return instance;
            }

            public IFilterCollection GetDefaultFinderFilters()
            {
                // This stub always returns an empty collection, and FindFiltered never reads its
                // filterList, so no filter narrows the finder's rows; the real runtime returns the
                // finder's filter descriptors and applies the values set on them.
                return new FilterCollection();
            }

            /// <summary>Runs the finder; each row is an item, identified by its identifier columns.</summary>
            public IEntityInstanceEnumerator FindFiltered(IFilterCollection filterList, ILobSystemInstance lobSystemInstance)
            {
                var found = new List<IEntityInstance>();
                var system = (LobSystemInstance)lobSystemInstance;
                using (SqlConnection connection = system.Connect())
                using (SqlDataReader reader = Method("Finder").Command(connection, identifiers, new object[0], new Dictionary<string, object>()).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < reader.FieldCount; i++)
                            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        var instance = new EntityInstance(this, system, identifiers.Select(name => row[name]).ToArray());
                        foreach (var field in row)
                            instance.Fields[field.Key] = field.Value;
                        found.Add(instance);
                    }
                }
                return new EntityInstanceEnumerator(found);
            }

            public EntityMethod Method(string type)
            {
                EntityMethod method;
                if (!methods.TryGetValue(type, out method))
                    throw new NotSupportedException(string.Format("The entity {0} has no {1} method.", Name, type));
                return method;
            }

            public void Update(EntityInstance instance)
            {
                using (SqlConnection connection = instance.System.Connect())
                    Method("Updater").Command(connection, identifiers, instance.Identity, instance.Fields).ExecuteNonQuery();
            }
        }

        private class EntityInstance : IEntityInstance
        {
            private readonly Entity entity;

            public EntityInstance(Entity entity, LobSystemInstance system, object[] identity)
            {
                this.entity = entity;
                System = system;
                Identity = identity;
            }

            public LobSystemInstance System { get; private set; }

            public object[] Identity { get; private set; }

            public Dictionary<string, object> Fields { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            public object this[string fieldName]
            {
                get { return Fields[fieldName]; }
                set { Fields[fieldName] = value; }
            }

            public Identity GetIdentity()
            {
                return new Identity(Identity);
            }

            public void Update()
            {
                entity.Update(this);
            }
        }

        private class FilterCollection : List<IFilter>, IFilterCollection
        {
        }

        private class EntityInstanceEnumerator : IEntityInstanceEnumerator
        {
            private readonly IEnumerator<IEntityInstance> items;

            public EntityInstanceEnumerator(List<IEntityInstance> items)
            {
                this.items = items.GetEnumerator();
            }

            public IEntityInstance Current { get { return items.Current; } }

            object System.Collections.IEnumerator.Current { get { return items.Current; } }

            public bool MoveNext()
            {
                return items.MoveNext();
            }

            public void Reset()
            {
                items.Reset();
            }

            public void Dispose()
            {
                items.Dispose();
            }
        }
    }
}

namespace Microsoft.SharePoint.BusinessData.Infrastructure
{
    /// <summary>The text an external data column's related field holds for an item: "__" and, per identifier value,
    /// its type code and its invariant text, escaped and joined by '|'.</summary>
    public static class EntityInstanceIdEncoder
    {
        public static string EncodeEntityInstanceId(object[] identifierValues)
        {
            return "__" + string.Join("|", identifierValues.Select(v => (int)Convert.GetTypeCode(v) + ":" + Uri.EscapeDataString(Convert.ToString(v, CultureInfo.InvariantCulture))));
        }

        public static object[] DecodeEntityInstanceId(string encodedId)
        {
            if (encodedId == null || !encodedId.StartsWith("__"))
                throw new FormatException(string.Format("'{0}' is no encoded entity instance id.", encodedId));
            return encodedId.Substring(2).Split('|').Select(part =>
            {
                int colon = part.IndexOf(':');
                return Convert.ChangeType(Uri.UnescapeDataString(part.Substring(colon + 1)), (TypeCode)int.Parse(part.Substring(0, colon)), CultureInfo.InvariantCulture);
            }).ToArray();
        }
    }
}
