using System.Runtime.Serialization.Json;
using ESRI.ArcGIS.Client.FeatureService;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Properties;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Contains information about relationships.
    /// </summary>
    public sealed class RelationshipEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Gets the result.
        /// </summary>
        /// <value>The result.</value>
        public RelationshipResult Result { get; private set; }

        /// <summary>
        /// The parameter name shadows the RelationshipResult type name inside this constructor, so
        /// only the argument is meant here.
        /// </summary>
        internal RelationshipEventArgs(RelationshipResult RelationshipResult, object userToken)
            : base(userToken)
        {
            // Set once here; the private setter keeps the result fixed for every handler that
            // receives these arguments.
            Result = RelationshipResult;
        }
    }
}
