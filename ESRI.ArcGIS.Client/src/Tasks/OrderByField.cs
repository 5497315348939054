namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Ordering indicator used with a given field.
    /// </summary>
    public sealed class OrderByField
    {
        /// <summary>
		/// Initializes a new instance of the <see cref="OrderByField"/> class.
		/// </summary>
        public OrderByField() { }

        /// <summary>
		/// Initializes a new instance of the <see cref="OrderByField"/> class.
		/// </summary>
        public OrderByField(string Field, SortOrder SortOrder = SortOrder.Ascending)
        {
            this.Field = Field;
            this.SortOrder = SortOrder;
        }

        /// <summary>
        /// Name of the field that you want to sort on.
        /// </summary>
        public string Field { get; set; }

        /// <summary>
        /// Order direction of sort (ascending or descending).
        /// </summary>
        public SortOrder SortOrder { get; set; }

        /// <summary>
        /// Returns the string representation of this object, to be used as part 
        /// of the OrderByField sql string sent to the query task service.
        /// </summary>
        /// <returns>a string form of the OrderByField</returns>
        public override string ToString()
        {
            // Produces text such as "FIELDA ASC". The enum value 0 maps to ASC, and every other
            // value maps to DESC.
            try
            {
                //e.g.  FIELDA ASC, FIELDB DESC
                string sortOrder = ((int)this.SortOrder) == 0 ? "ASC" : "DESC";
                return string.Format("{0} {1}",
                    this.Field, sortOrder);
            }
            catch
            {
                // If formatting fails, it falls back to the type name.
                return base.ToString();
            }
        }
    }
}
