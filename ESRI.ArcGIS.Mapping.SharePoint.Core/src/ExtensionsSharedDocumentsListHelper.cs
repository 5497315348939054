using Microsoft.SharePoint;

namespace ESRI.ArcGIS.Mapping.SharePoint.Core
{
    /// <summary>
    /// Creates the extensions list (one entry per extension: name, description, thumbnail and URL)
    /// and the library that holds the uploaded extension packs.
    /// </summary>
    public static class ExtensionsSharedDocumentsListHelper
    {
        /// <summary>
        /// The extensions of earlier versions were a document library under the title the JS
        /// extensions list now has. Such a library gets the old title, under which activation
        /// removes it, so the list can be created under its title.
        /// </summary>
        public static void RenameOldExtensibilityToArcGISMappingExtensions(SPWeb web, string extensionsTitle, string oldExtensionsTitle)
        {
            SPList list = web.Lists.TryGetList(extensionsTitle);
            if (list != null && list is SPDocumentLibrary && !web.ListExists(oldExtensionsTitle))
            {
                list.Title = oldExtensionsTitle;
                list.Update();
            }
        }

        /// <summary>
        /// Creates the extensions list when the web lacks it, with the columns an entry fills and
        /// shows them in the default view.
        /// </summary>
        public static void CreateJSExtentionsList(SPWeb web)
        {
            if (web.ListExists(ListConstants.ExtensionsList))
                return;

            SPList list = web.Lists[web.Lists.Add(ListConstants.ExtensionsList, string.Empty, SPListTemplateType.GenericList)];
            list.Fields.Add(ListConstants.Description, SPFieldType.Note, false);
            list.Fields.Add(ListConstants.ThumbnailUrl, SPFieldType.Text, false);
            list.Fields.Add(ListConstants.URL, SPFieldType.URL, false);
            list.Update();

            SPView view = list.DefaultView;
            view.ViewFields.Add(ListConstants.Description);
            view.ViewFields.Add(ListConstants.URL);
            view.Update();
        }

        /// <summary>
        /// Creates the library of the uploaded extension packs when the web lacks it.
        /// </summary>
        public static void CreateJSExtentionsDocumentLibrary(SPWeb web)
        {
            if (!web.ListExists(ListConstants.ExtensionsDocumentLibrary))
            {
                web.Lists.Add(ListConstants.ExtensionsDocumentLibrary, string.Empty, SPListTemplateType.DocumentLibrary);
                web.Update();
            }
        }
    }
}
