/*
 * Wraps one geocoding match (address text, map point, integer score and attribute dictionary) in a
 * data-contract class whose members serialize under the lowercase names address, attributes,
 * location and score.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    [DataContract]
    public class AddressCandidateExtension
    {

        public AddressCandidateExtension(string address, MapPoint location, int score, Dictionary<string, object> attributes)
        {
            Address = address;
            Location = location;
            Score = score;
            Attributes = attributes;
        }

        public AddressCandidateExtension(AddressCandidate candidate )
        {
            // A null candidate is accepted and leaves every property at its default: null for the
            // references and 0 for Score.
            if (candidate == null) return;
            Address = candidate.Address;
            Location = candidate.Location;
            Score = candidate.Score;
            Attributes = candidate.Attributes;
        }

        [DataMember(Name = "address")]
        public string Address {get; set;}

        [DataMember(Name = "attributes")]
        public IDictionary<string, object> Attributes { get; set; }

        [DataMember(Name = "location")]
        public MapPoint Location { get; set; }

        [DataMember(Name = "score")]
        public int Score { get; set; }
    }
}
