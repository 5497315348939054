using System.Collections.Generic;

namespace ESRI.ArcGIS.Mapping.Core
{
    /// <summary>
    /// A map web part's ribbon as read from its ribbon XML: tabs of groups of controls.
    /// </summary>
    public class RibbonConfiguration
    {
        public List<RibbonTab> Tabs { get; set; }
    }

    public class RibbonTab
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Command { get; set; }
        public int Sequence { get; set; }
        public List<RibbonGroup> Groups { get; set; }
        public List<GroupScalingInfo> SizeInfos { get; set; }
        public List<GroupScalingInfo> MaxSizeInfos { get; set; }
    }

    public class RibbonGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Command { get; set; }
        public string Template { get; set; }
        public string Image32by32Popup { get; set; }
        public int Sequence { get; set; }
        public List<RibbonControl> Controls { get; set; }
    }

    /// <summary>
    /// A control of a group; RibbonXml is its element as it goes to the page.
    /// </summary>
    public class RibbonControl
    {
        public RibbonControl(string id)
        {
            ID = id;
        }

        public string ID { get; private set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string DisplayIcon { get; set; }
        public string Command { get; set; }
        public string QueryCommand { get; set; }
        public string CommandValueId { get; set; }
        public string RibbonXml { get; set; }

        /// <summary>
        /// Labels and controls without an id or a label text, which are not listed.
        /// </summary>
        public bool Ignore { get; set; }
    }

    /// <summary>
    /// The size a group takes at a step of the tab's scaling.
    /// </summary>
    public class GroupScalingInfo
    {
        public string GroupId { get; set; }
        public string Size { get; set; }
        public int Sequence { get; set; }
    }
}
