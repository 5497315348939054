// Stand-in for Microsoft.Office.Server.Search.ContentProcessingEnrichment.dll: the WCF contract that search's content
// processing calls on a content enrichment web service, with an item's managed properties in and out.
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using Microsoft.Office.Server.Search.ContentProcessingEnrichment.PropertyTypes;

namespace Microsoft.Office.Server.Search.ContentProcessingEnrichment
{
    [ServiceContract]
    public interface IContentProcessingEnrichmentService
    {
        [OperationContract]
        ProcessedItem ProcessItem(Item item);
    }

    /// <summary>The item being crawled: the managed properties the enrichment step asks for.</summary>
    [DataContract]
    public class Item
    {
        [DataMember]
        public List<AbstractProperty> ItemProperties { get; set; }
    }

    /// <summary>The service's answer: the properties to write back, and 0 or an error code.</summary>
    [DataContract]
    public class ProcessedItem
    {
        [DataMember]
        public List<AbstractProperty> ItemProperties { get; set; }

        [DataMember]
        public int ErrorCode { get; set; }
    }
}

namespace Microsoft.Office.Server.Search.ContentProcessingEnrichment.PropertyTypes
{
    [DataContract]
    [KnownType(typeof(Property<string>))]
    [KnownType(typeof(Property<List<string>>))]
    [KnownType(typeof(Property<decimal>))]
    [KnownType(typeof(Property<List<decimal>>))]
    public abstract class AbstractProperty
    {
        [DataMember]
        public string Name { get; set; }
    }

    [DataContract]
    public class Property<T> : AbstractProperty
    {
        [DataMember]
        public T Value { get; set; }
    }
}
