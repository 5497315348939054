using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows;
using ESRI.ArcGIS.Client.Tasks;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Represents a table in a map service.
    /// </summary>
    [DataContract]
    public sealed class Table
    {
        /// <summary>
        /// Gets the table ID.
        /// </summary>
        /// <value>The table ID.</value>
        [DataMember(Name = "id")]
        public Int32 ID { get; internal set; }

        /// <summary>
        /// Gets the table name.
        /// </summary>
        /// <value>The table name.</value>
        [DataMember(Name = "name")]
        public String Name { get; internal set; }
    }
}
