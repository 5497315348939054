using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Contains input parameters for RouteClosestFacilityTask
    /// </summary>
    public sealed class RouteClosestFacilityParameters : BaseRouteParameters
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public RouteClosestFacilityParameters()
        {   
            // Defaults favour a full answer: routes and directions are returned, the hierarchy is
            // used, and travel runs toward the facility; incidents and facilities themselves are
            // not echoed back unless asked.
            UseHierarchy = true;
            ReturnRoutes = true;
            ReturnDirections = true;
            // Direction matters on one-way streets and time-dependent costs, so routing to and
            // from a facility can give different results.
            TravelDirection = FacilityTravelDirection.TravelDirectionToFacility;
            FacilityReturnType = FacilityReturnType.ServerFacilityReturnAll;
            // A cutoff of 1 is in the units of the cost attribute, so with a travel-time impedance
            // in minutes it limits the search to one minute; callers usually need to raise it.
            DefaultCutoff = 1;
            // One facility per incident by default; raising this returns several ranked facilities
            // per incident.
            DefaultTargetFacilityCount = 1;
        }

        /// <summary>
        /// Gets or sets whether to post process the results by using a hierarchical search to find nearby transit stations for stops.
        /// </summary>
        public bool UseHierarchy { get; set; }

        /// <summary>
        /// Gets or sets the incidents, in the form of features, in which closest facility needs to be determined.
        /// </summary>
        public IEnumerable<Graphic> Incidents { get; set; }

        /// <summary>
        /// Gets or sets the path to the service that can be used to query the Incident.
        /// </summary>
        public Uri IncidentsUrl { get; set; }

        /// <summary>
        /// Gets or sets the facilities, in the form of features, to find closest facilities for.
        /// </summary>
        public IEnumerable<Graphic> Facilities { get; set; }

        /// <summary>
        /// Gets or sets the path to the service that can be used to query the Facilities.
        /// </summary>
        public Uri FacilitiesUrl { get; set; }

        /// <summary>
        /// Gets or sets if the incidents used in analysis should be returned.
        /// </summary>
        public bool ReturnIncidents { get; set; }

        /// <summary>
        /// Gets or sets if the facilities used in analysis should be returned.
        /// </summary>
        public bool ReturnFacilities { get; set; }

        /// <summary>
        /// Gets or sets if the routes for the analyzed facilities should be returned as part of the analysis.
        /// </summary>
        public bool ReturnRoutes { get; set; }

        /// <summary>
        /// Gets or sets if the directions for accessing the analyzed facilities should be returned as part of the analysis.
        /// </summary>
        public bool ReturnDirections { get; set; }

        /// <summary>
        /// Gets or sets whether to route to or away from the facilities.
        /// </summary>
        public FacilityTravelDirection TravelDirection { get; set; }

        /// <summary>
        /// Specifies if geometries of facilities returned
        /// </summary>
        public FacilityReturnType FacilityReturnType { get; set; }

        /// <summary>
        /// Gets or sets the default cutoff (the travel time or travel distance in an official distance unit value).
        /// </summary>
        public double DefaultCutoff { get; set; }

        /// <summary>
        /// Gets or sets the default number of facilities to find.
        /// </summary>
        public int DefaultTargetFacilityCount { get; set; }

        /// <summary>
        /// Gets or sets the language to use when computing directions.
        /// </summary>
        /// <remarks>
        /// Specified as a .NET culture name, such as "en-US".
        /// </remarks>
        [SuppressMessage("Microsoft.Globalization", "CA1300:SpecifyMessageBoxOptions", Justification = "Culture name and not text")]
        public CultureInfo DirectionsLanguage { get; set; }
        
        /// <summary>
        /// Gets or sets the length units to use when computing directions.
        /// </summary>
        public esriUnits DirectionsLengthUnits { get; set; }

        /// <summary>
        /// Gets or sets the time attribute to use for directions. This controls what time the resulting directions summarize.
        /// </summary>
        /// <remarks>
        /// For example, if directions should reflect drive times, this would specify the drive times (e.g. DriveTime).
        /// This name should be one of the measurement units names provided by the NetworkDataset property on the associated TaskBase.
        /// </remarks>
        [SuppressMessage("Microsoft.Design", "CA1056:UriPropertiesShouldNotBeStrings", Justification = "String specifies a name and not a URI.")]
        public string DirectionsTimeAttribute { get; set; }

        /// <summary>
        /// Gets or sets an optional "time of day" at which to start in determining facilities.
        /// </summary>
        /// <remarks>
        /// The time-of-day value lets you solve a closest facility problem while considering travel time that can vary by time of day,
        /// depending on traffic conditions. For example, travel speeds may be faster at 7 A.M. in the morning during typical rush hour,
        /// but slower at 10 A.M. when the morning rush is over. The time-of-day value will be combined with the cost attribute name that
        /// is specified on the inherited Impedance property.
        /// The time zone of the input time-of-day is determined by the server and can be found in the NetworkDataSetDescription 
        /// property of the associated TaskBase property. Some closest facility services do not return a value for this property, 
        /// which means the time zone of the study area is unknown. In these cases, the time-of-day value is assumed to be in the 
        /// time zone where the processing occurs on the server. The system clock on the server is used to determine this time zone.
        /// </remarks>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotUseNestedGenerics", Justification = "Property type is same as the input parameter type for geoprocessor")]
        public DateTime? TimeOfDay { get; set; }
        
        /// <summary>
        /// Gets or sets the time of day interpretation. This property is used in combination with TimeOfDay to specify which time zone to use.
        /// </summary>
        public TimeOfDayUsage? TimeOfDayUsage { get; set; }
    }
}
