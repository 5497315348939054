using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ESRI.ArcGIS.Client;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.FeatureService;
using ESRI.ArcGIS.Client.FeatureService.Symbols;

namespace ESRI.ArcGIS.Client.FeatureService.Editing
{
    /// <summary>
    /// Provides methods for editing.
    /// </summary>
    internal abstract class EditTool
    {
        #region EditTool

        /// <summary>
        /// A static collection of active tools for each map
        /// </summary>
        private static Dictionary<Map, EditTool> activeTools;

        /// <summary>
        /// Indicates whether the edit tool is enabled.
        /// </summary>
        private bool isEnabled;

        /// <summary>
        /// Gets or sets the map object.
        /// </summary>
        /// <value>The map object.</value>
        public Map Map { get; set; }

        /// <summary>
        /// Gets or sets whether the edit tool is continuous.
        /// </summary>
        /// <value>
        /// <c>true</c> if continuous; otherwise, <c>false</c>.
        /// </value>
        public bool Continuous { get; set; }

        /// <summary>
        /// Gets or sets whether the edit tool is enabled.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool IsEnabled
        {
            get
            {
                return isEnabled;
            }
            set
            {
                if (isEnabled != value)
                {
                    isEnabled = value;
                    OnIsEnabledChanged();
                }
            }
        }

        /// <summary>
        /// Called when <see cref="IsEnabled"/> property has been changed.
        /// </summary>
        protected virtual void OnIsEnabledChanged()
        {
            // One registry shared by every tool type, keyed by map, so each map has at most one
            // enabled tool.
            if (activeTools == null)
            {
                activeTools = new Dictionary<Map, EditTool>();
            }

            //Register the edit tool with the map object.
            if (this.Map != null)
            {
                if (isEnabled)
                {
                    // Disabling the previous tool re-enters this method with isEnabled false,
                    // which removes its entry. The next line then registers this tool in its
                    // place.
                    if (activeTools.ContainsKey(this.Map) && activeTools[this.Map] != null && activeTools[this.Map] != this)
                    {
                        //An edit tool is already active for this map. Deactivate it
                        activeTools[this.Map].IsEnabled = false;
                    }
                    // Registration happens only when Map is set at the moment of enabling. A tool
                    // enabled before its Map is assigned stays unregistered and does not switch
                    // off the map's other tools.
                    activeTools[this.Map] = this;
                }
                else
                {
                    if (activeTools.ContainsKey(this.Map))
                    {
                        // Removes the map's entry without checking it holds this tool, so
                        // disabling any tool on a map clears the registration for that map.
                        activeTools.Remove(this.Map);
                    }
                }
            }
        }

        internal bool IsGeometryEmpty(ESRI.ArcGIS.Client.Geometry.Geometry geometry)
        {
            if (geometry == null)
                return true;
            // Polygons and polylines count as empty when their extent has no size, for example all
            // points identical. Other geometry types count as empty only when null.
            if (geometry is ESRI.ArcGIS.Client.Geometry.Polygon || geometry is ESRI.ArcGIS.Client.Geometry.Polyline)
            {
                if (geometry.Extent == null || (geometry.Extent.Width == 0 && geometry.Extent.Height == 0))
                    return true;
            }
            return false;
        }
        #endregion
    }
}
