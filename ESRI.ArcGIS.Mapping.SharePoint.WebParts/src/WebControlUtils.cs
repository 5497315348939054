using System;
using System.Web.UI;

namespace ESRI.ArcGIS.Mapping.SharePoint.WebParts
{
    internal class WebControlUtils
    {
        /// <summary>
        /// With resolveByClientId the match is a ClientID suffix, otherwise an ID within each
        /// naming container. The search is depth-first and returns the first hit.
        /// </summary>
        public static Control RecurseFindControl(Control root, string id, bool resolveByClientId)
        {
            if (resolveByClientId)
            {
                if (root.ClientID.EndsWith(id, StringComparison.Ordinal)) return root;
                if (root.Controls == null) return null;
                foreach (Control ctl in root.Controls)
                {
                    Control match = RecurseFindControl(ctl, id, resolveByClientId);
                    if (match != null) return match;
                }
            }
            else
            {
                // root id the same as the one we are looking for 
                Control control = root.FindControl(id);
                if (control != null) return control;
                // recurse into root hierarchy 
                if (root.Controls == null) return null;
                foreach (Control ctl in root.Controls)
                {
                    Control match = RecurseFindControl(ctl, id, resolveByClientId);
                    if (match != null) return match;
                }
            }
            return null;
        }

        public static Control RecurseFindControl(Control root, string id)
        {
            return RecurseFindControl(root, id, false);
        }

        /// <summary>
        /// Retrieves the child control in the Controls collection that
        /// matches the specified skipHowMany-th argument of the same Type as controlType. 
        /// If a match is found, the control is returned. 
        /// If no match is found, null is returned.
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="controlType"></param>
        /// <param name="skipHowMany"></param>
        /// <returns></returns>
        public static Control GetChildControlByType(Control parent, Type controlType, int skipHowMany)
        {
            // The type must match exactly, so subclasses never count. With skipHowMany 1 the
            // second matching direct child is returned.
            int count = 0;
            foreach (Control ctrl in parent.Controls)
            {
                if (ctrl.GetType() == controlType)
                {
                    if (count++ >= skipHowMany)
                        return ctrl;
                }
            }
            return null;
        }

        /// <summary>
        /// Retrieves the child control in the Controls collection that
        /// is of the same Type as controlType. 
        /// If a match is found, the control is returned. 
        /// If no match is found, null is returned.
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="controlType"></param>
        /// <returns></returns>
        public static Control GetChildControlByType(Control parent, Type controlType)
        {
            return GetChildControlByType(parent, controlType, 0);
        }

        /// <summary>
        /// Depth-first with exact type matching; parent itself is returned if it matches.
        /// </summary>
        public static Control RecurseFindChildControlByType(Control parent, Type controlType)
        {
            //if there is no parent control, there is no need to continue the search.
            if (parent == null)
                return null;

            if (parent.GetType() == controlType)
                return parent;
            else
                foreach (Control ctl in parent.Controls)
                {
                    Control match = RecurseFindChildControlByType(ctl, controlType);
                    if (match != null)
                        return match;
                }
            return null;
        }

        /// <summary>
        /// Starts at the parent, so child itself is never returned even when its type matches.
        /// </summary>
        public static Control RecurseFindParentControlByType(Control child, Type controlType)
        {
            if (child == null) return null;

            Control parent = child.Parent;
            if (parent == null) return null;

            if (parent.GetType() == controlType)
            {
                return parent;
            }

            return RecurseFindParentControlByType(parent, controlType);
        }
    }
}
