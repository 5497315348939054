using System.Collections.Generic;

namespace ESRI.ArcGIS.Client.Tasks
{
	/// <summary>
	/// Represents a FindAddresses response.
	/// </summary>
	/// <since>2.0</since>
	public sealed class FindAddressesResult
	{
		/// <summary>
		/// Gets the list of <see cref="ESRI.ArcGIS.Client.Tasks.AddressCandidate">AddressCandidates</see> 
		/// of results from the FindAddress operation.
		/// </summary>
		/// <remarks>
		/// <para>
		/// For more search result details see <see cref="ESRI.ArcGIS.Client.Tasks.AddressCandidate">AddressCandidate</see>.
        /// The AddressCandidates include the geocoded coordinates, the percentage match score per each candidate,
        /// and the input address fields which have been parsed and standardized to match a potential result.
		/// </para>
		/// </remarks>
		public IList<AddressCandidate> AddressCandidates { get; internal set; }
	}
}
