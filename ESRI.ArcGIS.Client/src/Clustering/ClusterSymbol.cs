/*
 * A marker symbol built from the "ClusterSymbol" template in the shared resource dictionary, with
 * a default font size of 9. Both offsets always report half of Size (Size 20 gives offsets of 10),
 * and setting either offset throws NotSupportedException.
 */
using System;
using ESRI.ArcGIS.Client.Symbols;
using System.Windows.Controls;

namespace ESRI.ArcGIS.Client.Clustering
{
    internal class ClusterSymbol : MarkerSymbol
    {
        public ClusterSymbol() : base()
        {
            ControlTemplate = ResourceData.Dictionary["ClusterSymbol"] as ControlTemplate;
            FontSize = 9;
        }
        public double Size { get; set; }
        public override double OffsetX
        {
            get { return Size / 2; }
            set { throw new NotSupportedException(); }
        }
        public override double OffsetY
        {
            get { return Size / 2; }
            set { throw new NotSupportedException(); }
        }
        public double FontSize { get; set; }
    }
}
