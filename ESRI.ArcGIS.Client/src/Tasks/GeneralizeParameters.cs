using ESRI.ArcGIS.Client.Tasks.Utils.JSON;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Defines the parameters of the Generalize method of the Mensuration task.
    /// </summary>
    public sealed class GeneralizeParameters
    {
        /// <summary>
        /// The maximum allowable offset.
        /// </summary>
        public double MaxDeviation { get; set; }

        /// <summary>
        /// The unit of maximum allowable offset.
        /// </summary>
        public LinearUnit? DeviationUnit { get; set; }
    }
}
