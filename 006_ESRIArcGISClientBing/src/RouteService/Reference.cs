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
