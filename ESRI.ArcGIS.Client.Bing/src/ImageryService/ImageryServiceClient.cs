namespace ESRI.ArcGIS.Client.Bing.ImageryService {
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    public class ImageryServiceClient : System.ServiceModel.ClientBase<ESRI.ArcGIS.Client.Bing.ImageryService.IImageryService>, ESRI.ArcGIS.Client.Bing.ImageryService.IImageryService {
        private BeginOperationDelegate onBeginGetImageryMetadataDelegate;
        private EndOperationDelegate onEndGetImageryMetadataDelegate;
        private System.Threading.SendOrPostCallback onGetImageryMetadataCompletedDelegate;
        private BeginOperationDelegate onBeginGetMapUriDelegate;
        private EndOperationDelegate onEndGetMapUriDelegate;
        private System.Threading.SendOrPostCallback onGetMapUriCompletedDelegate;
        
        public ImageryServiceClient() {
        }
        
        public ImageryServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public ImageryServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ImageryServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public ImageryServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public event System.EventHandler<GetImageryMetadataCompletedEventArgs> GetImageryMetadataCompleted;
        
        public event System.EventHandler<GetMapUriCompletedEventArgs> GetMapUriCompleted;
        
        public ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataResponse GetImageryMetadata(ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataRequest request) {
            return base.Channel.GetImageryMetadata(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetImageryMetadata(ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetImageryMetadata(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataResponse EndGetImageryMetadata(System.IAsyncResult result) {
            return base.Channel.EndGetImageryMetadata(result);
        }
        
        private System.IAsyncResult OnBeginGetImageryMetadata(object[] inValues, System.AsyncCallback callback, object asyncState) {
            ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataRequest request = ((ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataRequest)(inValues[0]));
            return this.BeginGetImageryMetadata(request, callback, asyncState);
        }
        
        private object[] OnEndGetImageryMetadata(System.IAsyncResult result) {
            ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataResponse retVal = this.EndGetImageryMetadata(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetImageryMetadataCompleted(object state) {
            if ((this.GetImageryMetadataCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetImageryMetadataCompleted(this, new GetImageryMetadataCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetImageryMetadataAsync(ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataRequest request) {
            this.GetImageryMetadataAsync(request, null);
        }
        
        public void GetImageryMetadataAsync(ESRI.ArcGIS.Client.Bing.ImageryService.ImageryMetadataRequest request, object userState) {
            if ((this.onBeginGetImageryMetadataDelegate == null)) {
                this.onBeginGetImageryMetadataDelegate = new BeginOperationDelegate(this.OnBeginGetImageryMetadata);
            }
            if ((this.onEndGetImageryMetadataDelegate == null)) {
                this.onEndGetImageryMetadataDelegate = new EndOperationDelegate(this.OnEndGetImageryMetadata);
            }
            if ((this.onGetImageryMetadataCompletedDelegate == null)) {
                this.onGetImageryMetadataCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetImageryMetadataCompleted);
            }
            base.InvokeAsync(this.onBeginGetImageryMetadataDelegate, new object[] {
                        request}, this.onEndGetImageryMetadataDelegate, this.onGetImageryMetadataCompletedDelegate, userState);
        }
        
        public ESRI.ArcGIS.Client.Bing.ImageryService.MapUriResponse GetMapUri(ESRI.ArcGIS.Client.Bing.ImageryService.MapUriRequest request) {
            return base.Channel.GetMapUri(request);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public System.IAsyncResult BeginGetMapUri(ESRI.ArcGIS.Client.Bing.ImageryService.MapUriRequest request, System.AsyncCallback callback, object asyncState) {
            return base.Channel.BeginGetMapUri(request, callback, asyncState);
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        public ESRI.ArcGIS.Client.Bing.ImageryService.MapUriResponse EndGetMapUri(System.IAsyncResult result) {
            return base.Channel.EndGetMapUri(result);
        }
        
        private System.IAsyncResult OnBeginGetMapUri(object[] inValues, System.AsyncCallback callback, object asyncState) {
            ESRI.ArcGIS.Client.Bing.ImageryService.MapUriRequest request = ((ESRI.ArcGIS.Client.Bing.ImageryService.MapUriRequest)(inValues[0]));
            return this.BeginGetMapUri(request, callback, asyncState);
        }
        
        private object[] OnEndGetMapUri(System.IAsyncResult result) {
            ESRI.ArcGIS.Client.Bing.ImageryService.MapUriResponse retVal = this.EndGetMapUri(result);
            return new object[] {
                    retVal};
        }
        
        private void OnGetMapUriCompleted(object state) {
            if ((this.GetMapUriCompleted != null)) {
                InvokeAsyncCompletedEventArgs e = ((InvokeAsyncCompletedEventArgs)(state));
                this.GetMapUriCompleted(this, new GetMapUriCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
            }
        }
        
        public void GetMapUriAsync(ESRI.ArcGIS.Client.Bing.ImageryService.MapUriRequest request) {
            this.GetMapUriAsync(request, null);
        }
        
        public void GetMapUriAsync(ESRI.ArcGIS.Client.Bing.ImageryService.MapUriRequest request, object userState) {
            if ((this.onBeginGetMapUriDelegate == null)) {
                this.onBeginGetMapUriDelegate = new BeginOperationDelegate(this.OnBeginGetMapUri);
            }
            if ((this.onEndGetMapUriDelegate == null)) {
                this.onEndGetMapUriDelegate = new EndOperationDelegate(this.OnEndGetMapUri);
            }
            if ((this.onGetMapUriCompletedDelegate == null)) {
                this.onGetMapUriCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnGetMapUriCompleted);
            }
            base.InvokeAsync(this.onBeginGetMapUriDelegate, new object[] {
                        request}, this.onEndGetMapUriDelegate, this.onGetMapUriCompletedDelegate, userState);
        }
    }
}
