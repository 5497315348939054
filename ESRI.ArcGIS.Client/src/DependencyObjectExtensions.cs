using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace ESRI.ArcGIS.Client
{
    /// <summary>
    /// Walks the visual tree below an element.
    /// </summary>
    internal static class DependencyObjectExtensions
    {
        /// <summary>
        /// Enumerates the element and all its visual descendants, depth first, that are of type T.
        /// </summary>
        internal static IEnumerable<T> GetDescendantsAndSelf<T>(this DependencyObject element) where T : DependencyObject
        {
            if (element is T)
                yield return (T)element;
            if (!(element is Visual) && !(element is System.Windows.Media.Media3D.Visual3D))
                yield break;
            int count = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < count; i++)
            {
                foreach (T descendant in VisualTreeHelper.GetChild(element, i).GetDescendantsAndSelf<T>())
                    yield return descendant;
            }
        }
    }
}
