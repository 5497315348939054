namespace ESRI.ArcGIS.Client.Clustering
{
	/// <summary>
	/// This class is used to create new instances of ClusterGraphic classes.  The class
	/// type is used to display a red circle with a white number inside it.  The number
	/// indicates the number of features that are in the cluster represented by the graphic.
	/// </summary>
	class ClusterGraphic : Graphic
	{
		/// <summary>
		/// This constructor takes the diameter of the graphic to be created as
		/// its only argument.
		/// </summary>
		/// <param name="size">
		/// The diameter of the new graphic to be created.
		/// </param>
		/// <remarks>
		/// The size is used to set the Size property of the ClusterSymbol() that
		/// will be used to create the graphic.
		/// </remarks>
		public ClusterGraphic(double size)
		{
			// The size is the diameter computed from the cluster count in FlareClusterer.
			Symbol = new ClusterSymbol() { Size = size };
		}
	}
}
