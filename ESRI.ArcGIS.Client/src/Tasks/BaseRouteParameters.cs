namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Base class of the input parameters of the network analysis tasks: routes and closest
    /// facilities.
    /// </summary>
    public abstract class BaseRouteParameters
    {
    }
}
