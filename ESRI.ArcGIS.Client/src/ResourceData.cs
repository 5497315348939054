using System;
using System.Windows;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// The control templates of the symbols and edit handles, by key, from the resource
    /// dictionary compiled into this assembly (ESRI.ArcGIS.Client_Styles/FS_Themes/Default.xaml).
    /// </summary>
    internal static class ResourceData
    {
        private static ResourceDictionary dictionary;

        /// <summary>
        /// Gets the dictionary, loaded on first use.
        /// </summary>
        internal static ResourceDictionary Dictionary
        {
            get
            {
                if (dictionary == null)
                    dictionary = (ResourceDictionary)Application.LoadComponent(
                        new Uri("/ESRI.ArcGIS.Mapping.Client;component/src/ESRI.ArcGIS.Client_Styles/FS_Themes/Default.xaml", UriKind.Relative));
                return dictionary;
            }
        }
    }
}
