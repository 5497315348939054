namespace ESRI.ArcGIS.Client.FeatureService
{
    /// <summary>
    /// The cardinality of a relationship; read from esriRelCardinality followed by the name.
    /// </summary>
    public enum Cardinality
    {
        OneToOne,
        OneToMany,
        ManyToMany
    }
}
