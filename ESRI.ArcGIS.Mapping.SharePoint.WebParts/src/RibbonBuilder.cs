/*
 * Turns the map web part's ribbon XML (a ContextualGroup holding Tab, Groups/Group and Controls
 * elements) into a RibbonConfiguration model, and also rewrites such XML in place for display. The
 * embedded full and template ribbons are read as text with the hive prefix inserted after
 * '/_layouts/', then parsed so that tab, group and control IDs get the component prefix and
 * display text is localized through the shared StringResourcesManager. Other entry points edit a
 * caller's XmlDocument: image URLs are made site-relative, controls without a matching allowed
 * command are stripped and emptied tabs removed, and configurable extension and print buttons
 * become flyout menus whose new command IDs are returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Xml;
using Microsoft.SharePoint;
using ESRI.ArcGIS.Mapping.Core;
using ESRI.ArcGIS.Mapping.EUEI;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using Res = ESRI.ArcGIS.Mapping.SharePoint.WebParts.Resources;

namespace ESRI.ArcGIS.Mapping.SharePoint.WebParts
{
  /// <summary>
  /// Holds no instance state and every member is static, so the localization manager and the
  /// exclusion list are shared by all callers.
  /// </summary>
  public class RibbonBuilder
  {
    /// <summary>
    /// Stays null until ControlsExcludedFromRuntime is first read, which fills and caches it.
    /// </summary>
    private static List<string> controlsExcludedFromRuntime;
    /// <summary>
    /// GetLocalizedText looks up every title, description and label here; because this is a public
    /// static field, replacing it changes localization for all later parses.
    /// </summary>
    public static StringResourcesManager StringResourcesManager = new StringResourcesManager();
     
    /// <summary>
    /// Parses the full embedded ribbon, so the result lists every tab, group and control it
    /// defines, with IDs prefixed by componentId; it is null only when the resource text is empty
    /// or not well-formed XML.
    /// </summary>
    public static RibbonConfiguration GetRibbonConfigurationWithAllSystemCommands(string componentId)
    {
      string ribbonXml = GetRibbonConfigurationXmlWithAllSystemCommands();
      return BuildRibbonConfigurationFromRibbonXml(ribbonXml, componentId);
    }

    /// <summary>
    /// Reads the embedded ContextualTab.xml resource to a string and inserts the hive prefix
    /// verbatim after every '/_layouts/', with no separator added, e.g. with prefix P the path
    /// '/_layouts/images/a.png' becomes '/_layouts/Pimages/a.png'.
    /// </summary>
    public static string GetRibbonConfigurationXmlWithAllSystemCommands()
    {
      string xml = string.Empty;
      Assembly thisAssembly = typeof(MapWebPart).Assembly;
      using (Stream stream = thisAssembly.GetManifestResourceStream("ESRI.ArcGIS.Mapping.SharePoint.WebParts.Embedded.ContextualTab.xml"))
      {
        using (StreamReader sr = new StreamReader(stream))
        {
          xml = sr.ReadToEnd();
        }
      }
            string hivePrefix = SharepointUtils.GetHivePrefix();
            return xml.Replace("/_layouts/", string.Format("/_layouts/{0}", hivePrefix));
    }

    /// <summary>
    /// Same read-and-prefix steps as GetRibbonConfigurationXmlWithAllSystemCommands, but over the
    /// ContextualTabTemplate.xml resource; the text is returned unparsed.
    /// </summary>
    public static string GetRibbonTemplateXml()
    {
      string xml = string.Empty;
      Assembly thisAssembly = typeof(MapWebPart).Assembly;
      using (Stream stream = thisAssembly.GetManifestResourceStream("ESRI.ArcGIS.Mapping.SharePoint.WebParts.Embedded.ContextualTabTemplate.xml"))
      {
        using (StreamReader sr = new StreamReader(stream))
        {
          xml = sr.ReadToEnd();
        }
      }
            string hivePrefix = SharepointUtils.GetHivePrefix();
            return xml.Replace("/_layouts/", string.Format("/_layouts/{0}", hivePrefix));
      }

    public static RibbonConfiguration BuildRibbonConfigurationFromRibbonXml(string ribbonXml, string componentId)
    {
      // Empty input and XML that LoadXml rejects both yield null rather than an exception, so
      // callers must check the result for null.
      if (string.IsNullOrEmpty(ribbonXml))
        return null;
      XmlDocument xmlDoc = new XmlDocument();
      try
      {
        xmlDoc.LoadXml(ribbonXml);
      }
      catch
      {
        return null;
      }
      RibbonConfiguration result = new RibbonConfiguration();

      // The XPath is relative to the document node, so the root element must be ContextualGroup;
      // any other root gives a configuration whose Tabs stays null.
      XmlNodeList tabs = xmlDoc.SelectNodes("ContextualGroup/Tab");
      if (tabs != null && tabs.Count > 0)
      {
        result.Tabs = new List<RibbonTab>();
        foreach (XmlNode tab in tabs)
        {
          string tabId = tab.Attributes["Id"] != null ? tab.Attributes["Id"].Value : null;
          // IDs that are non-empty, do not already start with componentId and are not GUIDs get
          // the prefix, e.g. componentId 'WP1' turns 'MapTab' into 'WP1_MapTab' while 'WP1_MapTab'
          // stays as it is, so parsing already-prefixed XML does not double the prefix.
          if (!string.IsNullOrEmpty(tabId) && !tabId.StartsWith(componentId, StringComparison.Ordinal) && !SharepointUtils.isGUID(tabId))
          {
            tabId = string.Format("{0}_{1}", componentId, tabId);
          }
          // A missing Sequence defaults to -1 for tabs and groups but to 0 for scaling entries; a
          // non-numeric Sequence makes int.Parse throw, and only LoadXml is inside the try block.
          RibbonTab rt = new RibbonTab()
          {
            Title = tab.Attributes["Title"] != null ? tab.Attributes["Title"].Value : null,
            Id = tabId,
            Command = tab.Attributes["Command"] != null ? tab.Attributes["Command"].Value : null,
            Description = tab.Attributes["Description"] != null ? tab.Attributes["Description"].Value : null,
            Sequence = tab.Attributes["Sequence"] != null ? int.Parse(tab.Attributes["Sequence"].Value) : -1,
            Groups = new List<RibbonGroup>(),
            SizeInfos = new List<GroupScalingInfo>(), 
            MaxSizeInfos = new List<GroupScalingInfo>()
          };
          // The attribute text serves as the resource key; when no resource is found the raw text
          // stays.
          rt.Title = GetLocalizedText(rt.Title);
          rt.Description = GetLocalizedText(rt.Description);
          // MaxSize and Scale entries point at groups through GroupId, so the same prefix rule
          // used for group Ids is applied here to keep those references matching the prefixed
          // group Ids.
          XmlNodeList ghs = tab.SelectNodes("Scaling/MaxSize");
          if (ghs != null && ghs.Count > 0)
          {
            foreach (XmlNode gh in ghs)
            {
              string groupId = gh.Attributes["GroupId"] != null ? gh.Attributes["GroupId"].Value : null;
              if (!string.IsNullOrEmpty(groupId) && !groupId.StartsWith(componentId, StringComparison.Ordinal) && !SharepointUtils.isGUID(groupId))
              {
                groupId = string.Format("{0}_{1}", componentId, groupId);
              }
              rt.MaxSizeInfos.Add(new GroupScalingInfo()
              {
                GroupId = groupId,
                Size = gh.Attributes["Size"] != null ? gh.Attributes["Size"].Value : null,
                Sequence = gh.Attributes["Sequence"] != null ? int.Parse(gh.Attributes["Sequence"].Value) : 0
              });
            }
          }
          XmlNodeList hs = tab.SelectNodes("Scaling/Scale");
          if (hs != null && hs.Count > 0)
          {
            foreach (XmlNode h in hs)
            {
              string groupId = h.Attributes["GroupId"] != null ? h.Attributes["GroupId"].Value : null;
              if (!string.IsNullOrEmpty(groupId) && !groupId.StartsWith(componentId, StringComparison.Ordinal) && !SharepointUtils.isGUID(groupId))
              {
                groupId = string.Format("{0}_{1}", componentId, groupId);
              }
              rt.SizeInfos.Add(new GroupScalingInfo()
              {
                GroupId = groupId,
                Size = h.Attributes["Size"] != null ? h.Attributes["Size"].Value : null,
                Sequence = h.Attributes["Sequence"] != null ? int.Parse(h.Attributes["Sequence"].Value) : 0
              });
            }
          }
          XmlNodeList groups = tab.SelectNodes("Groups/Group");
          if (groups != null && groups.Count > 0)
          {
            foreach (XmlNode group in groups)
            {
              // Only groups whose first child is a Controls element are modelled; any other group
              // is skipped and never added to rt.Groups.
              if (group.FirstChild != null && group.FirstChild.LocalName == "Controls")
              {
                string id = group.Attributes["Id"] != null ? group.Attributes["Id"].Value : null;
                if (!string.IsNullOrEmpty(id) && !id.StartsWith(componentId, StringComparison.Ordinal) && !SharepointUtils.isGUID(id))
                {
                  id = string.Format("{0}_{1}", componentId, id);
                }
                RibbonGroup rg = new RibbonGroup()
                {
                  Title = group.Attributes["Title"] != null ? group.Attributes["Title"].Value : null,
                  Id = id, 
                  Command = group.Attributes["Command"] != null ? group.Attributes["Command"].Value : null,
                  Description = group.Attributes["Description"] != null ? group.Attributes["Description"].Value : null,
                  Template = group.Attributes["Template"] != null ? group.Attributes["Template"].Value : null,
                  Image32by32Popup = group.Attributes["Image32by32Popup"] != null ? group.Attributes["Image32by32Popup"].Value : null,
                  Sequence = group.Attributes["Sequence"] != null ? int.Parse(group.Attributes["Sequence"].Value) : -1,
                  Controls = new List<RibbonControl>()
                };
                rg.Title = GetLocalizedText(rg.Title);
                rg.Description = GetLocalizedText(rg.Description);
                foreach (XmlNode controlNode in group.FirstChild.ChildNodes)
                {
                  if (controlNode.NodeType == XmlNodeType.Element)
                  {
                    string cId = controlNode.Attributes["Id"] != null ? controlNode.Attributes["Id"].Value : null;
                    string controlId = cId;
                    // Unlike tabs and groups, which test StartsWith, controls test Contains, so an
                    // Id holding componentId anywhere, e.g. 'X_WP1_Zoom' for 'WP1', is left
                    // unprefixed.
                    if (!string.IsNullOrEmpty(controlId) && !controlId.Contains(componentId) && !SharepointUtils.isGUID(cId))
                    {
                      controlId = string.Format("{0}_{1}", componentId, controlId);
                    }
                    // Writing the prefixed Id back into the node makes the serialized RibbonXml
                    // below carry the same Id as the RibbonControl.
                    if (controlNode.Attributes["Id"] != null)
                      controlNode.Attributes["Id"].Value = controlId;
                    
                    // GetLocalizedOuterXml localizes the node's attributes in place while building
                    // RibbonXml, so the LabelText and description values read after this
                    // initializer are already localized.
                    RibbonControl rc = new RibbonControl(controlId)
                    {
                      RibbonXml = GetLocalizedOuterXml(controlNode),
                      CommandValueId = controlNode.Attributes["CommandValueId"] != null ? controlNode.Attributes["CommandValueId"].Value : null,
                      Command = controlNode.Attributes["Command"] != null ? controlNode.Attributes["Command"].Value : null,
                      QueryCommand = controlNode.Attributes["QueryCommand"] != null ? controlNode.Attributes["QueryCommand"].Value : null,
                    };
                    // Labels, controls without an Id and (below) controls without LabelText are
                    // still added to the group, only flagged Ignore.
                    if (controlNode.LocalName == "Label" || string.IsNullOrEmpty(cId))
                    {
                      rc.Ignore = true;
                    }
                    if (controlNode.Attributes["LabelText"] != null)
                    {
                      rc.Title = controlNode.Attributes["LabelText"].Value;
                      
                      // The 16-by-16 image wins over the 32-by-32 one when both exist; with
                      // neither, DisplayIcon stays unset.
                      if (controlNode.Attributes["Image16by16"] != null)
                      {
                        rc.DisplayIcon = controlNode.Attributes["Image16by16"].Value;
                      }
                      else if (controlNode.Attributes["Image32by32"] != null)
                      {
                        rc.DisplayIcon = controlNode.Attributes["Image32by32"].Value;
                      }
                    }
                    else
                    {
                      rc.Ignore = true;
                    }
                    // ToolTipDescription takes precedence over Description; with neither,
                    // Description stays unset.
                    if (controlNode.Attributes["ToolTipDescription"] != null)
                    {
                      rc.Description = controlNode.Attributes["ToolTipDescription"].Value;
                    }
                    else if (controlNode.Attributes["Description"] != null)
                    {
                      rc.Description = controlNode.Attributes["Description"].Value;                      
                    }                    
                    rg.Controls.Add(rc);
                  }
                }
                rt.Groups.Add(rg);
              }
            }
          }
          result.Tabs.Add(rt);
        }
      }
      return result;
    }

    /// <summary>
    /// Changes controlNode and all its element descendants before serializing, so the caller's
    /// document holds the localized values afterwards as well.
    /// </summary>
    private static string GetLocalizedOuterXml(XmlNode controlNode)
    {
      LocalizeXmlNode(controlNode);
      return controlNode.OuterXml;
    }

    /// <summary>
    /// Handles element children depth-first before the node's own attributes; only LabelText,
    /// Description, ToolTipTitle and ToolTipDescription are localized, and all other attributes
    /// keep their written values.
    /// </summary>
    internal static void LocalizeXmlNode(XmlNode controlNode)
    {
      if (controlNode.ChildNodes != null && controlNode.ChildNodes.Count > 0)
      {
        foreach (XmlNode cnn in controlNode.ChildNodes)
        {
          if (cnn.NodeType == XmlNodeType.Element)
            LocalizeXmlNode(cnn);
        }
      }
      foreach (XmlAttribute attribute in controlNode.Attributes)
      {
        switch (attribute.LocalName)
        {
          case "LabelText":
          case "Description":
          case "ToolTipTitle":
          case "ToolTipDescription":
            attribute.Value = GetLocalizedText(attribute.Value);
            break;
        }
      }
    }

    /// <summary>
    /// A non-empty lookup result replaces the key, while an unknown key, an empty resource, or a
    /// null or empty key is returned unchanged.
    /// </summary>
    private static string GetLocalizedText(string key)
    {
      if (!string.IsNullOrEmpty(key))
      {
        string resource = StringResourcesManager.Get(key);
        if (!string.IsNullOrEmpty(resource))
          return resource;
        return key;
      }
      return key;
    }

    /// <summary>
    /// The stored IDs are unprefixed; FilterRibbonBasedOnAllowedCandidates prepends webPartId and
    /// '_' before comparing. The returned list is the cached instance itself, so adding to it
    /// affects every later filter call.
    /// </summary>
    public static List<string> ControlsExcludedFromRuntime
    {
      get
      {
        if(controlsExcludedFromRuntime == null)
        {
          controlsExcludedFromRuntime = new List<string>();
          controlsExcludedFromRuntime.Add("ESRI.ArcGIS.Mapping.SharePoint.MapWebPart.Ribbon.MapTab.ToolsGroup.AddTool");
          controlsExcludedFromRuntime.Add("ESRI.ArcGIS.Mapping.SharePoint.MapWebPart.Ribbon.MapTab.ToolsGroup.AddGPTool");
          controlsExcludedFromRuntime.Add("ESRI.ArcGIS.Mapping.SharePoint.MapWebPart.Ribbon.MapTab.RibbonGroup.ManageRibbon");
        }
        return controlsExcludedFromRuntime;
      }
    }

    /// <summary>
    /// Only the Image16by16 and Image32by32 attributes of direct children of each group's first
    /// Controls element are rewritten; nested menu items and tab or group attributes are not
    /// visited. A null document is left alone.
    /// </summary>
    public static void ProcessRibbonXmlForSiteRelativeUrls(XmlDocument ribbonExtensions, string currentSiteRelativeUrl)
    {
      if (ribbonExtensions == null)
        return;
      XmlNodeList tabs = ribbonExtensions.SelectNodes("ContextualGroup/Tab");

      if (tabs != null && tabs.Count > 0)
      {
        foreach (XmlNode tab in tabs)
        {
          XmlNodeList groups = tab.SelectNodes("Groups/Group");
          if (groups != null && groups.Count > 0)
          {
            foreach (XmlNode group in groups)
            {
              if (group.FirstChild != null && group.FirstChild.LocalName == "Controls")
              {
                foreach (XmlNode controlNode in group.FirstChild.ChildNodes)
                {
                  if (controlNode.NodeType == XmlNodeType.Element)
                  {
                    XmlAttribute attr = controlNode.Attributes["Image16by16"];
                    if (attr != null)
                    {
                      attr.Value = makeUrlRelativeToSiteIfNeccesary( attr.Value, currentSiteRelativeUrl);
                    }
                    attr = controlNode.Attributes["Image32by32"];
                    if (attr != null)
                    {
                      attr.Value = makeUrlRelativeToSiteIfNeccesary( attr.Value, currentSiteRelativeUrl);
                    }
                    
                  }
                }
              }
            }
          }
        }
      }

    }
    /// <summary>
    /// Empty values and absolute http or https URLs pass through untouched; layout paths are
    /// handled below; anything else is treated as relative to the current site.
    /// </summary>
    private static string makeUrlRelativeToSiteIfNeccesary(string displayIcon, string currentSiteRelativeUrl)
    {
      if (string.IsNullOrEmpty(displayIcon))
        return displayIcon;
      
      if (displayIcon.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || displayIcon.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        return displayIcon;
      
      // Layout paths stay as they are unless running sandboxed, where the file name after the last
      // '/' is looked up under Images/ via FrameworkFilesSharedDocumentsListHelper, e.g.
      // '/_layouts/foo/bar.png' becomes the path returned for 'Images/bar.png'.
      if (displayIcon.StartsWith("/_layouts/", StringComparison.OrdinalIgnoreCase))
      {
        if (SPCoreUtility.IsSandbox())
        {
          int index = displayIcon.LastIndexOf("/");
          if (index > 0)
          {
            string resourceName = @"Images/" + displayIcon.Substring((index + 1));
            return FrameworkFilesSharedDocumentsListHelper.GetFilePath(resourceName, null);
          }
          return displayIcon;
        }
        else
          return displayIcon;
      }
      // make this url relative to current site
      string url = currentSiteRelativeUrl;
      // A separator is added only when missing, e.g. '/sites/a' with 'img/x.png' gives
      // '/sites/a/img/x.png', and '/sites/a/' gives the same.
      if (!url.EndsWith("/", StringComparison.Ordinal))
        url = url + "/";
      return url + displayIcon;
    }

    /// <summary>
    /// Edits ribbonExtensions in place so it shows only controls whose Id matches a RibbonControl
    /// in commands, and drops tabs left without any allowed control. availableTabIds is always
    /// assigned, and stays empty when the document or its ContextualGroup root is missing.
    /// </summary>
    public static void FilterRibbonBasedOnAllowedCandidates(XmlDocument ribbonExtensions, List<RibbonControl> commands, string activeTabId, string webPartId, out List<string> availableTabIds)
    {
      availableTabIds = new List<string>();

      if (ribbonExtensions == null)
        return;

      XmlNode contextualGroupNode = ribbonExtensions.SelectSingleNode("ContextualGroup");

      if (contextualGroupNode == null)
        return;

      XmlNodeList tabs = contextualGroupNode.SelectNodes("Tab");
      if (tabs == null)
        return;

      // Exclusion entries get the same web part prefix as the control Ids, e.g. webPartId 'WP1'
      // turns entry E into 'WP1_E', and are then matched against Ids exactly.
      List<string> controlsToExclude = new List<string>();
      foreach (string s in ControlsExcludedFromRuntime)
      {
        controlsToExclude.Add(webPartId + "_" + s);
      }

      // Tabs, groups and controls are walked from last to first so removing the current node never
      // shifts the position of nodes still to be visited.
      for (int ii = tabs.Count - 1; ii >= 0; ii--)
      {
        XmlNode tab = (XmlNode)tabs[ii];
        bool tabHasAllowedGroup = false;
        XmlNode groups = tab.SelectSingleNode("Groups");
        if (groups != null)
        {
          XmlNodeList groupCollection = groups.SelectNodes("Group");
          
          if(groupCollection != null && groupCollection.Count >= 1)
          {
            for (int jj = groupCollection.Count - 1; jj >= 0; jj--)
            {
              XmlNode group = groupCollection[jj];
              bool groupHasAllowedControl = false;
              XmlNode controls = group.FirstChild;
              // A group with no children gets an empty Controls element so it keeps the expected
              // shape; whatever the first child is, it is used as the controls container, and
              // groups are never removed here even when emptied.
              if (controls == null)
              {
                controls = ribbonExtensions.CreateElement("Controls");
                group.AppendChild(controls);
              }
              if (controls.HasChildNodes)
              {
                for (int i = controls.ChildNodes.Count - 1; i >= 0; i--)
                {
                  {
                    XmlNode control = controls.ChildNodes[i];
                    if (control != null && control.NodeType == XmlNodeType.Element)
                    {
                      string id = control.Attributes["Id"] != null ? control.Attributes["Id"].Value : null;

                      if (!string.IsNullOrEmpty(id))
                      {
                        bool isAllowed = false;

                        // Labels never count towards keeping a group or tab. A label is removed
                        // only when commands is non-null, ForId is non-empty and none of its
                        // comma-separated targets matches a command, so every label survives when
                        // commands is null.
                        if (control.LocalName == "Label" )
                        {
                          //
                          // process the label controls to be hidden later after removal of toolbuttons
                          //
                          if(commands != null)
                          {
                            string forIds = control.Attributes["ForId"] != null ? control.Attributes["ForId"].Value: null ;
                            if(!string.IsNullOrEmpty(forIds))
                            {
                              string[] lableForIds = forIds.Split(',');
                              if(lableForIds.Length > 0)
                              {
                                if(!hasAny(commands, lableForIds, webPartId))
                                  controls.RemoveChild(control);
                              }
                            }
                          }
                        }
                        else
                        {
                          // A control survives only when its Id is not excluded, commands is
                          // non-null and some command has an identical ID; with null commands
                          // every non-label control with an Id is removed. Controls without an Id
                          // are left in place but do not count as allowed.
                          isAllowed = (!controlsToExclude.Contains(id)) && (commands != null) && !(commands.FirstOrDefault(r => (r.ID == id)) == null);
                          if (!isAllowed)
                          {
                            controls.RemoveChild(control);
                          }
                          else 
                            groupHasAllowedControl = true;
                        }
                      }
                    }
                  }
                }
              }
              // One group with an allowed control is enough to keep the tab.
              tabHasAllowedGroup |= groupHasAllowedControl;
            }

            string tabId = tab.Attributes["Id"] != null ? tab.Attributes["Id"].Value : null;
            // The active tab is kept even with nothing allowed in it. Kept tabs with an Id are
            // listed in reverse document order because of the backward loop; tabs with no Groups
            // element or no Group are neither removed nor listed.
            if (!tabHasAllowedGroup && tabId != activeTabId)
            {
              contextualGroupNode.RemoveChild(tab);
            }
            else if (!string.IsNullOrEmpty(tabId))
            {
              availableTabIds.Add(tabId);
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns on the first match. Each ForId entry is prefixed with webPartId and '_' exactly as
    /// split, without trimming, so 'A, B' searches for 'WP1_A' and 'WP1_ B'.
    /// </summary>
    private static bool hasAny(List<RibbonControl> commands, string[] ids, string webPartId)
    {
      foreach(string s in ids)
      {
        string id = webPartId + "_" + s;
        if (commands.FirstOrDefault(r => (r.ID == id)) != null)
          return true;
      }
      return false;
    }

    /// <summary>
    /// Rewrites ribbonExtensions in place and returns the command IDs of the new flyout controls it
    /// creates. The print button and Button or ToggleButton extensions whose Ids are GUIDs and that
    /// support configuration are each replaced by a FlyoutAnchor whose menu offers Configure and
    /// Execute buttons.
    /// </summary>
    public static List<string> MakeExtensionControlsConfigurableInEditMode(XmlDocument ribbonExtensions, string componentId)
    {
      List<string> commandIds = new List<string>();
      XmlNodeList tabs = ribbonExtensions.SelectNodes("ContextualGroup/Tab");
      if (tabs != null && tabs.Count > 0)
      {
        foreach (XmlNode tab in tabs)
        {
          XmlNodeList groups = tab.SelectNodes("Groups/Group");
          if (groups != null && groups.Count > 0)
          {
            foreach (XmlNode group in groups)
            {
              if (group.FirstChild != null && group.FirstChild.LocalName == "Controls" && group.FirstChild.HasChildNodes)
              {
                // ReplaceChild swaps one child for one, so the cached count and index i stay valid
                // while controls are replaced during the loop.
                int count = group.FirstChild.ChildNodes.Count;
                for (int i = 0; i < count; i++)
                {
                  XmlNode controlNode = group.FirstChild.ChildNodes[i];
                  if (controlNode.NodeType == XmlNodeType.Element)
                  {
                    if (controlNode.LocalName == "Button" || controlNode.LocalName == "ToggleButton")
                    {
                      //
                      // process the print command specially
                      //
                      if (controlNode.Attributes["Command"] != null && controlNode.Attributes["Command"].Value == "ESRI.ArcGIS.Mapping.SharePoint.MapWebPart.Commands.PrintCommand")
                      {
                        // After this call controlNode is detached from the group, but its
                        // attributes are still readable by the checks below.
                        MakePrintCommandConfigurable(group, controlNode, ribbonExtensions, commandIds);
                      }

                      string controlId = controlNode.Attributes["Id"] != null ? controlNode.Attributes["Id"].Value : null;
                      // The Id counts as an extension when it is a GUID once every occurrence of
                      // componentId is removed and leading underscores are trimmed, e.g.
                      // 'WP1_<guid>' with componentId 'WP1' yields '<guid>'.
                      if (controlId != null && SharepointUtils.isGUID(controlId.Replace(componentId, "").TrimStart(new char[] { '_', })))
                      {
                        // make extensions configurable at design/run time
                        string commandValueId = controlNode.Attributes["CommandValueId"] != null ? controlNode.Attributes["CommandValueId"].Value : null;
                        // Only extensions whose CommandValueId contains the exact text
                        // 'SupportsConfiguration=true' get the flyout; others remain plain
                        // buttons.
                        if (!string.IsNullOrEmpty(commandValueId) && commandValueId.Contains("SupportsConfiguration=true"))
                        {
                          // A fixed resource string is the label when the control has no
                          // LabelText.
                          string labelText = Res.Strings._MapTabLoginGroupTitle;
                          if (controlNode.Attributes["LabelText"] != null)
                          {
                            labelText = GetLocalizedText(controlNode.Attributes["LabelText"].Value);
                          }
                          // Whichever image is found, 16-by-16 preferred, ends up in the anchor's
                          // Image32by32 attribute.
                          string displayIcon = null;
                          if (controlNode.Attributes["Image16by16"] != null)
                          {
                            displayIcon = controlNode.Attributes["Image16by16"].Value;
                          }
                          else if (controlNode.Attributes["Image32by32"] != null)
                          {
                            displayIcon = controlNode.Attributes["Image32by32"].Value;
                          }

                          // Every derived ID starts with the control Id, e.g. for Id C: C.Flyout,
                          // C.Menu, C.MenuSection, C.MenuSection.Controls, C.Configure and
                          // C.Execute, with commands C.FlyoutAnchor.Command, C.Configure.Command
                          // and C.Command, all three added to the returned list.
                          XmlElement flyoutAnchor = ribbonExtensions.CreateElement("FlyoutAnchor");
                          flyoutAnchor.SetAttribute("Id", string.Format("{0}.Flyout", controlId));
                          String fCommand = string.Format("{0}.FlyoutAnchor.Command", controlId);
                          commandIds.Add(fCommand);
                          flyoutAnchor.SetAttribute("Command", fCommand);

                          if (!string.IsNullOrEmpty(displayIcon))
                          {
                            flyoutAnchor.SetAttribute("Image32by32", displayIcon);
                          }
                          if (!string.IsNullOrEmpty(labelText))
                          {
                            flyoutAnchor.SetAttribute("LabelText", labelText);
                          }
                          flyoutAnchor.SetAttribute("TemplateAlias", "o1");
                          // The anchor takes the button's position in the group; its Menu,
                          // MenuSection, Controls and two buttons are appended beneath it
                          // afterwards.
                          group.FirstChild.ReplaceChild(flyoutAnchor, controlNode);


                          XmlElement menu = ribbonExtensions.CreateElement("Menu");
                          menu.SetAttribute("Id", string.Format("{0}.Menu", controlId));
                          flyoutAnchor.AppendChild(menu);

                          XmlElement menuSection = ribbonExtensions.CreateElement("MenuSection");
                          menu.AppendChild(menuSection);
                          menuSection.SetAttribute("DisplayMode", "Menu16");
                          menuSection.SetAttribute("Id", string.Format("{0}.MenuSection", controlId));
                          XmlElement controlsNode = ribbonExtensions.CreateElement("Controls");
                          controlsNode.SetAttribute("Id", string.Format("{0}.MenuSection.Controls", controlId));
                          menuSection.AppendChild(controlsNode);

                          XmlElement configureButton = ribbonExtensions.CreateElement("Button");
                          string cConfigureCommand = string.Format("{0}.Configure.Command", controlId);
                          commandIds.Add(cConfigureCommand);
                          configureButton.SetAttribute("Command", cConfigureCommand );
                          configureButton.SetAttribute("Id", string.Format("{0}.Configure", controlId));
                          configureButton.SetAttribute("LabelText", Res.Strings.Configure);
                          configureButton.SetAttribute("Description", Res.Strings.ConfigureCommand);
                          configureButton.SetAttribute("Image16by16", FrameworkFilesSharedDocumentsListHelper.GetFilePath(@"images/configure16.png", null));
                          configureButton.SetAttribute("TemplateAlias", "o1");
                          controlsNode.AppendChild(configureButton);

                          XmlElement executeButton = ribbonExtensions.CreateElement("Button");
                          executeButton.SetAttribute("Id", string.Format("{0}.Execute", controlId));
                          string cCommand = string.Format("{0}.Command", controlId);
                          commandIds.Add(cCommand );
                          executeButton.SetAttribute("Command", cCommand );
                          executeButton.SetAttribute("LabelText", Res.Strings.Execute);
                          executeButton.SetAttribute("Description", Res.Strings.ExecuteCommand);
                          executeButton.SetAttribute("Image16by16", FrameworkFilesSharedDocumentsListHelper.GetFilePath(@"images/execute16.png", null));
                          executeButton.SetAttribute("TemplateAlias", "o1");
                          controlsNode.AppendChild(executeButton);
                        }
                      }
                    }
                  }
                }
              }
            }
          }
        }
      }
      // Holds three command IDs per converted extension and two per print button, in the order the
      // controls were met.
      return commandIds;
    }

    /// <summary>
    /// Same flyout layout as for extensions, but every ID is derived from the Command attribute
    /// value rather than the Id, so the caller must only pass a node that has a Command attribute.
    /// The Execute button reuses that command, so only two new commands are added to the list.
    /// </summary>
    private static void MakePrintCommandConfigurable(XmlNode groupNode, XmlNode controlNode, XmlDocument ribbonExtensions, List<string> commands)
    {

      string labelText = controlNode.Attributes["LabelText"] != null ? GetLocalizedText(controlNode.Attributes["LabelText"].Value) : Res.Strings._MapTabLoginGroupTitle;

      string controlId = controlNode.Attributes["Command"].Value;
      
      // the original print button will be replaced by a FlyoutAnchor with configurable sub buttons 
      XmlElement flyoutAnchor = ribbonExtensions.CreateElement("FlyoutAnchor");
      flyoutAnchor.SetAttribute("Id", string.Format("{0}.Flyout", controlId));
      string fCommand = string.Format("{0}.FlyoutAnchor.Command", controlId);
      commands.Add(fCommand);
      flyoutAnchor.SetAttribute("Command", fCommand);

      // Unlike the extension path, each image size is copied to its own attribute, and only when
      // non-empty.
      if (controlNode.Attributes["Image16by16"] != null && !string.IsNullOrEmpty(controlNode.Attributes["Image16by16"].Value))
      {
        flyoutAnchor.SetAttribute("Image16by16", controlNode.Attributes["Image16by16"].Value);
      }
      if (controlNode.Attributes["Image32by32"] != null && !string.IsNullOrEmpty(controlNode.Attributes["Image32by32"].Value))
      {
        flyoutAnchor.SetAttribute("Image32by32", controlNode.Attributes["Image32by32"].Value);
      }

      if (!string.IsNullOrEmpty(labelText))
      {
        flyoutAnchor.SetAttribute("LabelText", labelText);
      }
      flyoutAnchor.SetAttribute("TemplateAlias", "o1");

      groupNode.FirstChild.ReplaceChild(flyoutAnchor, controlNode);

      XmlElement menu = ribbonExtensions.CreateElement("Menu");
      menu.SetAttribute("Id", string.Format("{0}.Menu", controlId));
      flyoutAnchor.AppendChild(menu);

      XmlElement menuSection = ribbonExtensions.CreateElement("MenuSection");
      menu.AppendChild(menuSection);
      menuSection.SetAttribute("DisplayMode", "Menu16");
      menuSection.SetAttribute("Id", string.Format("{0}.MenuSection", controlId));
      XmlElement controlsNode = ribbonExtensions.CreateElement("Controls");
      controlsNode.SetAttribute("Id", string.Format("{0}.MenuSection.Controls", controlId));
      menuSection.AppendChild(controlsNode);

      XmlElement configureButton = ribbonExtensions.CreateElement("Button");
      string cCommand = string.Format("{0}.Configure.Command", controlId);
      commands.Add( cCommand);
      configureButton.SetAttribute("Command", cCommand );
      configureButton.SetAttribute("Id", string.Format("{0}.Configure", controlId));
      configureButton.SetAttribute("LabelText", Res.Strings.Configure);
      configureButton.SetAttribute("Description", Res.Strings.ConfigureCommand);
      configureButton.SetAttribute("Image16by16", FrameworkFilesSharedDocumentsListHelper.GetFilePath(@"images/configure16.png", null));
      configureButton.SetAttribute("TemplateAlias", "o1");
      controlsNode.AppendChild(configureButton);

      XmlElement executeButton = ribbonExtensions.CreateElement("Button");
      executeButton.SetAttribute("Id", string.Format("{0}.Execute", controlId));
      // The Execute button keeps the original print command, so existing handlers for it still
      // apply and no new command ID is recorded.
      executeButton.SetAttribute("Command", controlId);
      executeButton.SetAttribute("LabelText", Res.Strings.Execute);
      executeButton.SetAttribute("Description", Res.Strings.ExecuteCommand);
      executeButton.SetAttribute("Image16by16", FrameworkFilesSharedDocumentsListHelper.GetFilePath(@"images/execute16.png", null));
      executeButton.SetAttribute("TemplateAlias", "o1");
      controlsNode.AppendChild(executeButton);
    }
  }
}
