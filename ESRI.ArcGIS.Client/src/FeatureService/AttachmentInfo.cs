using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Input;
using ESRI.ArcGIS.Client.Properties;

namespace ESRI.ArcGIS.Client.FeatureService
{
    /// <summary>
    /// Wrapper for the response object whose attachmentInfos member holds the list.
    /// </summary>
    [DataContract]
    // Needs to be a solo type serialized in JSON
    internal sealed class AttachmentInfos
    {
        [DataMember(Name = "attachmentInfos")]
        public ObservableCollection<AttachmentInfo> Infos { get; internal set; }
    }

    /// <summary>
    /// Represents metadata information about a single attachments for a specific feature
    /// in a FeatureLayer.
    /// </summary>
    [DataContract]
    public sealed class AttachmentInfo
    {
        private FeatureLayer layer;
        private string featureID;
        private AttachmentInfos list;
        private DelegateCommand deleteCommand;

        //default constructor for the serializer to build an object 
        private AttachmentInfo()
        {
        }

        /// <summary>
        /// Must run before Delete is used. The command reads the layer and feature id, and on
        /// success removes this entry from list.Infos.
        /// </summary>
        internal void SetOwner(FeatureLayer layer, string featureID, AttachmentInfos list)
        {
            this.featureID = featureID;
            this.layer = layer;
            this.list = list;
        }

        /// <summary>
        /// Numeric value that functions to identify the attachment location, not typically
        /// needed for querying feature attachments.
        /// </summary>
        [DataMember(Name = "id")]
        public string ID { get; internal set; }
        /// <summary>
        /// A string that represents the MIME type of the corresponding attachment. 
        /// The corresponding attachment contains the actual contents of the attached file.
        /// </summary>
        [DataMember(Name = "contentType")]
        public string ContentType { get; internal set; }
        /// <summary>
        /// Numeric value that functions to identify the attachment size in bytes. 
        /// </summary>
        [DataMember(Name = "size")]
        public long Size { get; internal set; }
        /// <summary>
        /// A string that represents the user-defined filename to be displayed in the client client application. 
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; internal set; }

        /// <summary>
        /// Gets the url to the attachment.
        /// </summary>
        public Uri Uri { get; private set; }

        /// <summary>
        /// For objectID 5 and ID 3 the path is {serviceUrl}/5/attachments/3.
        /// </summary>
        internal void SetUri(string serviceUrl, string objectID, string proxyURL, string token)
        {
            var uri = string.Format("{0}/{1}/attachments/{2}", serviceUrl, objectID, ID);
            // With a token, token={token} is added as a query parameter. Without one the url is
            // only proxy-encoded.
            Uri = string.IsNullOrEmpty(token)
                      ? new Uri(WebRequest.ProxyEncodeUrlAsString(uri, proxyURL))
                      : new Uri(WebRequest.CreateUrl(uri, string.Format("token={0}", token), proxyURL));
        }

        /// <summary>
        /// Gets the command that deletes this attachment.
        /// </summary>
        /// <remarks>
        /// Examine the IsDeleteAttachmentAllowed to ensure the feature has fields that support deleting attachments.
        /// </remarks>
        public ICommand Delete
        {
            // Built once on first access and reused afterwards.
            get
            {
                if (deleteCommand == null)
                {
                    // CanExecute also needs a graphic in layer.Graphics whose ObjectIdField value,
                    // as a string, equals featureID. Without one the command stays disabled.
                    deleteCommand = new DelegateCommand(
                        (o) => layer.DeleteAttachment(featureID, new[] { ID }, (result) =>
                                {
                                    // Only the first result is checked, since a single ID is sent.
                                    if (result != null && result.Length > 0 && result[0].Success)
                                    {
                                        list.Infos.Remove(this);
                                        // Clearing layer and featureID makes CanExecute false from
                                        // now on, so the same attachment cannot be deleted twice.
                                        // RaiseCanExecuteChanged tells bound controls.
                                        layer = null;
                                        featureID = null;
                                        deleteCommand.RaiseCanExecuteChanged();
                                    }
                                }, null),
                        (o) =>//Only run when the layer is set, has attachments, and the feature allows deleting them.
                            (layer != null && !string.IsNullOrEmpty(featureID) && layer.LayerInfo != null && layer.LayerInfo.HasAttachments) &&
                            (layer.Graphics.FirstOrDefault((g) => Convert.ToString(g.Attributes[layer.LayerInfo.ObjectIdField]) == featureID) is Graphic graphic) &&
                            layer.IsDeleteAttachmentAllowed(graphic)

                    );
                }
                return deleteCommand;
            }
        }
    }

    /// <summary>
    /// Outcome of adding or deleting one attachment. globalId may be absent from the response,
    /// hence the nullable GlobalID.
    /// </summary>
    [DataContract]
    public sealed class AttachmentResult
    {
        internal AttachmentResult()
        {
        }

        [DataMember(Name = "objectId")]
        public int ObjectID { get; internal set; }

        [DataMember(Name = "globalId")]
        public int? GlobalID { get; internal set; }

        [DataMember(Name = "success")]
        public bool Success { get; internal set; }
    }

    /// <summary>
    /// Wrapper for the response of an add, holding a single result.
    /// </summary>
    [DataContract]
    // Needs to be a solo type serialized in JSON
    internal sealed class AddAttachmentResults
    {
        [DataMember(Name = "addAttachmentResult")]
        public AttachmentResult Result { get; internal set; }
    }

    /// <summary>
    /// Wrapper for the response of a delete, with one result per requested ID.
    /// </summary>
    [DataContract]
    // Needs to be a solo type serialized in JSON
    internal sealed class DeleteAttachmentResults
    {
        internal DeleteAttachmentResults() { }

        [DataMember(Name = "deleteAttachmentResults")]
        public AttachmentResult[] Results { get; internal set; }
    }
}
