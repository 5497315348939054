/*
 * Finds the editable controls of a SharePoint list form around a given control and describes each
 * one as a FormUIElement with field name, control, client ID and kind. Both public paths start
 * from the nearest ListFieldIterator ancestor of that control. The 2013 path walks the iterator's
 * grandchildren and builds client IDs from the field name, field ID and rendering-control type
 * name. The 2010 path gathers every FormField under the iterator and finds the TextBox,
 * DropDownList or CheckBox inside each one. Type checks in WebControlUtils compare exact types, so
 * subclasses are not matched.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using ESRI.ArcGIS.Mapping.SharePoint.Core;
using ESRI.ArcGIS.Mapping.Core;
using Microsoft.SharePoint;


namespace ESRI.ArcGIS.Mapping.SharePoint.WebParts
{
    internal class SharePointFormWebPageUtils
    {
        /// <summary>
        /// If no ListFieldIterator ancestor exists, GetFormUIElements falls back to the first one
        /// on the page.
        /// </summary>
        public static List<FormUIElement> GetFormUIElements2013(System.Web.UI.Page page, Control control)
        {
            ListFieldIterator parentIterator = WebControlUtils.RecurseFindParentControlByType(control, typeof(ListFieldIterator)) as ListFieldIterator;
            return GetFormUIElements(page, parentIterator);   
        }  
		
		/// <summary>
		/// Returns an empty list, not null, when no ListFieldIterator ancestor exists, because
		/// GetFormFields returns early on null.
		/// </summary>
		public static List<FormField> GetFormFieldsRelativeTo(System.Web.UI.Page page, Control control)
        {
            ListFieldIterator parentIterator = WebControlUtils.RecurseFindParentControlByType(control, typeof(ListFieldIterator)) as ListFieldIterator;
            var output = new List<FormField>();
            GetFormFields(parentIterator, output);
            return output;
        }  

        public static List<FormUIElement> GetFormUIElements2010(System.Web.UI.Page page, Control control)
        {
            List<FormField> listOfFormFields = GetFormFieldsRelativeTo(page, control);
            

            List<FormUIElement> listOfFormUIElement = new List<FormUIElement>();
            foreach (FormField ff in listOfFormFields)
            {
                // Form fields with no SPField, or with a hidden SPField, are skipped.
                if (ff.Field != null && ff.Field.Hidden != true)
                {
                    // If no TemplateContainer is found, the field's first child control is used; a
                    // field with no children is skipped.
                    Control templateContainer = WebControlUtils.RecurseFindChildControlByType(ff, typeof(TemplateContainer));
                    if (templateContainer == null)
                    {
                        if(ff.Controls != null && ff.Controls.Count > 0)
                        {
                            templateContainer = ff.Controls[0];
                        }
                        if (templateContainer == null)
                        {
                            continue;
                        }
                    }
                    // A TextBox is preferred, and a DropDownList is searched for only when none is
                    // found.
                    Control textBoxOrDropDown = WebControlUtils.RecurseFindChildControlByType(templateContainer, typeof(TextBox));
                    TextBox textbox = textBoxOrDropDown as TextBox;
                    DropDownList dropdown = null;
                    if (textbox == null)
                    {
                        textBoxOrDropDown = WebControlUtils.RecurseFindChildControlByType(templateContainer, typeof(DropDownList));
                        dropdown = textBoxOrDropDown as DropDownList;
                    }
                    FormUIElement fe = new FormUIElement() { FieldName = ff.Field.InternalName, ControlRef = textBoxOrDropDown };
                    if (dropdown != null)
                    {
                        fe.Type = "dropdown";
                        fe.ClientID = dropdown.ClientID;
                    }
                    else if (textbox == null)
                    {
                        // With neither a text box nor a dropdown, a CheckBox is tried; a field
                        // with none of the three produces no element.
                        CheckBox chkBox = WebControlUtils.RecurseFindChildControlByType(templateContainer, typeof(CheckBox)) as CheckBox;
                        if (chkBox == null)
                        {
                            continue;
                        }
                        fe.ControlRef = chkBox;
                        fe.Type = "checkbox";
                        fe.ClientID = chkBox.ClientID;
                    }
                    else
                    {
                        // Multi-line text boxes are reported as "textarea", all others as
                        // "textbox".
                        fe.Type = textbox.TextMode == TextBoxMode.MultiLine ? "textarea" : "textbox";
                        fe.ClientID = textbox.ClientID;
                    }
                    listOfFormUIElement.Add(fe);

                    SPFieldChoice fieldChoice = ff.Field as SPFieldChoice;
                    // A fill-in choice field whose text box was found first also gets a second
                    // element with the same FieldName for its dropdown, so one field can yield a
                    // "textbox" element and a "dropdown" element.
                    if (fieldChoice != null && fieldChoice.FillInChoice)
                    {
                        textBoxOrDropDown = WebControlUtils.RecurseFindChildControlByType(templateContainer, typeof(DropDownList));
                        dropdown = textBoxOrDropDown as DropDownList;
                        if (dropdown != null)
                        {
                            listOfFormUIElement.Add(new FormUIElement()
                            {
                                FieldName = ff.Field.InternalName,
                                ControlRef = textBoxOrDropDown,
                                Type = "dropdown",
                                ClientID = dropdown.ClientID
                            });
                        }
                    }
                }
            }

            return listOfFormUIElement;
        }

        private static void GetFormFields(Control parent, List<FormField> list)
        {
            // Pre-order, depth-first walk that also descends into FormField controls, so nested
            // FormFields are added after their parent.
            if (parent == null) return;
            FormField field = parent as FormField;
            if (field != null)
            {
                list.Add(field);
            }
            if (parent.HasControls())
            {
                foreach (Control child in parent.Controls)
                {
                    GetFormFields(child, list);
                }
            }
        }
        private static List<FormUIElement> GetFormUIElements(System.Web.UI.Page page, ListFieldIterator listIterator)
        {
            // Without an iterator ancestor, the whole page is searched; null is returned if none
            // exists at all.
            if (listIterator == null)
            {
                listIterator = WebControlUtils.RecurseFindChildControlByType(page, typeof(ListFieldIterator)) as ListFieldIterator;
            }
            if(listIterator == null) 
            {
                return null;
            }
            List<FormUIElement> listOfFormUIElement = new List<FormUIElement>();
            foreach (Control c in listIterator.Controls)
            {
                foreach(Control control in c.Controls)
                {
                    // Only the first FormField under each grandchild of the iterator is used.
                    FormField formField = WebControlUtils.RecurseFindChildControlByType(control, typeof(FormField)) as FormField;
                    if(formField != null)
                    {
                        // Skips the location field by its internal name, where spaces are encoded,
                        // for example "A B" becomes "A_x0020_B".
                        if (formField.FieldName != ListConstants.LocationOnMapDisplayName.Replace(" ", "_x0020_"))
                        {
                            // The client ID has the form
                            // fieldName_fieldId_$RenderingControlTypeName, and "NoteField" is
                            // replaced with "TextField" anywhere in that string, including in the
                            // field name.
                            listOfFormUIElement.Add(new FormUIElement()
                            {
                                FieldName = formField.FieldName,
                                ClientID = (formField.FieldName + "_" + formField.Field.Id.ToString() + "_$" + formField.Field.FieldRenderingControl.GetType().Name).Replace("NoteField", "TextField"),
                                Type = formField.GetType().Name,
                                ControlRef = control
                            });
                        }
                    }
                }
            }
            return listOfFormUIElement;
        }
        
    }
}
