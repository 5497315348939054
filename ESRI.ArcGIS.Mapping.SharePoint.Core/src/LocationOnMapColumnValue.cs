using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// The value of a location column, as JSON: the address last geocoded, its match candidates
    /// and the one chosen, and the review task opened for them.
    /// </summary>
    [DataContract]
    public class LocationOnMapColumnValue
    {
        public LocationOnMapColumnValue()
        {
            SetDefaults(default(StreamingContext));
        }

        [OnDeserializing]
        private void SetDefaults(StreamingContext context)
        {
            AssociatedTaskListItemId = -1;
        }

        [DataMember]
        public List<AddressCandidateExtension> AddressCandidates { get; set; }

        [DataMember]
        public AddressCandidateExtension SelectedCandidate { get; set; }

        [DataMember]
        public string LastGeocodedAddress { get; set; }

        /// <summary>
        /// The item id of the review task in the workflow's task list; -1 while there is none.
        /// </summary>
        [DataMember]
        public int AssociatedTaskListItemId { get; set; }

        /// <summary>
        /// Set when a user picked the candidate, so that the next workflow run keeps it.
        /// </summary>
        [DataMember]
        public bool HasSelectionBeenMade { get; set; }
    }
}
