using System;

#pragma warning disable 1591

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// EditException returns full server error messages during edit operation.
    /// </summary>
    public sealed class EditException: Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EditException"/> class.
        /// </summary>
        /// <param name="description">The description.</param>
        internal EditException(string description):base(description)
        {
        }
    }
}
