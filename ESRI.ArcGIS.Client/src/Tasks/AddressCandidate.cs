using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using ESRI.ArcGIS.Client.Geometry;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// The Candidate class is used with the Locator Geocoding tasks and represents a candidate for a geocoding operations.
    /// One or more Candidate objects is returned as the result of executing a GeocodeTask or ReverseGeocodeTask task.
    /// </summary>
    [DataContract]
    [SuppressMessage("Microsoft.Design", "CA1027:MarkEnumsWithFlags", Justification = "DataMembers used for serialization")]
    public class AddressCandidate
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AddressCandidate"/> class.
        /// </summary>
        /// <param name="address">The description of the location, or what you would expect the users to enter when searching.</param>
        /// <param name="location">A point (represented by an ESRI.ArcGIS.Client.Geometry.MapPoint object) representing the location of the input address.</param>
        /// <param name="score">A score (0-100 as defined by 100.0 Match) indicating how confident the locator is that this candidate is a match for the input address.</param>
        /// <param name="attributes">A dictionary of field names and attribute values of each candidate returned.</param>
        public AddressCandidate(string address, MapPoint location, int score, IDictionary<string, object> attributes)
        {
            // Attributes is never null after construction, because a null argument is replaced
            // with an empty dictionary, so callers can enumerate it without checking.
            Address = address;
            Location = location;
            // Score is stored as given and is not clamped to the 0-100 range.
            Score = score;
            Attributes = attributes ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Gets or sets a String value that determines the address string that was matched.
        /// </summary>
        /// <value>
        /// A string value representing the address string that was matched.
        /// </value>
        [DataMember(Name = "address")]
        public string Address { get; internal set; }

        /// <summary>
        /// Gets or sets a dictionary that represents the attribute fields returned from the service.
        /// </summary>
        [DataMember(Name = "attributes")]
        public IDictionary<string, object> Attributes { get; internal set; }

        /// <summary>
        /// Gets or sets a MapPoint that determines the location of candidate.
        /// </summary>
        /// <value>
        /// A MapPoint value representing the location of candidate.
        /// </value>
        [DataMember(Name = "location")]
        public MapPoint Location { get; internal set; }

        /// <summary>
        /// Gets or sets an Int32 value that determines the score of candidate.
        /// </summary>
        /// <value>
        /// A Int32 value representing the score of candidate.
        /// </value>
        [DataMember(Name = "score")]
        public int Score { get; internal set; }
    }
}
