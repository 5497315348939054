namespace ESRI.ArcGIS.Client.Bing.ImageryService

{
	using System.Runtime.Serialization;
	using System;

	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="RequestBase", Namespace="http://dev.virtualearth.net/webservices/v1/common")]
	[System.Runtime.Serialization.KnownTypeAttribute(typeof(ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataRequest))]
	[System.Runtime.Serialization.KnownTypeAttribute(typeof(ESRI.ArcGIS.Client.Bing.ImageryService.MapUriRequest))]
	[System.SerializableAttribute()]
	public class RequestBase : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.ImageryService.Credentials CredentialsField;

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
		public ESRI.ArcGIS.Client.Bing.ImageryService.Credentials Credentials {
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
	[System.Runtime.Serialization.DataContractAttribute(Name="ImageryMetadataRequest", Namespace="http://dev.virtualearth.net/webservices/v1/imagery")]
	[System.SerializableAttribute()]
	public class ImageryMetadataRequest : ESRI.ArcGIS.Client.Bing.ImageryService.RequestBase {
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataOptions OptionsField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.ImageryService.MapStyle StyleField;

		[System.Runtime.Serialization.DataMemberAttribute()]
		public ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataOptions Options {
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
		public ESRI.ArcGIS.Client.Bing.ImageryService.MapStyle Style {
			get {
				return this.StyleField;
			}
			set {
				if ((this.StyleField.Equals(value) != true)) {
					this.StyleField = value;
					this.RaisePropertyChanged("Style");
				}
			}
		}
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="ImageryMetadataOptions", Namespace="http://dev.virtualearth.net/webservices/v1/imagery")]
	[System.SerializableAttribute()]
	public class ImageryMetadataOptions : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private bool ReturnImageryProvidersField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.ImageryService.UriScheme UriSchemeField;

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
		public bool ReturnImageryProviders {
			get {
				return this.ReturnImageryProvidersField;
			}
			set {
				if ((this.ReturnImageryProvidersField.Equals(value) != true)) {
					this.ReturnImageryProvidersField = value;
					this.RaisePropertyChanged("ReturnImageryProviders");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public ESRI.ArcGIS.Client.Bing.ImageryService.UriScheme UriScheme {
			get {
				return this.UriSchemeField;
			}
			set {
				if ((this.UriSchemeField.Equals(value) != true)) {
					this.UriSchemeField = value;
					this.RaisePropertyChanged("UriScheme");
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
	[System.Runtime.Serialization.DataContractAttribute(Name="MapStyle", Namespace="http://dev.virtualearth.net/webservices/v1/common")]
	public enum MapStyle : int {
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Road = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Aerial = 1,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		AerialWithLabels = 2,
	}
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="UriScheme", Namespace="http://dev.virtualearth.net/webservices/v1/common")]
	public enum UriScheme : int {
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Http = 0,
		
		[System.Runtime.Serialization.EnumMemberAttribute()]
		Https = 1,
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="ImageryMetadataResponse", Namespace="http://dev.virtualearth.net/webservices/v1/imagery")]
	[System.SerializableAttribute()]
	public class ImageryMetadataResponse : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataResult> ResultsField;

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
		public System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataResult> Results {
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
	[System.Runtime.Serialization.DataContractAttribute(Name="ImageryMetadataResult", Namespace="http://dev.virtualearth.net/webservices/v1/imagery")]
	[System.SerializableAttribute()]
	public class ImageryMetadataResult : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.ImageryService.SizeOfint ImageSizeField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private string ImageUriField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private System.Collections.ObjectModel.ObservableCollection<string> ImageUriSubdomainsField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.ImageryService.ImageryProvider> ImageryProvidersField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.ImageryService.RangeOfint ZoomRangeField;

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
		public ESRI.ArcGIS.Client.Bing.ImageryService.SizeOfint ImageSize {
			get {
				return this.ImageSizeField;
			}
			set {
				if ((object.ReferenceEquals(this.ImageSizeField, value) != true)) {
					this.ImageSizeField = value;
					this.RaisePropertyChanged("ImageSize");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public string ImageUri {
			get {
				return this.ImageUriField;
			}
			set {
				if ((object.ReferenceEquals(this.ImageUriField, value) != true)) {
					this.ImageUriField = value;
					this.RaisePropertyChanged("ImageUri");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public System.Collections.ObjectModel.ObservableCollection<string> ImageUriSubdomains {
			get {
				return this.ImageUriSubdomainsField;
			}
			set {
				if ((object.ReferenceEquals(this.ImageUriSubdomainsField, value) != true)) {
					this.ImageUriSubdomainsField = value;
					this.RaisePropertyChanged("ImageUriSubdomains");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.ImageryService.ImageryProvider> ImageryProviders {
			get {
				return this.ImageryProvidersField;
			}
			set {
				if ((object.ReferenceEquals(this.ImageryProvidersField, value) != true)) {
					this.ImageryProvidersField = value;
					this.RaisePropertyChanged("ImageryProviders");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public ESRI.ArcGIS.Client.Bing.ImageryService.RangeOfint ZoomRange {
			get {
				return this.ZoomRangeField;
			}
			set {
				if ((object.ReferenceEquals(this.ZoomRangeField, value) != true)) {
					this.ZoomRangeField = value;
					this.RaisePropertyChanged("ZoomRange");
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
	[System.Runtime.Serialization.DataContractAttribute(Name="RangeOfint", Namespace="http://dev.virtualearth.net/webservices/v1/common")]
	[System.SerializableAttribute()]
	public class RangeOfint : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private int FromField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private int ToField;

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
		public int From {
			get {
				return this.FromField;
			}
			set {
				if ((this.FromField.Equals(value) != true)) {
					this.FromField = value;
					this.RaisePropertyChanged("From");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public int To {
			get {
				return this.ToField;
			}
			set {
				if ((this.ToField.Equals(value) != true)) {
					this.ToField = value;
					this.RaisePropertyChanged("To");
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
	[System.Runtime.Serialization.DataContractAttribute(Name="SizeOfint", Namespace="http://dev.virtualearth.net/webservices/v1/common")]
	[System.SerializableAttribute()]
	public class SizeOfint : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private int HeightField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private int WidthField;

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
		public int Height {
			get {
				return this.HeightField;
			}
			set {
				if ((this.HeightField.Equals(value) != true)) {
					this.HeightField = value;
					this.RaisePropertyChanged("Height");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public int Width {
			get {
				return this.WidthField;
			}
			set {
				if ((this.WidthField.Equals(value) != true)) {
					this.WidthField = value;
					this.RaisePropertyChanged("Width");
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
	[System.Runtime.Serialization.DataContractAttribute(Name="ImageryProvider", Namespace="http://dev.virtualearth.net/webservices/v1/imagery")]
	[System.SerializableAttribute()]
	public class ImageryProvider : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private string AttributionField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.ImageryService.CoverageArea> CoverageAreasField;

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
		public string Attribution {
			get {
				return this.AttributionField;
			}
			set {
				if ((object.ReferenceEquals(this.AttributionField, value) != true)) {
					this.AttributionField = value;
					this.RaisePropertyChanged("Attribution");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public System.Collections.ObjectModel.ObservableCollection<ESRI.ArcGIS.Client.Bing.ImageryService.CoverageArea> CoverageAreas {
			get {
				return this.CoverageAreasField;
			}
			set {
				if ((object.ReferenceEquals(this.CoverageAreasField, value) != true)) {
					this.CoverageAreasField = value;
					this.RaisePropertyChanged("CoverageAreas");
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
	[System.Runtime.Serialization.DataContractAttribute(Name="CoverageArea", Namespace="http://dev.virtualearth.net/webservices/v1/imagery")]
	[System.SerializableAttribute()]
	public class CoverageArea : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.ImageryService.Rectangle BoundingRectangleField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.ImageryService.RangeOfint ZoomRangeField;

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
		public ESRI.ArcGIS.Client.Bing.ImageryService.Rectangle BoundingRectangle {
			get {
				return this.BoundingRectangleField;
			}
			set {
				if ((object.ReferenceEquals(this.BoundingRectangleField, value) != true)) {
					this.BoundingRectangleField = value;
					this.RaisePropertyChanged("BoundingRectangle");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public ESRI.ArcGIS.Client.Bing.ImageryService.RangeOfint ZoomRange {
			get {
				return this.ZoomRangeField;
			}
			set {
				if ((object.ReferenceEquals(this.ZoomRangeField, value) != true)) {
					this.ZoomRangeField = value;
					this.RaisePropertyChanged("ZoomRange");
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
	[System.Runtime.Serialization.DataContractAttribute(Name="Rectangle", Namespace="http://dev.virtualearth.net/webservices/v1/common")]
	[System.SerializableAttribute()]
	public class Rectangle : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
		[System.NonSerializedAttribute()]
		private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.ImageryService.Location NortheastField;
		
		[System.Runtime.Serialization.OptionalFieldAttribute()]
		private ESRI.ArcGIS.Client.Bing.ImageryService.Location SouthwestField;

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
		public ESRI.ArcGIS.Client.Bing.ImageryService.Location Northeast {
			get {
				return this.NortheastField;
			}
			set {
				if ((object.ReferenceEquals(this.NortheastField, value) != true)) {
					this.NortheastField = value;
					this.RaisePropertyChanged("Northeast");
				}
			}
		}

		[System.Runtime.Serialization.DataMemberAttribute()]
		public ESRI.ArcGIS.Client.Bing.ImageryService.Location Southwest {
			get {
				return this.SouthwestField;
			}
			set {
				if ((object.ReferenceEquals(this.SouthwestField, value) != true)) {
					this.SouthwestField = value;
					this.RaisePropertyChanged("Southwest");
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
	[System.Runtime.Serialization.DataContractAttribute(Name="MapUriRequest", Namespace="http://dev.virtualearth.net/webservices/v1/imagery")]
	[System.SerializableAttribute()]
	public class MapUriRequest : ESRI.ArcGIS.Client.Bing.ImageryService.RequestBase {
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "3.0.0.0")]
	[System.Runtime.Serialization.DataContractAttribute(Name="MapUriResponse", Namespace="http://dev.virtualearth.net/webservices/v1/imagery")]
	[System.SerializableAttribute()]
	public class MapUriResponse : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
		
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
	
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
	[System.ServiceModel.ServiceContractAttribute(Namespace="http://dev.virtualearth.net/webservices/v1/imagery/contracts", ConfigurationName="ImageryService.IImageryService")]
	public interface IImageryService {
		
		[System.ServiceModel.OperationContractAttribute(Action="http://dev.virtualearth.net/webservices/v1/imagery/contracts/IImageryService/GetImageryMetadata", ReplyAction="http://dev.virtualearth.net/webservices/v1/imagery/contracts/IImageryService/GetImageryMetadataResponse")]
		ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataResponse GetImageryMetadata(ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataRequest request);
		
		[System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://dev.virtualearth.net/webservices/v1/imagery/contracts/IImageryService/GetImageryMetadata", ReplyAction="http://dev.virtualearth.net/webservices/v1/imagery/contracts/IImageryService/GetImageryMetadataResponse")]
		System.IAsyncResult BeginGetImageryMetadata(ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataRequest request, System.AsyncCallback callback, object asyncState);
		
		ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataResponse EndGetImageryMetadata(System.IAsyncResult result);
		
		[System.ServiceModel.OperationContractAttribute(Action="http://dev.virtualearth.net/webservices/v1/imagery/contracts/IImageryService/GetMapUri", ReplyAction="http://dev.virtualearth.net/webservices/v1/imagery/contracts/IImageryService/GetMapUriResponse")]
		ESRI.ArcGIS.Client.Bing.ImageryService.MapUriResponse GetMapUri(ESRI.ArcGIS.Client.Bing.ImageryService.MapUriRequest request);
		
		[System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="http://dev.virtualearth.net/webservices/v1/imagery/contracts/IImageryService/GetMapUri", ReplyAction="http://dev.virtualearth.net/webservices/v1/imagery/contracts/IImageryService/GetMapUriResponse")]
		System.IAsyncResult BeginGetMapUri(ESRI.ArcGIS.Client.Bing.ImageryService.MapUriRequest request, System.AsyncCallback callback, object asyncState);
		
		ESRI.ArcGIS.Client.Bing.ImageryService.MapUriResponse EndGetMapUri(System.IAsyncResult result);
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
	public class GetImageryMetadataCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		
		private object[] results;
		
		public GetImageryMetadataCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
				base(exception, cancelled, userState) {
			this.results = results;
		}
		
		public ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataResponse Result {
			get {
				base.RaiseExceptionIfNecessary();
				return ((ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataResponse)(this.results[0]));
			}
		}
	}
	
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
	public class GetMapUriCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
		
		private object[] results;
		
		public GetMapUriCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : 
				base(exception, cancelled, userState) {
			this.results = results;
		}
		
		public ESRI.ArcGIS.Client.Bing.ImageryService.MapUriResponse Result {
			get {
				base.RaiseExceptionIfNecessary();
				return ((ESRI.ArcGIS.Client.Bing.ImageryService.MapUriResponse)(this.results[0]));
			}
		}
	}
}
