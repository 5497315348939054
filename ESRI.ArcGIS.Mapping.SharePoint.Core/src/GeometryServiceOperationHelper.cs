using System.Collections.Generic;
using System.Linq;
using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Tasks;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// Runs operations of a geometry service on the locator's results.
    /// </summary>
    public class GeometryServiceOperationHelper
    {
        private readonly string geometryServiceUrl;

        public GeometryServiceOperationHelper(string geometryServiceUrl)
        {
            this.geometryServiceUrl = geometryServiceUrl;
        }

        /// <summary>
        /// The candidates with their locations projected to the spatial reference, in one request
        /// to the geometry service. Candidates without a location are kept as they are.
        /// </summary>
        public List<AddressCandidate> ProjectAddressCandidates(List<AddressCandidate> candidates, SpatialReference outSpatialReference)
        {
            List<AddressCandidate> located = candidates.Where(c => c.Location != null).ToList();
            if (located.Count == 0)
                return candidates;

            var geometryService = new GeometryService(geometryServiceUrl);
            IList<Graphic> projected = geometryService.Project(located.Select(c => new Graphic { Geometry = c.Location }), outSpatialReference);

            var result = new List<AddressCandidate>();
            int index = 0;
            foreach (AddressCandidate candidate in candidates)
            {
                if (candidate.Location == null)
                {
                    result.Add(candidate);
                    continue;
                }
                result.Add(new AddressCandidate(candidate.Address, projected[index++].Geometry as MapPoint, candidate.Score, candidate.Attributes));
            }
            return result;
        }
    }
}
