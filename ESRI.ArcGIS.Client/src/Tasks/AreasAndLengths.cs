using System.Collections.Generic;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Represents the requested Areas and Lengths of a <see cref="AreasAndLengthsParameters"/>
    /// returned by the request.
    /// </summary>
    /// <seealso cref="AreasAndLengthsParameters"/>
    /// <seealso cref="GeometryService.AreasAndLengthsAsync(AreasAndLengthsParameters, object)"/>
    public class AreasAndLengths
    {
        /// <summary>
        /// A list of areas in square meters, or in the unit specified in the
        /// request's <see cref="AreasAndLengthsParameters.AreaUnit"/>.
        /// </summary>
        public List<double> Areas { get { return areas; } }
        /// <summary>
        /// A list of lengths in meters, or in the unit specified in the
        /// request's <see cref="AreasAndLengthsParameters.LengthUnit"/>.
        /// </summary>
        public List<double> Lengths { get { return lengths; } }

        /// <summary>
        /// Both lists exist from construction and have no setter, so callers always receive a
        /// non-null list that is filled in place.
        /// </summary>
        private List<double> areas = new List<double>();
        private List<double> lengths = new List<double>();
    }
}
