namespace ESRI.ArcGIS.Client.Bing.GeocodeService

{
	using System.Runtime.Serialization;
	using System;

	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="RequestBase", Namespace="http://dev.virtualearth.net/webservices/v1/common")]
	[System.Runtime.Serialization.KnownTypeAttribute(typeof(ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeRequest))]
	[System.Runtime.Serialization.KnownTypeAttribute(typeof(ESRI.ArcGIS.Client.Bing.GeocodeService.ReverseGeocodeRequest))]
	[System.SerializableAttribute()]
	public class RequestBase : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.GeocodeService.Credentials CredentialsField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private string CultureField;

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
		public ESRI.ArcGIS.Client.Bing.GeocodeService.Credentials Credentials {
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
	[System.Runtime.Serialization.DataContractAttribute(Name="GeocodeRequest", Namespace="http://dev.virtualearth.net/webservices/v1/geocode")]
	[System.SerializableAttribute()]
	public class GeocodeRequest : ESRI.ArcGIS.Client.Bing.GeocodeService.RequestBase {
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeOptions OptionsField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private string QueryField;

		[System.Runtime.Serialization.DataMemberAttribute()]
		public ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeOptions Options {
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
		public string Query {
			get {
				return this.QueryField;
			}
			set {
				if ((object.ReferenceEquals(this.QueryField, value) != true)) {
					this.QueryField = value;
					this.RaisePropertyChanged("Query");
				}
			}
		}
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="ReverseGeocodeRequest", Namespace="http://dev.virtualearth.net/webservices/v1/geocode")]
	[System.SerializableAttribute()]
	public class ReverseGeocodeRequest : ESRI.ArcGIS.Client.Bing.GeocodeService.RequestBase {
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.GeocodeService.Location LocationField;

		[System.Runtime.Serialization.DataMemberAttribute()]
		public ESRI.ArcGIS.Client.Bing.GeocodeService.Location Location {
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
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="GeocodeOptions", Namespace="http://dev.virtualearth.net/webservices/v1/geocode")]
	[System.SerializableAttribute()]
	public class GeocodeOptions : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.GeocodeService.FilterBase> FiltersField;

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
		public System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.GeocodeService.FilterBase> Filters {
			get {
				return this.FiltersField;
			}
			set {
				if ((object.ReferenceEquals(this.FiltersField, value) != true)) {
					this.FiltersField = value;
					this.RaisePropertyChanged("Filters");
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
	[System.Runtime.Serialization.DataContractAttribute(Name="FilterBase", Namespace="http://dev.virtualearth.net/webservices/v1/geocode")]
	[System.Runtime.Serialization.KnownTypeAttribute(typeof(ESRI.ArcGIS.Client.Bing.GeocodeService.ConfidenceFilter))]
	[System.SerializableAttribute()]
	public class FilterBase : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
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
	[System.Runtime.Serialization.DataContractAttribute(Name="ConfidenceFilter", Namespace="http://dev.virtualearth.net/webservices/v1/geocode")]
	[System.SerializableAttribute()]
	public class ConfidenceFilter : ESRI.ArcGIS.Client.Bing.GeocodeService.FilterBase {
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.GeocodeService.Confidence MinimumConfidenceField;

		[System.Runtime.Serialization.DataMemberAttribute()]
		public ESRI.ArcGIS.Client.Bing.GeocodeService.Confidence MinimumConfidence {
			get {
				return this.MinimumConfidenceField;
			}
			set {
				if ((this.MinimumConfidenceField.Equals(value) != true)) {
					this.MinimumConfidenceField = value;
					this.RaisePropertyChanged("MinimumConfidence");
				}
			}
		}
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="Confidence", Namespace="http://dev.virtualearth.net/webservices/v1/common")]
	public enum Confidence : int {
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		High = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Medium = 1,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Low = 2,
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
	[System.Runtime.Serialization.DataContractAttribute(Name="GeocodeResponse", Namespace="http://dev.virtualearth.net/webservices/v1/geocode")]
	[System.SerializableAttribute()]
	public class GeocodeResponse : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeResult> ResultsField;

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
		public System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeResult> Results {
			get {
				return this.ResultsField;
			}
			set {
				if ((object.ReferenceEquals(this.ResultsField, value) != true)) {
					this.ResultsField = value;
					this.RaisePropertyChanged("Results");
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
	[System.Runtime.Serialization.DataContractAttribute(Name="GeocodeResult", Namespace="http://dev.virtualearth.net/webservices/v1/common")]
	[System.SerializableAttribute()]
	public class GeocodeResult : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private string DisplayNameField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.GeocodeService.Location> LocationsField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.GeocodeService.MatchCode> MatchCodesField;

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
		public string DisplayName {
			get {
				return this.DisplayNameField;
			}
			set {
				if ((object.ReferenceEquals(this.DisplayNameField, value) != true)) {
					this.DisplayNameField = value;
					this.RaisePropertyChanged("DisplayName");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.GeocodeService.Location> Locations {
			get {
				return this.LocationsField;
			}
			set {
				if ((object.ReferenceEquals(this.LocationsField, value) != true)) {
					this.LocationsField = value;
					this.RaisePropertyChanged("Locations");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.GeocodeService.MatchCode> MatchCodes {
			get {
				return this.MatchCodesField;
			}
			set {
				if ((object.ReferenceEquals(this.MatchCodesField, value) != true)) {
					this.MatchCodesField = value;
					this.RaisePropertyChanged("MatchCodes");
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
	[System.Runtime.Serialization.DataContractAttribute(Name="MatchCode", Namespace="http://dev.virtualearth.net/webservices/v1/common")]
	public enum MatchCode : int {
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Good = 0,
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
	[System.ServiceModel.ServiceContractAttribute(Namespace="http://dev.virtualearth.net/webservices/v1/geocode/contracts", ConfigurationName="GeocodeService.IGeocodeService")]
	public interface IGeocodeService {
		
		[System.ServiceModel.OperationContractAttribute(Action="http://dev.virtualearth.net/webservices/v1/geocode/contracts/IGeocodeService/Geocode", ReplyAction="http://dev.virtualearth.net/webservices/v1/geocode/contracts/IGeocodeService/GeocodeResponse")]
		ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeResponse Geocode(ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeRequest request);
		
		[System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://dev.virtualearth.net/webservices/v1/geocode/contracts/IGeocodeService/Geocode", ReplyAction="http://dev.virtualearth.net/webservices/v1/geocode/contracts/IGeocodeService/GeocodeResponse")]
		System.IAsyncResult BeginGeocode(ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeRequest request, System.AsyncCallback callback, object asyncState);
		
		ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeResponse EndGeocode(System.IAsyncResult result);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://dev.virtualearth.net/webservices/v1/geocode/contracts/IGeocodeService/ReverseGeocode", ReplyAction="http://dev.virtualearth.net/webservices/v1/geocode/contracts/IGeocodeService/ReverseGeocodeResponse")]
		ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeResponse ReverseGeocode(ESRI.ArcGIS.Client.Bing.GeocodeService.ReverseGeocodeRequest request);
		
		[System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://dev.virtualearth.net/webservices/v1/geocode/contracts/IGeocodeService/ReverseGeocode", ReplyAction="http://dev.virtualearth.net/webservices/v1/geocode/contracts/IGeocodeService/ReverseGeocodeResponse")]
		System.IAsyncResult BeginReverseGeocode(ESRI.ArcGIS.Client.Bing.GeocodeService.ReverseGeocodeRequest request, System.AsyncCallback callback, object asyncState);
		
		ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeResponse EndReverseGeocode(System.IAsyncResult result);
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
	public class GeocodeServiceClient : System.ServiceModel.ClientBase<ESRI.ArcGIS.Client.Bing.GeocodeService.IGeocodeService>, ESRI.ArcGIS.Client.Bing.GeocodeService.IGeocodeService {
		private BeginOperationDelegate onBeginGeocodeDelegate;
		private EndOperationDelegate onEndGeocodeDelegate;
		private System.Threading.SendOrPostCallback onGeocodeCompletedDelegate;
		private BeginOperationDelegate onBeginReverseGeocodeDelegate;
		private EndOperationDelegate onEndReverseGeocodeDelegate;
		private System.Threading.SendOrPostCallback onReverseGeocodeCompletedDelegate;
		
		public GeocodeServiceClient(string endpointConfigurationName) : 
				base(endpointConfigurationName) {
		}
		
		public GeocodeServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
				base(binding, remoteAddress) {
		}
		
		public event System.EventHandler<GeocodeCompletedEventArgs> GeocodeCompleted;
		
		public event System.EventHandler<ReverseGeocodeCompletedEventArgs> ReverseGeocodeCompleted;
		
		public ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeResponse Geocode(ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeRequest request) {
			return base.Channel.Geocode(request);
		}
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public System.IAsyncResult BeginGeocode(ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeRequest request, System.AsyncCallback callback, object asyncState) {
			return base.Channel.BeginGeocode(request, callback, asyncState);
		}
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeResponse EndGeocode(System.IAsyncResult result) {
			return base.Channel.EndGeocode(result);
		}
		
		private System.IAsyncResult OnBeginGeocode(object[] inValues, System.AsyncCallback callback, object asyncState) {
			ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeRequest request = ((ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeRequest)(inValues[0]));
			return this.BeginGeocode(request, callback, asyncState);
		}
		
		private object[] OnEndGeocode(System.IAsyncResult result) {
			ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeResponse retVal = this.EndGeocode(result);
			return new object[] {
					retVal};
		}
		
		private void OnGeocodeCompleted(object state) {
			if ((this.GeocodeCompleted != null)) {
				InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
				this.GeocodeCompleted(this, new GeocodeCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
			}
		}
		
		public void GeocodeAsync(ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeRequest request, object userState) {
			if ((this.onBeginGeocodeDelegate == null)) {
				this.onBeginGeocodeDelegate = new BeginOperationDelegate(this.OnBeginGeocode);
			}
			if ((this.onEndGeocodeDelegate == null)) {
				this.onEndGeocodeDelegate = new EndOperationDelegate(this.OnEndGeocode);
			}
			if ((this.onGeocodeCompletedDelegate == null)) {
				this.onGeocodeCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGeocodeCompleted);
			}
			base.InvokeAsync(this.onBeginGeocodeDelegate, new object[] {
					request}, this.onEndGeocodeDelegate, this.onGeocodeCompletedDelegate, userState);
		}
		
		public ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeResponse ReverseGeocode(ESRI.ArcGIS.Client.Bing.GeocodeService.ReverseGeocodeRequest request) {
			return base.Channel.ReverseGeocode(request);
		}
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public System.IAsyncResult BeginReverseGeocode(ESRI.ArcGIS.Client.Bing.GeocodeService.ReverseGeocodeRequest request, System.AsyncCallback callback, object asyncState) {
			return base.Channel.BeginReverseGeocode(request, callback, asyncState);
		}
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeResponse EndReverseGeocode(System.IAsyncResult result) {
			return base.Channel.EndReverseGeocode(result);
		}
		
		private System.IAsyncResult OnBeginReverseGeocode(object[] inValues, System.AsyncCallback callback, object asyncState) {
			ESRI.ArcGIS.Client.Bing.GeocodeService.ReverseGeocodeRequest request = ((ESRI.ArcGIS.Client.Bing.GeocodeService.ReverseGeocodeRequest)(inValues[0]));
			return this.BeginReverseGeocode(request, callback, asyncState);
		}
		
		private object[] OnEndReverseGeocode(System.IAsyncResult result) {
			ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeResponse retVal = this.EndReverseGeocode(result);
			return new object[] {
					retVal};
		}
		
		private void OnReverseGeocodeCompleted(object state) {
			if ((this.ReverseGeocodeCompleted != null)) {
				InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
				this.ReverseGeocodeCompleted(this, new ReverseGeocodeCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
			}
		}
		
		public void ReverseGeocodeAsync(ESRI.ArcGIS.Client.Bing.GeocodeService.ReverseGeocodeRequest request, object userState) {
			if ((this.onBeginReverseGeocodeDelegate == null)) {
				this.onBeginReverseGeocodeDelegate = new BeginOperationDelegate(this.OnBeginReverseGeocode);
			}
			if ((this.onEndReverseGeocodeDelegate == null)) {
				this.onEndReverseGeocodeDelegate = new EndOperationDelegate(this.OnEndReverseGeocode);
			}
			if ((this.onReverseGeocodeCompletedDelegate == null)) {
				this.onReverseGeocodeCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnReverseGeocodeCompleted);
			}
			base.InvokeAsync(this.onBeginReverseGeocodeDelegate, new object[] {
					request}, this.onEndReverseGeocodeDelegate, this.onReverseGeocodeCompletedDelegate, userState);
		}
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
	public class GeocodeCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		
		private object[] results;
		
		public GeocodeCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
				base(exception, cancelled, userState) {
			this.results = results;
		}
		
		public ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeResponse Result {
			get {
				base.RaiseExceptionIfNecessary();
				return ((ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeResponse)(this.results[0]));
			}
		}
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
	public class ReverseGeocodeCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		
		private object[] results;
		
		public ReverseGeocodeCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
				base(exception, cancelled, userState) {
			this.results = results;
		}
		
		public ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeResponse Result {
			get {
				base.RaiseExceptionIfNecessary();
				return ((ESRI.ArcGIS.Client.Bing.GeocodeService.GeocodeResponse)(this.results[0]));
			}
		}
	}
}
