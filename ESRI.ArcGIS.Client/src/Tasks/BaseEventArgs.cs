using System.Collections.Generic;
using ESRI.ArcGIS.Client.Geometry;
using System;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Contains information about the result of an <see cref="ESRI.ArcGIS.Client.Tasks.GeneratePointsTask" /> 
    /// request.
    /// </summary>
    public sealed class GraphicsEventArgs : TaskEventArgs
    {
        /// <summary>
        /// List of generated points.
        /// </summary>
        public IList<Graphic> Results { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="GraphicsEventArgs" /> class.
        /// </summary>
        /// <param name="graphics">List of generated points.</param>
        /// <param name="userToken">The asynchronous task identifier.</param>
        public GraphicsEventArgs(IList<Graphic> graphics, object userToken)
            : base(userToken)
        {
            // The list reference is stored as passed, so later changes to that list show through
            // Results.
            Results = graphics;
        }
    }

    /// <summary>
    /// Contains information about the result of a 
    /// <see cref="ESRI.ArcGIS.Client.Tasks.CutPolylineTask" />
    /// request.
    /// </summary>
    public sealed class CutEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Array of [0] left and [1] right indices of where the input polyline was cut.
        /// <remarks>WARNING: This is a public field, not a property.</remarks>
        /// </summary>
        public int[] CutIndexes;

        /// <summary>
        /// List of polylines that are the result of a cut operation.
        /// </summary>
        public IList<Graphic> Results { get; private set; }

        /// <summary>
        /// Only the library constructs this. Results and CutIndexes are taken as passed.
        /// </summary>
        internal CutEventArgs(IList<Graphic> graphics, object userToken, int[] cutIndexes)
            : base(userToken)
        {
            Results = graphics;
            // CutIndexes is a public field, not a property, so handlers can overwrite it. The
            // array is stored by reference.
            CutIndexes = cutIndexes;
        }
    }

    /// <summary>
    /// Contains information about the results of a 
    /// <see cref="ESRI.ArcGIS.Client.Tasks.LabelPointFromPolygonTask" /> 
    /// request.
    /// </summary>
    public sealed class GeometryEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Represents a geometry object.
        /// </summary>
        public Geometry.Geometry Result { get; private set; }

        /// <summary>
        /// Result is read-only to handlers once the event is raised.
        /// </summary>
        internal GeometryEventArgs(Geometry.Geometry geometry, object userToken)
            : base(userToken)
        {
            Result = geometry;
        }
    }

    /// <summary>
    /// Contains information about the result of a failed task.
    /// </summary>
    public sealed class TaskFailedEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Error is the exception the failing task passed in, exposed read-only.
        /// </summary>
        internal TaskFailedEventArgs(Exception error, object userToken)
            : base(userToken)
        {
            Error = error;
        }

        /// <summary>
        /// Gets or sets the error.
        /// </summary>
        /// <value>The error.</value>
        public Exception Error { get; private set; }
    }

    /// <summary>
    /// Contains information regarding the result of a query operation.
    /// </summary>
    public sealed class QueryEventArgs : TaskEventArgs
    {
        /// <summary>
        /// List of results.
        /// </summary>
        public FeatureSet FeatureSet { get; private set; }

        /// <summary>
        /// The FeatureSet is stored by reference. Handlers share it with whatever produced it.
        /// </summary>
        internal QueryEventArgs(FeatureSet featureSet, object userToken)
            : base(userToken)
        {
            FeatureSet = featureSet;
        }
    }

    /// <summary>
    /// Contains information relative to the results of a query operation.
    /// </summary>
    public sealed class QueryCountEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Gets the count.
        /// </summary>
        /// <value>
        /// The count.
        /// </value>
        public int Count { get; private set; }

        /// <summary>
        /// Count holds the number reported by the query operation and has no setter outside this
        /// class.
        /// </summary>
        internal QueryCountEventArgs(int count, object userToken)
            : base(userToken)
        {
            Count = count;
        }
    }

    /// <summary>
    /// Contains information about the result of a 
    /// <see cref="ESRI.ArcGIS.Client.Tasks.IdentifyTask" />
    /// request.
    /// </summary>
    public sealed class IdentifyEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Gets the identify results.
        /// </summary>
        /// <value>
        /// The identify results.
        /// </value>
        public List<IdentifyResult> IdentifyResults { get; private set; }

        /// <summary>
        /// The list is stored by reference, so handlers receive the same instance the task built.
        /// </summary>
        internal IdentifyEventArgs(List<IdentifyResult> results, object userToken)
            : base(userToken)
        {
            IdentifyResults = results;
        }
    }

    /// <summary>
    /// Contains information about the result of a 
    /// <see cref="ESRI.ArcGIS.Client.Tasks.FindTask" />
    /// request.
    /// </summary>
    public sealed class FindEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Gets the find results.
        /// </summary>
        /// <value>
        /// The find results.
        /// </value>
        public List<FindResult> FindResults { get; private set; }

        /// <summary>
        /// Same as IdentifyEventArgs: the list is stored by reference and is read-only to handlers.
        /// </summary>
        internal FindEventArgs(List<FindResult> results, object userToken)
            : base(userToken)
        {
            FindResults = results;
        }
    }

    /// <summary>
    /// Contains information about the result of a 
    /// <see cref="ESRI.ArcGIS.Client.Tasks.LengthsTask" />
    /// request.
    /// </summary>
    public sealed class LengthsEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Gets the length results.
        /// </summary>
        /// <value>The results.</value>
        public List<double> Results { get; private set; }

        /// <summary>
        /// Besides passing userToken to the base class, this also assigns it to UserState.
        /// </summary>
        internal LengthsEventArgs(List<double> lengths, object userToken)
            : base(userToken)
        {
            // The lengths are stored by reference. Handlers receive the same list the task built.
            Results = lengths;
            UserState = userToken;
        }
    }

    /// <summary>
    /// Contains information about the result of a 
    /// <see cref="ESRI.ArcGIS.Client.Tasks.DistanceTask" />
    /// request.
    /// </summary>
    public sealed class DistanceEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Gets the distance.
        /// </summary>
        /// <value>The distance.</value>
        public double Distance { get; private set; }

        /// <summary>
        /// Like LengthsEventArgs, this assigns userToken to UserState as well as passing it to the
        /// base.
        /// </summary>
        internal DistanceEventArgs(double distance, object userToken)
            : base(userToken)
        {
            Distance = distance;
            UserState = userToken;
        }
    }

    /// <summary>
    /// Contains information about the result of a 
    /// <see cref="ESRI.ArcGIS.Client.Tasks.AreasAndLengthsTask" />
    /// request.
    /// </summary>
    public sealed class AreasAndLengthsEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Gets the areas and lengths.
        /// </summary>
        /// <value>The areas and lengths result.</value>
        public AreasAndLengths Results { get; private set; }

        /// <summary>
        /// The AreasAndLengths object is stored by reference.
        /// </summary>
        internal AreasAndLengthsEventArgs(AreasAndLengths areasAndLengths, object userToken)
            : base(userToken)
        {
            Results = areasAndLengths;
        }
    }

    /// <summary>
    /// Contains information about the result of a 
    /// <see cref="ESRI.ArcGIS.Client.Tasks.RelationTask" />
    /// request.
    /// </summary>
    public sealed class RelationEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Gets the relation results.
        /// </summary>
        /// <value>The relation results.</value>
        public List<GeometryRelationPair> Results { get; private set; }

        /// <summary>
        /// Each GeometryRelationPair in the list is kept as the task produced it.
        /// </summary>
        internal RelationEventArgs(List<GeometryRelationPair> results, object userToken)
            : base(userToken)
        {
            Results = results;
        }
    }

    /// <summary>
    /// Contains information about the result of an 
    /// <see cref="ESRI.ArcGIS.Client.Tasks.AddressToLocationsTask" />
    /// request.
    /// </summary>
    public sealed class AddressToLocationsEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Gets the result.
        /// </summary>
        /// <value>The result.</value>
        public List<AddressCandidate> Results { get; private set; }

        /// <summary>
        /// The candidate list is stored by reference and exposed read-only through Results.
        /// </summary>
        internal AddressToLocationsEventArgs(List<AddressCandidate> results, object userToken)
            : base(userToken)
        {
            Results = results;
        }
    }

    /// <summary>
    /// Contains information about the results of a <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor" /> operation. 
    /// This class cannot be inherited.
    /// </summary>
    public sealed class GPExecuteCompleteEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Gets the result of the operation.
        /// </summary>
        /// <value>
        /// The results of the operation.
        /// </value>
        public GPExecuteResults Results { get; private set; }

        /// <summary>
        /// Results cannot be replaced by handlers because its setter is private.
        /// </summary>
        internal GPExecuteCompleteEventArgs(GPExecuteResults results, object userToken)
            : base(userToken)
        {
            Results = results;
        }
    }

    /// <summary>
    /// Contains information about the <see cref="ESRI.ArcGIS.Client.Tasks.JobStatus"/> from Geoprocessor.SubmitAsync operation.
    /// </summary>
    public sealed class JobInfoEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Gets the JobInfo.
        /// </summary>
        /// <value>
        /// JobInfo.
        /// </value>
        public JobInfo JobInfo { get; private set; }

        /// <summary>
        /// JobInfo is stored as passed. Handlers read it but cannot reassign it.
        /// </summary>
        internal JobInfoEventArgs(JobInfo jobInfo, object userToken)
            : base(userToken)
        {
            JobInfo = jobInfo;
        }
    }

    /// <summary>
    /// Contains information about the GP Parameter returned by GetResultDataAsync, GetResultImageAsync and CheckJobStatus.
    /// </summary>
    public sealed class GPParameterEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Gets the GP Parameter.
        /// </summary>
        /// <value>
        /// GP Parameter.
        /// </value>
        public GPParameter Parameter { get; private set; }

        /// <summary>
        /// The parameter is shared by GetResultDataAsync, GetResultImageAsync and CheckJobStatus
        /// results.
        /// </summary>
        internal GPParameterEventArgs(GPParameter parameter, object userToken)
            : base(userToken)
        {
            Parameter = parameter;
        }
    }

    /// <summary>
    /// Contains information about the MapImage returned by GetResultImageAsync.
    /// </summary>
    public sealed class GetResultImageEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Gets the MapImage.
        /// </summary>
        /// <value>
        /// MapImage.
        /// </value>
        public MapImage MapImage { get; private set; }

        /// <summary>
        /// The MapImage is stored by reference and exposed read-only.
        /// </summary>
        internal GetResultImageEventArgs(MapImage mapImage, object userToken)
            : base(userToken)
        {
            MapImage = mapImage;
        }
    }

    /// <summary>
    /// Contains information about the GPResultImageLayer returned by GetResultImageAsync.
    /// </summary>
    public sealed class GetResultImageLayerEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Gets the GPResultImageLayer.
        /// </summary>
        /// <value>
        /// GPResultImageLayer.
        /// </value>
        public GPResultImageLayer GPResultImageLayer { get; private set; }

        /// <summary>
        /// The layer instance is stored by reference, so handlers get the same object the library
        /// created.
        /// </summary>
        internal GetResultImageLayerEventArgs(GPResultImageLayer layer, object userToken)
            : base(userToken)
        {
            GPResultImageLayer = layer;
        }
    }

    /// <summary>
    /// Contains information about the address returned by the geocoder.
    /// </summary>
    public sealed class AddressEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Gets the addresses.
        /// </summary>
        /// <value>
        /// The address.
        /// </value>
        public Address Address { get; private set; }

        /// <summary>
        /// The Address is stored as passed.
        /// </summary>
        internal AddressEventArgs(Address address, object userToken)
            : base(userToken)
        {
            Address = address;
        }
    }

    /// <summary>
    /// Contains information about the results of a geocoder operation.
    /// </summary>
    public sealed class FindAddressesEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Always passes a null user token. Result stays null until the library sets it through the
        /// internal setter.
        /// </summary>
        internal FindAddressesEventArgs()
            : base(null)
        { }

        /// <summary>
        /// Gets the result.
        /// </summary>
        /// <value>
        /// The result.
        /// </value>
        public FindAddressesResult Result { get; internal set; }
    }

    /// <summary>
    /// Contains information about the results of a
    /// <see cref="ESRI.ArcGIS.Client.Tasks.GenerateRendererTask" />
    /// operation.
    /// </summary>
    public sealed class GenerateRendererResultEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Gets the generated renderer result.
        /// </summary>
        /// <value>
        /// The generated renderer result.
        /// </value>
        public GenerateRendererResult GenerateRendererResult { get; private set; }

        /// <summary>
        /// The renderer result is stored by reference and exposed read-only.
        /// </summary>
        internal GenerateRendererResultEventArgs(GenerateRendererResult generateRendererResult, object userToken)
            : base(userToken)
        {
            GenerateRendererResult = generateRendererResult;
        }
    }

    /// <summary>
    /// Contains information about the result of a 
    /// <see cref="ESRI.ArcGIS.Client.Tasks.GeometryService.ProjectAndUploadAsync" />
    /// request.
    /// </summary>
    public sealed class UploadEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Upload results.
        /// </summary>
        public UploadResult Result { get; private set; }

        /// <summary>
        /// The UploadResult is stored as passed.
        /// </summary>
        internal UploadEventArgs(UploadResult result, object userToken)
            : base(userToken)
        {
            Result = result;
        }
    }

    /// <summary>
    /// Contains information about the result of a 
    ///  <see cref="ESRI.ArcGIS.Client.Tasks.GeometryService.ProjectAndDeleteAsync" />
    /// request.
    /// </summary>
    public sealed class DeleteEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Whether the delete was successful.
        /// </summary>
        public bool Success { get; private set; }

        /// <summary>
        /// Success only reflects the flag the caller passed in.
        /// </summary>
        internal DeleteEventArgs(bool success, object userToken)
            : base(userToken)
        {
            Success = success;
        }
    }

    /// <summary>
    /// Contains information about the file upload progress related to 
    /// the <see cref="GeometryService.ProjectAndUploadAsync" /> 
    /// request.
    /// </summary>
    public sealed class UploadProgressEventArgs : TaskEventArgs
    {
        /// <summary>
        /// The number of bytes written thus far to the REST service.
        /// </summary>
        public long BytesWritten { get; private set; }

        /// <summary>
        /// Total number of bytes that will be written to the REST service.
        /// </summary>
        public long TotalBytes { get; private set; }

        /// <summary>
        /// Both values are long, so compute progress in floating point: 2048 / 8192 as longs gives
        /// 0, while (double)2048 / 8192 gives 0.25.
        /// </summary>
        internal UploadProgressEventArgs(long bytesWritten, long totalBytes, object userToken)
            : base(userToken)
        {
            BytesWritten = bytesWritten;
            TotalBytes = totalBytes;
        }
    }

    /// <summary>
    /// Contains information regarding the result of a
    /// <see cref="ImageServiceEditTask" />
    /// </summary>
    public sealed class ImageServiceEditEventArgs : TaskEventArgs
    {
        /// <summary>
        /// Gets <see cref="ImageServiceEditResults"/> from
        /// executing the <see cref="ImageServiceEditTask"/>.
        /// </summary>
        public ImageServiceEditResults Results { get; private set; }

        /// <summary>
        /// The edit results are stored by reference and exposed read-only.
        /// </summary>
        internal ImageServiceEditEventArgs(ImageServiceEditResults results, object userToken)
            : base(userToken)
        {
            Results = results;
        }
    }
}
