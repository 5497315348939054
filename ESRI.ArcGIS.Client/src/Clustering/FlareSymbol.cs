/*
 * Builds a cluster flare symbol whose control template is generated as XAML text at construction
 * time. Two XAML resources embedded in the assembly are read once into static strings. For each
 * instance, one flare-out item is stamped per requested count, each with its own rotation angle
 * and element ID. The items and a comma-separated ID list are spliced into the outer template,
 * which is then parsed with XamlReader into the ControlTemplate.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using ESRI.ArcGIS.Client.Symbols;
using System.Globalization;

namespace ESRI.ArcGIS.Client.Clustering
{
  /// <summary>
  /// Symbol for flare  display in ClusterLayer
  /// </summary>
  /// <seealso cref="ESRI.ArcGIS.Client.Clustering.FlareSymbol"/>
  /// <seealso cref="ESRI.ArcGIS.Client.Clustering.ClusterLayer"/>
  [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
  public class FlareSymbol : MarkerSymbol
  {
    /// <summary>
    /// Shared by every instance; it is null until the first construction reads both resources.
    /// </summary>
    private static string template;
    private static string itemTemplate;

    internal FlareSymbol(int count)
    {
      LoadTemplateFromResource(count);
    }

    private void LoadTemplateFromResource(int count)
    {
      // Only template is checked, but both strings are filled in the same block, so itemTemplate
      // is ready whenever template is.
      if (template == null)
      {
        System.Reflection.Assembly thisAssem = typeof(FlareSymbol).Assembly;
        var rootNamespace = "ESRI.ArcGIS.Client";
        var resourceName = string.Format("{0}.Graphics.Clustering.FlareSymbol.xaml", rootNamespace);
        using (var stream = thisAssem.GetManifestResourceStream(resourceName))
        {
          template = new StreamReader(stream).ReadToEnd();
        }
        resourceName = string.Format("{0}.Graphics.Clustering.FlareOutSymbol.xaml", rootNamespace);
        using (var stream = typeof(FlareSymbol).Assembly.GetManifestResourceStream(resourceName))
        {
          itemTemplate = new StreamReader(stream).ReadToEnd();
        }
      }

      StringBuilder sb = new StringBuilder();
      double angle = 0; 
      // The items are spaced evenly around a full circle; for count 4 the interval is 90 and the
      // angles are 0, 90, 180 and 270.
      double angleInterval = 360d / count;

      var flareOutIDs = new StringBuilder();
      for (int i = 0; i < count; i++)
      {
        // The invariant culture keeps a period as the decimal separator whatever the UI culture
        // is, so the XAML parser can read a value such as 22.5.
        string strItem = itemTemplate.Replace("{TemplateBinding Angle}", angle.ToString(System.Globalization.CultureInfo.InvariantCulture));
        string elemID = string.Format("elm{0}", i);
        strItem = strItem.Replace("{FlareOutID}", elemID);
        // A comma goes between IDs only, so count 3 gives "elm0,elm1,elm2".
        if (flareOutIDs.Length > 0)
          flareOutIDs.Append(',');
        flareOutIDs.Append(elemID);
        sb.Append(strItem);

        angle += angleInterval;
      }

      // With count 0 the loop never runs and both placeholders become empty strings.
      string strTemplate = template.Replace("{Binding FlareOuts}", sb.ToString());
      strTemplate = strTemplate.Replace("{FlareIDs}", flareOutIDs.ToString());
      using (MemoryStream stream = new MemoryStream(ASCIIEncoding.Default.GetBytes(strTemplate)))
      {
        // The parsed result is cast with as, so anything that is not a ControlTemplate is stored
        // as null.
        ControlTemplate = XamlReader.Load(stream) as ControlTemplate;
      }
    }

    /// <summary>
    /// Identifies the ForeColor dependency property.
    /// </summary>
    public static readonly DependencyProperty ForeColorProperty = DependencyProperty.Register(
      "ForeColor", typeof(Brush), typeof(FlareSymbol),
      new PropertyMetadata(new SolidColorBrush(Colors.White)));

    /// <summary>
    /// Identifies the FillColor dependency property.
    /// </summary>
    public static readonly DependencyProperty FillColorProperty = DependencyProperty.Register(
      "FillColor", typeof(Brush), typeof(FlareSymbol),
      new PropertyMetadata(new SolidColorBrush(Colors.Black)));

    /// <summary>
    /// Gets or sets the fore color.
    /// </summary>
    /// <value>
    /// The foreground color of the flare-out.
    /// </value>
    public Brush ForeColor
    {
      get { return (Brush)GetValue(ForeColorProperty); }
      internal set { SetValue(ForeColorProperty, value); }
    }

    /// <summary>
    /// Gets or sets the fill color.
    /// </summary>
    /// <value>
    /// The fill color.
    /// </value>
    public Brush FillColor
    {
      get { return (Brush)GetValue(FillColorProperty); }
      internal set { SetValue(FillColorProperty, value); }
    }

  }
}
