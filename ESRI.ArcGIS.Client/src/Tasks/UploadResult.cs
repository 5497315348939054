using System.Runtime.Serialization;
using ESRI.ArcGIS.Client.Utils;

#if SILVERLIGHT
#else
using System;
using System.Windows;
#endif

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Object that contains the upload result and upload item information
    /// </summary>
    [DataContract]
    public sealed class UploadResult
    {
#pragma warning disable 1591 // standard usage
        /// <summary>
        /// Gets a value indicating success or failure
        /// </summary>
        [DataMember(Name = "success")]
        public bool Success { get; set; }

        /// <summary>
        /// Gets the upload item object
        /// </summary>
        [DataMember(Name = "item")]
        public UploadItem Item { get; set; }
#pragma warning restore 1591
    }

    /// <summary>
    /// Object that contains an ID for the uploaded file, name of the file, commited state (true if completed), and date item was uploaded
    /// </summary>
    [DataContract]
    public sealed class UploadItem
    {
#pragma warning disable 1591 // standard usage
        /// <summary>
        /// Gets the ID of the uploaded item
        /// </summary>
        [DataMember(Name = "itemID")]
        public string ItemID { get; set; }

        /// <summary>
        /// Gets the name of file uploaded
        /// </summary>
        [DataMember(Name = "itemName")]
        public string ItemName { get; set; }

        /// <summary>
        /// Gets the description associated with the file uploaded
        /// </summary>
        [DataMember(Name = "description")]
        public string Description { get; set; }

        /// <summary>
        /// Gets a value indicating whether the file has been committed
        /// </summary>
        /// <remarks>Uploaded files are saved temporarly until either a service relies on it or a user commits the file to make it permanent.</remarks>
        [DataMember(Name = "committed")]
        public bool Committed { get; set; }

        /// <summary>
        /// Gets the date the item was uploaded milliseconds since 1/1/1970 
        /// </summary>
        [DataMember(Name = "date")]
        public long Date { get; set; }
#pragma warning restore 1591
    }
}
