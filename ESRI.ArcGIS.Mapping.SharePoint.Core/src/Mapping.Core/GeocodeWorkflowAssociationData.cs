using System;
using System.Runtime.Serialization;
using ESRI.ArcGIS.Mapping.SharePoint.Core;

namespace ESRI.ArcGIS.Mapping.Core
{
    /// <summary>
    /// The association data of the locate workflow, kept as JSON in the association: who reviews
    /// the match candidates and how the review task reads. Title and Description may hold {0} for
    /// the address.
    /// </summary>
    [DataContract]
    public class GeocodeWorkflowAssociationData
    {
        [DataMember]
        public UserEntity User { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// DateTime.MinValue, the default, is no due date.
        /// </summary>
        public DateTime DueDate { get; set; }

        [DataMember]
        public bool CreateTaskToReviewAddressMatchCandidates { get; set; }

        [DataMember]
        public bool InitiateWorkflowOnFinish { get; set; }

        /// <summary>
        /// A due date is written only when one is set: DateTime.MinValue cannot be written as JSON
        /// on a server east of UTC.
        /// </summary>
        [DataMember(Name = "DueDate", EmitDefaultValue = false)]
        private DateTime? DueDateValue
        {
            get { return DueDate == DateTime.MinValue ? (DateTime?)null : DueDate; }
            set { DueDate = value ?? DateTime.MinValue; }
        }
    }
}
