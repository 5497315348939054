namespace ESRI.ArcGIS.Client.Bing.RouteService

{
	using System.Runtime.Serialization;
	using System;

	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="RequestBase", Namespace="http://dev.virtualearth.net/webservices/v1/common")]
	[System.Runtime.Serialization.KnownTypeAttribute(typeof(RouteRequest))]
	[System.Runtime.Serialization.KnownTypeAttribute(typeof(MajorRoutesRequest))]
	[System.SerializableAttribute()]
	public class RequestBase : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.RouteService.Credentials CredentialsField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private string CultureField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.RouteService.ExecutionOptions ExecutionOptionsField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.RouteService.UserProfile UserProfileField;

		[global::System.ComponentModel.BrowsableAttribute(false)]
		public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
			get {
				return this.extensionDataField;
			}
			set {
				this.extensionDataField = value;
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public ESRI.ArcGIS.Client.Bing.RouteService.Credentials Credentials {
			get {
				return this.CredentialsField;
			}
			set {
				if ((object.ReferenceEquals(this.CredentialsField, value) != true)) {
					this.CredentialsField = value;
					this.RaisePropertyChanged("Credentials");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Culture {
			get {
				return this.CultureField;
			}
			set {
				if ((object.ReferenceEquals(this.CultureField, value) != true)) {
					this.CultureField = value;
					this.RaisePropertyChanged("Culture");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public ESRI.ArcGIS.Client.Bing.RouteService.ExecutionOptions ExecutionOptions {
			get {
				return this.ExecutionOptionsField;
			}
			set {
				if ((object.ReferenceEquals(this.ExecutionOptionsField, value) != true)) {
					this.ExecutionOptionsField = value;
					this.RaisePropertyChanged("ExecutionOptions");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public ESRI.ArcGIS.Client.Bing.RouteService.UserProfile UserProfile {
			get {
				return this.UserProfileField;
			}
			set {
				if ((object.ReferenceEquals(this.UserProfileField, value) != true)) {
					this.UserProfileField = value;
					this.RaisePropertyChanged("UserProfile");
				}
			}
		}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged(string propertyName) {
			System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if ((propertyChanged != null)) {
				propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="Credentials", Namespace="http://dev.virtualearth.net/webservices/v1/common")]
	[System.SerializableAttribute()]
	public class Credentials : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private string ApplicationIdField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private string TokenField;

		[global::System.ComponentModel.BrowsableAttribute(false)]
		public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
			get {
				return this.extensionDataField;
			}
			set {
				this.extensionDataField = value;
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public string ApplicationId {
			get {
				return this.ApplicationIdField;
			}
			set {
				if ((object.ReferenceEquals(this.ApplicationIdField, value) != true)) {
					this.ApplicationIdField = value;
					this.RaisePropertyChanged("ApplicationId");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public string Token {
			get {
				return this.TokenField;
			}
			set {
				if ((object.ReferenceEquals(this.TokenField, value) != true)) {
					this.TokenField = value;
					this.RaisePropertyChanged("Token");
				}
			}
		}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged(string propertyName) {
			System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if ((propertyChanged != null)) {
				propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="ExecutionOptions", Namespace="http://dev.virtualearth.net/webservices/v1/common")]
	[System.SerializableAttribute()]
	public class ExecutionOptions : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private bool SuppressFaultsField;

		[global::System.ComponentModel.BrowsableAttribute(false)]
		public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
			get {
				return this.extensionDataField;
			}
			set {
				this.extensionDataField = value;
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public bool SuppressFaults {
			get {
				return this.SuppressFaultsField;
			}
			set {
				if ((this.SuppressFaultsField.Equals(value) != true)) {
					this.SuppressFaultsField = value;
					this.RaisePropertyChanged("SuppressFaults");
				}
			}
		}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged(string propertyName) {
			System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if ((propertyChanged != null)) {
				propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}
	}
}

namespace ESRI.ArcGIS.Client.Bing.RouteService

{
	using System.Runtime.Serialization;
	using System;

	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="RouteRequest", Namespace="http://dev.virtualearth.net/webservices/v1/route")]
	[System.SerializableAttribute()]
	public class RouteRequest : ESRI.ArcGIS.Client.Bing.RouteService.RequestBase {
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.RouteService.RouteOptions OptionsField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.RouteService.Waypoint> WaypointsField;

		[System.Runtime.Serialization.DataMemberAttribute()]
		public ESRI.ArcGIS.Client.Bing.RouteService.RouteOptions Options {
			get {
				return this.OptionsField;
			}
			set {
				if ((object.ReferenceEquals(this.OptionsField, value) != true)) {
					this.OptionsField = value;
					this.RaisePropertyChanged("Options");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.RouteService.Waypoint> Waypoints {
			get {
				return this.WaypointsField;
			}
			set {
				if ((object.ReferenceEquals(this.WaypointsField, value) != true)) {
					this.WaypointsField = value;
					this.RaisePropertyChanged("Waypoints");
				}
			}
		}
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="MajorRoutesRequest", Namespace="http://dev.virtualearth.net/webservices/v1/route")]
	[System.SerializableAttribute()]
	public class MajorRoutesRequest : ESRI.ArcGIS.Client.Bing.RouteService.RequestBase {
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="UserProfile", Namespace="http://dev.virtualearth.net/webservices/v1/common")]
	[System.SerializableAttribute()]
	public class UserProfile : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

		[global::System.ComponentModel.BrowsableAttribute(false)]
		public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
			get {
				return this.extensionDataField;
			}
			set {
				this.extensionDataField = value;
			}
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged(string propertyName) {
			System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if ((propertyChanged != null)) {
				propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="Waypoint", Namespace="http://dev.virtualearth.net/webservices/v1/common")]
	[System.SerializableAttribute()]
	public class Waypoint : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.RouteService.Location LocationField;

		[global::System.ComponentModel.BrowsableAttribute(false)]
		public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
			get {
				return this.extensionDataField;
			}
			set {
				this.extensionDataField = value;
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public ESRI.ArcGIS.Client.Bing.RouteService.Location Location {
			get {
				return this.LocationField;
			}
			set {
				if ((object.ReferenceEquals(this.LocationField, value) != true)) {
					this.LocationField = value;
					this.RaisePropertyChanged("Location");
				}
			}
		}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged(string propertyName) {
			System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if ((propertyChanged != null)) {
				propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="Location", Namespace="http://dev.virtualearth.net/webservices/v1/common")]
	[System.SerializableAttribute()]
	public class Location : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private double LatitudeField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private double LongitudeField;

		[global::System.ComponentModel.BrowsableAttribute(false)]
		public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
			get {
				return this.extensionDataField;
			}
			set {
				this.extensionDataField = value;
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public double Latitude {
			get {
				return this.LatitudeField;
			}
			set {
				if ((this.LatitudeField.Equals(value) != true)) {
					this.LatitudeField = value;
					this.RaisePropertyChanged("Latitude");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public double Longitude {
			get {
				return this.LongitudeField;
			}
			set {
				if ((this.LongitudeField.Equals(value) != true)) {
					this.LongitudeField = value;
					this.RaisePropertyChanged("Longitude");
				}
			}
		}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged(string propertyName) {
			System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if ((propertyChanged != null)) {
				propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="RouteOptions", Namespace="http://dev.virtualearth.net/webservices/v1/route")]
	[System.SerializableAttribute()]
	public class RouteOptions : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.RouteService.TravelMode ModeField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.RouteService.RouteOptimization OptimizationField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.RouteService.RoutePathType RoutePathTypeField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.RouteService.TrafficUsage TrafficUsageField;

		[global::System.ComponentModel.BrowsableAttribute(false)]
		public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
			get {
				return this.extensionDataField;
			}
			set {
				this.extensionDataField = value;
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public ESRI.ArcGIS.Client.Bing.RouteService.TravelMode Mode {
			get {
				return this.ModeField;
			}
			set {
				if ((this.ModeField.Equals(value) != true)) {
					this.ModeField = value;
					this.RaisePropertyChanged("Mode");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public ESRI.ArcGIS.Client.Bing.RouteService.RouteOptimization Optimization {
			get {
				return this.OptimizationField;
			}
			set {
				if ((this.OptimizationField.Equals(value) != true)) {
					this.OptimizationField = value;
					this.RaisePropertyChanged("Optimization");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public ESRI.ArcGIS.Client.Bing.RouteService.RoutePathType RoutePathType {
			get {
				return this.RoutePathTypeField;
			}
			set {
				if ((this.RoutePathTypeField.Equals(value) != true)) {
					this.RoutePathTypeField = value;
					this.RaisePropertyChanged("RoutePathType");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public ESRI.ArcGIS.Client.Bing.RouteService.TrafficUsage TrafficUsage {
			get {
				return this.TrafficUsageField;
			}
			set {
				if ((this.TrafficUsageField.Equals(value) != true)) {
					this.TrafficUsageField = value;
					this.RaisePropertyChanged("TrafficUsage");
				}
			}
		}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged(string propertyName) {
			System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if ((propertyChanged != null)) {
				propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="TravelMode", Namespace="http://dev.virtualearth.net/webservices/v1/common")]
	public enum TravelMode : int {
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Driving = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Walking = 1,
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="RouteOptimization", Namespace="http://dev.virtualearth.net/webservices/v1/route")]
	public enum RouteOptimization : int {
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		MinimizeTime = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		MinimizeDistance = 1,
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="TrafficUsage", Namespace="http://dev.virtualearth.net/webservices/v1/route")]
	public enum TrafficUsage : int {
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		None = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		TrafficBasedRouteAndTime = 1,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		TrafficBasedTime = 2,
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="RoutePathType", Namespace="http://dev.virtualearth.net/webservices/v1/route")]
	public enum RoutePathType : int {
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		None = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Points = 1,
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="RouteResponse", Namespace="http://dev.virtualearth.net/webservices/v1/route")]
	[System.SerializableAttribute()]
	public class RouteResponse : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.RouteService.RouteResult ResultField;

		[global::System.ComponentModel.BrowsableAttribute(false)]
		public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
			get {
				return this.extensionDataField;
			}
			set {
				this.extensionDataField = value;
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public ESRI.ArcGIS.Client.Bing.RouteService.RouteResult Result {
			get {
				return this.ResultField;
			}
			set {
				if ((object.ReferenceEquals(this.ResultField, value) != true)) {
					this.ResultField = value;
					this.RaisePropertyChanged("Result");
				}
			}
		}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged(string propertyName) {
			System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if ((propertyChanged != null)) {
				propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="RouteResult", Namespace="http://dev.virtualearth.net/webservices/v1/route")]
	[System.SerializableAttribute()]
	public class RouteResult : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.RouteService.Route> RoutesField;

		[global::System.ComponentModel.BrowsableAttribute(false)]
		public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
			get {
				return this.extensionDataField;
			}
			set {
				this.extensionDataField = value;
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.RouteService.Route> Routes {
			get {
				return this.RoutesField;
			}
			set {
				if ((object.ReferenceEquals(this.RoutesField, value) != true)) {
					this.RoutesField = value;
					this.RaisePropertyChanged("Routes");
				}
			}
		}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged(string propertyName) {
			System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if ((propertyChanged != null)) {
				propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="Route", Namespace="http://dev.virtualearth.net/webservices/v1/route")]
	[System.SerializableAttribute()]
	public class Route : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.RouteService.RoutePath RoutePathField;

		[global::System.ComponentModel.BrowsableAttribute(false)]
		public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
			get {
				return this.extensionDataField;
			}
			set {
				this.extensionDataField = value;
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public ESRI.ArcGIS.Client.Bing.RouteService.RoutePath RoutePath {
			get {
				return this.RoutePathField;
			}
			set {
				if ((object.ReferenceEquals(this.RoutePathField, value) != true)) {
					this.RoutePathField = value;
					this.RaisePropertyChanged("RoutePath");
				}
			}
		}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged(string propertyName) {
			System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if ((propertyChanged != null)) {
				propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="RoutePath", Namespace="http://dev.virtualearth.net/webservices/v1/route")]
	[System.SerializableAttribute()]
	public class RoutePath : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.RouteService.Line> LinesField;

		[global::System.ComponentModel.BrowsableAttribute(false)]
		public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
			get {
				return this.extensionDataField;
			}
			set {
				this.extensionDataField = value;
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.RouteService.Line> Lines {
			get {
				return this.LinesField;
			}
			set {
				if ((object.ReferenceEquals(this.LinesField, value) != true)) {
					this.LinesField = value;
					this.RaisePropertyChanged("Lines");
				}
			}
		}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged(string propertyName) {
			System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if ((propertyChanged != null)) {
				propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="Line", Namespace="http://dev.virtualearth.net/webservices/v1/route")]
	[System.SerializableAttribute()]
	public class Line : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.RouteService.Location> PathField;

		[global::System.ComponentModel.BrowsableAttribute(false)]
		public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
			get {
				return this.extensionDataField;
			}
			set {
				this.extensionDataField = value;
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.RouteService.Location> Path {
			get {
				return this.PathField;
			}
			set {
				if ((object.ReferenceEquals(this.PathField, value) != true)) {
					this.PathField = value;
					this.RaisePropertyChanged("Path");
				}
			}
		}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		protected void RaisePropertyChanged(string propertyName) {
			System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
			if ((propertyChanged != null)) {
				propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
			}
		}
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
	[System.ServiceModel.ServiceContractAttribute(Namespace="http://dev.virtualearth.net/webservices/v1/route/contracts", ConfigurationName="RouteService.IRouteService")]
	public interface IRouteService {
		
		[System.ServiceModel.OperationContractAttribute(Action="http://dev.virtualearth.net/webservices/v1/route/contracts/IRouteService/CalculateRoute", ReplyAction="http://dev.virtualearth.net/webservices/v1/route/contracts/IRouteService/CalculateRouteResponse")]
		ESRI.ArcGIS.Client.Bing.RouteService.RouteResponse CalculateRoute(ESRI.ArcGIS.Client.Bing.RouteService.RouteRequest request);
		
		[System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://dev.virtualearth.net/webservices/v1/route/contracts/IRouteService/CalculateRoute", ReplyAction="http://dev.virtualearth.net/webservices/v1/route/contracts/IRouteService/CalculateRouteResponse")]
		System.IAsyncResult BeginCalculateRoute(ESRI.ArcGIS.Client.Bing.RouteService.RouteRequest request, System.AsyncCallback callback, object asyncState);
		
		ESRI.ArcGIS.Client.Bing.RouteService.RouteResponse EndCalculateRoute(System.IAsyncResult result);
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
	public class RouteServiceClient : System.ServiceModel.ClientBase<ESRI.ArcGIS.Client.Bing.RouteService.IRouteService>, ESRI.ArcGIS.Client.Bing.RouteService.IRouteService {
		private BeginOperationDelegate onBeginCalculateRouteDelegate;
		private EndOperationDelegate onEndCalculateRouteDelegate;
		private System.Threading.SendOrPostCallback onCalculateRouteCompletedDelegate;
		
		public RouteServiceClient(string endpointConfigurationName) : 
				base(endpointConfigurationName) {
		}
		
		public RouteServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
				base(binding, remoteAddress) {
		}
		
		public event System.EventHandler<CalculateRouteCompletedEventArgs> CalculateRouteCompleted;
		
		public ESRI.ArcGIS.Client.Bing.RouteService.RouteResponse CalculateRoute(ESRI.ArcGIS.Client.Bing.RouteService.RouteRequest request) {
			return base.Channel.CalculateRoute(request);
		}
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public System.IAsyncResult BeginCalculateRoute(ESRI.ArcGIS.Client.Bing.RouteService.RouteRequest request, System.AsyncCallback callback, object asyncState) {
			return base.Channel.BeginCalculateRoute(request, callback, asyncState);
		}
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public ESRI.ArcGIS.Client.Bing.RouteService.RouteResponse EndCalculateRoute(System.IAsyncResult result) {
			return base.Channel.EndCalculateRoute(result);
		}
		
		private System.IAsyncResult OnBeginCalculateRoute(object[] inValues, System.AsyncCallback callback, object asyncState) {
			ESRI.ArcGIS.Client.Bing.RouteService.RouteRequest request = ((ESRI.ArcGIS.Client.Bing.RouteService.RouteRequest)(inValues[0]));
			return this.BeginCalculateRoute(request, callback, asyncState);
		}
		
		private object[] OnEndCalculateRoute(System.IAsyncResult result) {
			ESRI.ArcGIS.Client.Bing.RouteService.RouteResponse retVal = this.EndCalculateRoute(result);
			return new object[] {
					retVal};
		}
		
		private void OnCalculateRouteCompleted(object state) {
			if ((this.CalculateRouteCompleted != null)) {
				InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
				this.CalculateRouteCompleted(this, new CalculateRouteCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
			}
		}
		
		public void CalculateRouteAsync(ESRI.ArcGIS.Client.Bing.RouteService.RouteRequest request, object userState) {
			if ((this.onBeginCalculateRouteDelegate == null)) {
				this.onBeginCalculateRouteDelegate = new BeginOperationDelegate(this.OnBeginCalculateRoute);
			}
			if ((this.onEndCalculateRouteDelegate == null)) {
				this.onEndCalculateRouteDelegate = new EndOperationDelegate(this.OnEndCalculateRoute);
			}
			if ((this.onCalculateRouteCompletedDelegate == null)) {
				this.onCalculateRouteCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnCalculateRouteCompleted);
			}
			base.InvokeAsync(this.onBeginCalculateRouteDelegate, new object[] {
					request}, this.onEndCalculateRouteDelegate, this.onCalculateRouteCompletedDelegate, userState);
		}
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
	public class CalculateRouteCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		
		private object[] results;
		
		public CalculateRouteCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
				base(exception, cancelled, userState) {
			this.results = results;
		}
		
		public ESRI.ArcGIS.Client.Bing.RouteService.RouteResponse Result {
			get {
				base.RaiseExceptionIfNecessary();
				return ((ESRI.ArcGIS.Client.Bing.RouteService.RouteResponse)(this.results[0]));
			}
		}
	}
}
