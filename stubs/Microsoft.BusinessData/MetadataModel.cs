// Stand-in for Microsoft.BusinessData.dll (namespaces Microsoft.BusinessData.MetadataModel and .Runtime): the
// interfaces of the Business Data Connectivity catalog and runtime; the SharePoint stand-in's BdcService
// implements them over the models it imports.
using System.Collections.Generic;

namespace Microsoft.BusinessData.MetadataModel
{
    using Microsoft.BusinessData.Runtime;

    /// <summary>The entities (external content types) of the imported models.</summary>
    public interface IMetadataCatalog
    {
        IEntity GetEntity(string entityNamespace, string entityName);
    }

    public interface IEntity
    {
        string Namespace { get; }

        string Name { get; }

        ILobSystem GetLobSystem();

        /// <summary>Reads the one external item that the identity names, through the entity's specific finder.</summary>
        IEntityInstance FindSpecific(Identity id, ILobSystemInstance lobSystemInstance);

        /// <summary>The filters of the entity's finder, to be passed to FindFiltered.</summary>
        IFilterCollection GetDefaultFinderFilters();

        /// <summary>Reads the external items through the entity's finder.</summary>
        IEntityInstanceEnumerator FindFiltered(IFilterCollection filterList, ILobSystemInstance lobSystemInstance);
    }

    /// <summary>The external system an entity comes from.</summary>
    public interface ILobSystem
    {
        IDictionary<string, ILobSystemInstance> GetLobSystemInstances();
    }

    /// <summary>One named connection to the external system.</summary>
    public interface ILobSystemInstance
    {
        string Name { get; }
    }
}

namespace Microsoft.BusinessData.Runtime
{
    /// <summary>The identifier values of one external item, in the order of the entity's identifiers.</summary>
    public class Identity
    {
        private readonly object[] values;

        public Identity(params object[] identifierValues)
        {
            values = identifierValues;
        }

        public object[] GetIdentifierValues()
        {
            return (object[])values.Clone();
        }
    }

    /// <summary>One external item: its field values by name; Update writes them back through the entity's updater.</summary>
    public interface IEntityInstance
    {
        object this[string fieldName] { get; set; }

        /// <summary>The identifier values of the item.</summary>
        Identity GetIdentity();

        void Update();
    }

    /// <summary>A filter of a finder; the stand-in's finders take none.</summary>
    public interface IFilter
    {
    }

    public interface IFilterCollection : IList<IFilter>
    {
    }

    /// <summary>The external items a finder read.</summary>
    public interface IEntityInstanceEnumerator : IEnumerator<IEntityInstance>
    {
    }
}
