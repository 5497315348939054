using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

#if WPF
#else
#endif

using System.IO;
using System.Net;
using System.Windows.Resources;

using ESRI.ArcGIS.Client.Tasks.Utils.JSON;
using ESRI.ArcGIS.Client.Tasks.Utils;
using ESRI.ArcGIS.Client.Services;
using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Properties;
using System.Runtime.Serialization.Json;
using System.ServiceModel.Web;

namespace ESRI.ArcGIS.Client.Tasks
{
  /// <summary>
  /// Executes a geoprocessing task for any geoprocessing service.
  /// </summary>
  /// <remarks>
  /// <para>
  /// For a synchronous execution, call the <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.Execute">Execute</see> method,
  /// which blocks until execution is complete. The results are then available from the
  /// <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.ExecuteLastResult">result</see> property.
  /// </para>
  /// <para>
  /// To execute asynchronously, call the <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.ExecuteAsync">ExecuteAsync</see> method
  /// and subscribe to the <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.ExecuteCompleted">ExecuteCompleted</see> event.
  /// </para>
  /// <para>
  /// Use any of the listed async methods to launch asynchronous Geoprocessing tasks that are
  /// guaranteed to complete in a longer amount of time then the client will wait for a response.
  /// Subscribe to the <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.JobCompleted">JobCompleted</see> event to know when
  /// the asynchronous Job has completed. <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.SubmitJobAsync">SubmitJobAsync</see> will
  /// launch an asynchronous job on your Geoprocessing service. <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.CheckJobStatusAsync">CheckJobStatusAsync</see>
  /// can be used to manullay check a jobs status on your Geoprocessing service. <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.StatusUpdated"/>
  /// is the event which indicates a job has been updated. When subscribing to these events, deteremine if
  /// the received <see cref="ESRI.ArcGIS.Client.Tasks.JobInfoEventArgs">JobInfoEventArgs</see> refers to the appropriate Job.
  /// Update frequency is determined by the <see cref="UpdateDelay"/> property.
  /// </para>
  /// </remarks>
  /// <seealso cref="ESRI.ArcGIS.Client.Tasks.JobInfo"/>
  public sealed class Geoprocessor : TaskBase
  {
    /// <summary>
    /// Initializes a new instance of a geoprocessor.
    /// </summary>
    public Geoprocessor() { }
    /// <summary>
    /// Initializes a new instance of a geoprocessor.
    /// </summary>
    /// <param name="Url">The Geoprocessing service endpoint</param>
    public Geoprocessor(string Url) : base(Url)
    {
    }

    private GPExecuteResults executeLastResult;
    private JobInfo submitJobLastResult;
    private GPParameter getResultDataLastResult;
    private GPParameter getInputLastResult;
    private MapImage getResultImageLastResult;

    /// <summary>
    /// Gets or sets output spatial reference.
    /// </summary>
    /// <value>The output spartial reference.</value>
    public SpatialReference OutputSpatialReference { get; set; }

    /// <summary>
    /// Gets or sets the processing spatial reference.
    /// </summary>
    /// <value>The processing spatial reference.</value>
    public SpatialReference ProcessSpatialReference { get; set; }

    int updateDelay = 1000;
    /// <summary>
    /// Number of milliseconds between each poll to check the job status
    /// </summary>
    public int UpdateDelay 
    {
      get { return updateDelay; }
      set { updateDelay = value; }
    }

    /// <summary>
    /// Determines whether or not to include Z values in the result
    /// </summary>
    public bool ReturnZ { get; set; }

    /// <summary>
    /// Determines whether or not to include M values in the result
    /// </summary>
    public bool ReturnM { get; set; }

    #region Execute

    /// <summary>
    /// Gets the last successful result from calling one of the synchronous Execute methods.
    /// </summary>
    public GPExecuteResults ExecuteLastResult
    {
      get
      {
        return executeLastResult;
      }
      private set
      {
        executeLastResult = value;
        OnPropertyChanged("ExecuteLastResult");
      }
    }

    /// <summary>
    /// Executes the task synchronously with the specified GPParameters.
    /// </summary>
    /// <param name="parameters">The parameters.</param>
    /// <returns>The <see cref="ESRI.ArcGIS.Client.Tasks.GPExecuteResults"/> based
    /// on the task and input parameters.</returns>
    public GPExecuteResults Execute(List<GPParameter> parameters)
    {
      if (parameters == null)
        throw new ArgumentNullException("parameters", Resources.Generic_RequiredParameterIsNullOrEmpty);

      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Client.Properties.Resources.Generic_UrlNotSet);

      ExecuteLastResult = ArcGISJsonReader.JsonToGPExecuteResults(
                Request(GetRequestUrl("execute"),
                    GetParameters(parameters))
                    );

      return ExecuteLastResult;
    }

    /// <summary>
    /// Executes the task asynchronously with the specified GPParameters.
    /// </summary>
    /// <param name="parameters">The input parameters.</param>
    public void ExecuteAsync(List<GPParameter> parameters)
    {
      ExecuteAsync(parameters, null);
    }

    /// <summary>
    /// Executes the task asynchronously with the specified GPParameters and user state.
    /// </summary>
    /// <param name="parameters">The parameters.</param>
    /// <param name="userToken">The <see cref="System.Object"/> that is passed as the value of
    /// the UserState parameter in the event handler (see <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.ExecuteCompleted"/>).</param>
    public void ExecuteAsync(List<GPParameter> parameters, object userToken)
    {
      if (parameters == null)
        throw new ArgumentNullException("parameters", Resources.Generic_RequiredParameterIsNullOrEmpty);

      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Client.Properties.Resources.Generic_UrlNotSet);

      SubmitRequest(GetRequestUrl("execute"),
          GetParameters(parameters),
          request_Completed,
          userToken
          );
    }

    private string GetRequestUrl(string request, string requestParam = null)
    {
      return BuildParameterizedUrl(Url, request, requestParam);
    }

    internal static string BuildParameterizedUrl(string url, string request, string requestParam = null)
    {
      if (url == null)
        return null;

      string baseUrl = url;
      string requestParameters = string.Empty;
      if (url.Contains("?"))
      {
        var splitStr = url.Split(new char[] { '?' }, StringSplitOptions.RemoveEmptyEntries);
        if (splitStr.Length > 1)
        {
          baseUrl = splitStr[0];
          requestParameters = string.Format("?{0}", splitStr[1]);
        }
      }
      if (!string.IsNullOrEmpty(requestParam))
      {
        if (!string.IsNullOrEmpty(requestParameters))
        {
          requestParameters = string.Format("{0}&{1}", requestParameters, requestParam);
        }
        else
          requestParameters = string.Format("?{0}", requestParam);
      }

      return string.Format("{0}/{1}{2}", baseUrl, request, requestParameters);
    }

    private Dictionary<string, string> GetParameters(List<GPParameter> parameters)
    {
      Dictionary<string, string> p = new Dictionary<string, string>();
      foreach (var parameter in parameters)
      {
        if (parameter is GPRecordSet && AutoNormalize)
          p.Add(parameter.Name, (parameter as GPRecordSet).ToJson(true));
        else
          p.Add(parameter.Name, parameter.ToJson());
      }

      if (OutputSpatialReference != null)
      {
        p.Add("env:outSR", OutputSpatialReference.WKID > 0 && OutputSpatialReference.VcsWKID < 1 ? OutputSpatialReference.WKID.ToString() : OutputSpatialReference.ToJson());
        
      }

      if (ProcessSpatialReference != null)
      {
        p.Add("env:processSR", ProcessSpatialReference.WKID > 0 && ProcessSpatialReference.VcsWKID < 1 ? ProcessSpatialReference.WKID.ToString() : ProcessSpatialReference.ToJson());
      }

      if (ReturnZ)
        p.Add("returnZ", "true");

      if (ReturnM)
        p.Add("returnM", "true");

      return p;
    }

    private void request_Completed(object sender, WebRequest.RequestEventArgs e)
    {
      if (e.Error != null)
      {
        OnTaskFailed(new TaskFailedEventArgs(e.Error, e.UserState));
        return;
      }

      if (CheckForServiceError(e, e.UserState))
        return;

      ExecuteLastResult = ArcGISJsonReader.JsonToGPExecuteResults(e.Result);
      GPExecuteCompleteEventArgs args = new GPExecuteCompleteEventArgs(ExecuteLastResult, e.UserState);
      OnExecuteCompleted(args);
    }

    /// <summary>
    /// Occurs when the user calls <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.ExecuteAsync">ExecuteAsync</see>
    /// and the operation has completed.
    /// </summary>
    public event EventHandler<GPExecuteCompleteEventArgs> ExecuteCompleted;

    private void OnExecuteCompleted(GPExecuteCompleteEventArgs args)
    {
      if (ExecuteCompleted != null)
        ExecuteCompleted(this, args);
    }
    #endregion

    #region SubmitJob Methods

    /// <summary>
    /// Gets the last successful result from calling one of the synchronous SubmitJob methods.
    /// </summary>
    public JobInfo SubmitJobLastResult
    {
      get
      {
        return submitJobLastResult;
      }
      private set
      {
        submitJobLastResult = value;
        OnPropertyChanged("SubmitJobLastResult");
      }
    }

    /// <summary>
    /// Submits the job to the Geoprocessing task synchronously with the specified GPParameters.
    /// </summary>
    /// <param name="parameters">The input paramters.</param>
    /// <returns>The <see cref="ESRI.ArcGIS.Client.Tasks.JobInfo"/> retunred by calling the task.</returns>
    public JobInfo SubmitJob(List<GPParameter> parameters)
    {
      if (parameters == null)
        throw new ArgumentNullException("parameters", Resources.Generic_RequiredParameterIsNullOrEmpty);

      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Client.Properties.Resources.Generic_UrlNotSet);

      if (this.UpdateDelay <= 0)
        throw new InvalidOperationException(Resources.Geoprocessing_UpdateDelayGreaterThanZero);

      SubmitJobLastResult = JobInfo.FromJson(
          Request(GetRequestUrl("submitJob"),
              GetParameters(parameters))
              );

      return SubmitJobLastResult;
    }

    /// <summary>
    /// Submits the job to the Geoprocessing task asynchronously with the specified GPParameters.
    /// A callback to the <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.JobCompleted">JobCompleted</see> event will be made once the task is complete. The jobs
    /// <see cref="ESRI.ArcGIS.Client.Tasks.JobInfo">JobInfo</see> depends on the callback <see cref="ESRI.ArcGIS.Client.Tasks.JobInfo.Results">Results</see>
    /// </summary>
    /// <param name="parameters">The parameters.</param>
    /// <param name="userToken">The <see cref="System.Object"/> that is passed as the value of
    /// the UserState parameter in the event handler (see <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.JobCompleted">JobCompleted</see>).</param>
    public void SubmitJobAsync(List<GPParameter> parameters, object userToken = null)
    {
      if (parameters == null)
        throw new ArgumentNullException("parameters", Resources.Generic_RequiredParameterIsNullOrEmpty);

      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Client.Properties.Resources.Generic_UrlNotSet);

      if (this.UpdateDelay <= 0)
        throw new InvalidOperationException(Resources.Geoprocessing_UpdateDelayGreaterThanZero);

      JobParams jp = new JobParams() { updateDelay = this.updateDelay };

      var u = userToken != null ? new object[] { jp, userToken } : (object)jp;
      

      SubmitRequest(GetRequestUrl("submitJob"),
          GetParameters(parameters),
          submitJob_Completed,
          u
          );
    }

    private void submitJob_Completed(object sender, WebRequest.RequestEventArgs e)
    {
      object originalToken = null;
      object[] states = e.UserState as object[];
      JobParams jp = e.UserState as JobParams;
      if(states != null && states.Length > 1)
      {
        jp = states[0] as JobParams;
        originalToken = states[1];
      }

      if (e.Error != null)
      {
        OnTaskFailed(new TaskFailedEventArgs(e.Error, originalToken));
        return;
      }

      if (CheckForServiceError(e, originalToken))
        return;

      JobInfo info = JobInfo.FromJson(e.Result);
      jobs[info.JobId] = jp;

      var eventArgs = new JobInfoEventArgs(info, originalToken);
      OnStatusUpdated(eventArgs);

      // Submit the job status checker on a timer which depends on the jobs update delay
      DispatcherTimer timer = new DispatcherTimer();
      timer.Interval = TimeSpan.FromMilliseconds(jp.updateDelay);
      timer.Tick += delegate
      {
        jp.timer.Stop();

        if (!jp.cancelled)
        {
          if (jp.webRequest == null)
          {
            jp.webRequest = new WebRequest();
            jp.webRequest.Completed += checkJobCompleted;
          }
          jp.webRequest.Url = GetCheckJobUrl(info.JobId, true);
          jp.webRequest.ProxyUrl = ProxyURL;
          jp.webRequest.BeginRequest(new object[] { info.JobId, originalToken }, Credentials);
        }
        else
        {
          jobs.Remove(info.JobId);
        }
      };

      jp.timer = timer;
      timer.Start();
    }

    private string GetCheckJobUrl(string jobId, bool includeAllParams)
    {
      if(includeAllParams)
        return GetRequestUrl(string.Format("jobs/{0}", jobId), string.Format("f=json&_ts={0}", DateTime.Now.Ticks));
      else return GetRequestUrl(string.Format("jobs/{0}", jobId));
    }
    
    private void checkJobCompleted(object sender, WebRequest.RequestEventArgs e)
    {
      if (e.Error != null)
      {
        return;
      }

      object[] states = e.UserState as object[];
      string jobId = e.UserState as string;
      object userToken = null;
      if (states != null && states.Length > 1)
      {
        jobId = states[0] as string;
        userToken = states[1];
      }

      UpdateJobs(e.Result, jobId, userToken);
    }
    
    private void UpdateJobs(string result, string jobId, object userToken)
    {
      if (jobs.ContainsKey(jobId))
      {
        try
        {
          JobParams jp = jobs[jobId];
          if (jp.cancelled)
          {
            jobs.Remove(jobId);
            jp.timer.Stop();
            jp.timer = null;
            return;
          }

          ServiceException se = ServiceException.CreateFromJSON(result);
          if (se != null)
            return;

          JobInfo info = JobInfo.FromJson(result);
          var args = new JobInfoEventArgs(info, userToken);
          OnStatusUpdated(args);

          // Check if job is completed
          switch (info.JobStatus)
          {
            case esriJobStatus.esriJobSucceeded:
            case esriJobStatus.esriJobFailed:
            case esriJobStatus.esriJobTimedOut:
            case esriJobStatus.esriJobCancelled:
            case esriJobStatus.esriJobDeleted:
              // Take this job out of our list of jobs to update
              jobs.Remove(jobId);
              jp.timer.Stop();
              jp.timer = null;

              OnJobCompleted(args);
              break;

            default:
              // Continue to poll to keep the job updated
              jp.timer.Start();
              break;
          }
        }
        catch { }
      }
    }

    /// <summary>
    /// Occurs when the status changes for a job submitted by <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.SubmitJobAsync">SubmitJobAsync</see> and the job is still active.
    /// </summary>
    public event EventHandler<JobInfoEventArgs> StatusUpdated;

    private void OnStatusUpdated(JobInfoEventArgs args)
    {
      if (StatusUpdated != null)
        StatusUpdated(this, args);
    }

    /// <summary>
    /// Occurs when a job submitted by <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.SubmitJobAsync">SubmitJobAsync</see> is complete.
    /// </summary>
    public event EventHandler<JobInfoEventArgs> JobCompleted;

    private void OnJobCompleted(JobInfoEventArgs args)
    {
      this.SubmitJobLastResult = args.JobInfo;
      if (JobCompleted != null)
        JobCompleted(this, args);
    }

    #endregion

    #region CheckJobStatus
    /// <summary>
    /// Checks the job status of the geoprocessing task synchronously for a job identified by <paramref name="jobId"/>.
    /// </summary>
    /// <param name="jobId">The job id.</param>
    /// <returns>The <see cref="ESRI.ArcGIS.Client.Tasks.JobInfo">JobInfo</see> that describes the stats of the job.</returns>
    public JobInfo CheckJobStatus(string jobId)
    {
      if (string.IsNullOrEmpty(jobId))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "jobId");

      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Client.Properties.Resources.Generic_UrlNotSet);

      Dictionary<string, string> p = new Dictionary<string, string>();

      return JobInfo.FromJson(Request(GetCheckJobUrl(jobId, false), p));
    }


    /// <summary>
    /// Checks the job status of the geoprocessing task asynchronously for a job identified by <paramref name="jobId"/>.
    /// </summary>
    /// <param name="jobId">The job id.</param>
    /// <param name="userToken">The <see cref="System.Object"/> that is passed as the value of
    /// the UserState parameter in the event handler (see <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.StatusUpdated">StatusUpdated</see>).</param>
    public void CheckJobStatusAsync(string jobId, object userToken = null)
    {
      if (string.IsNullOrEmpty(jobId))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "jobId");

      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Client.Properties.Resources.Generic_UrlNotSet);

      Dictionary<string, string> p = new Dictionary<string, string>();

      SubmitRequest(GetCheckJobUrl(jobId, false), p, checkJobStatus_Completed, new object[] { jobId, userToken });
    }

    private void checkJobStatus_Completed(object sender, WebRequest.RequestEventArgs e)
    {
      object token = e.UserState;
      object[] states = e.UserState as object[];
      if (states != null && states.Length > 1)
      {
        token = states[1];
      }

      if (e.Error != null)
      {
        OnTaskFailed(new TaskFailedEventArgs(e.Error, token));
        return;
      }

      if (CheckForServiceError(e, token))
        return;

      try
      {
        JobInfo info = JobInfo.FromJson(e.Result);
        var args = new JobInfoEventArgs(info, token);
        OnStatusUpdated(args);
      }
      catch { }
    }
    #endregion

    #region GetResultData

    /// <summary>
    /// Gets the last result from calling one of the GetResultData methods.
    /// </summary>
    public GPParameter GetResultDataLastResult
    {
      get
      {
        return getResultDataLastResult;
      }
      private set
      {
        getResultDataLastResult = value;
        OnPropertyChanged("GetResultDataLastResult");
      }
    }

    /// <summary>
    /// Gets the resulting data synchronously given a valid job identifier and parameter name.
    /// </summary>
    /// <param name="jobId">The job id.</param>
    /// <param name="parameterName">The execution result parameter name.</param>
    /// <returns>The <see cref="ESRI.ArcGIS.Client.Tasks.GPParameter"/> that describes the parameter result.</returns>
    public GPParameter GetResultData(string jobId, string parameterName)
    {
      if (string.IsNullOrEmpty(jobId))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "jobId");
      if (string.IsNullOrEmpty(parameterName))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "parameterName");

      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Client.Properties.Resources.Generic_UrlNotSet);

      string restUrl = GetRequestUrl(string.Format("jobs/{0}/results/{1}", jobId, parameterName));
      var resultParams = GetParameters();

      GetResultDataLastResult = ArcGISJsonReader.GPParamFromJson(Request(restUrl, resultParams));

      return GetResultDataLastResult;
    }

    /// <summary>
    /// Gets the resulting data asynchronously given a valid job identifier and parameter name.
    /// </summary>
    /// <param name="jobId">The job id.</param>
    /// <param name="parameterName">The execution result parameter name.</param>
    public void GetResultDataAsync(string jobId, string parameterName)
    {
      GetResultDataAsync(jobId, parameterName, null);
    }


    /// <summary>
    /// Gets the resulting data asynchronously given a valid job identifier and parameter name with a user state.
    /// </summary>
    /// <param name="jobId">The job id.</param>
    /// <param name="parameterName">The execution result parameter name.</param>
    /// <param name="userToken">The <see cref="System.Object"/> that is passed as the value of
    /// the UserState parameter in the event handler (see <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.GetResultDataCompleted">GetResultDataCompleted</see>).</param>
    public void GetResultDataAsync(string jobId, string parameterName, object userToken)
    {
      if (string.IsNullOrEmpty(jobId))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "jobId");
      if (string.IsNullOrEmpty(parameterName))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "parameterName");

      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Client.Properties.Resources.Generic_UrlNotSet);

      string restUrl = GetRequestUrl(string.Format("jobs/{0}/results/{1}", jobId, parameterName));

      SubmitRequest(restUrl, GetParameters(), getResultDataCompleted, userToken);
    }
    
    private void getResultDataCompleted(object sender, WebRequest.RequestEventArgs e)
    {
      if (e.Error != null)
      {
        OnTaskFailed(new TaskFailedEventArgs(e.Error, e.UserState));
        return;
      }

      if (CheckForServiceError(e, e.UserState))
        return;

      GetResultDataLastResult = ArcGISJsonReader.GPParamFromJson(e.Result);
      GPParameterEventArgs args = new GPParameterEventArgs(GetResultDataLastResult, e.UserState);
      OnGetResultDataCompleted(args);
    }

    private Dictionary<string, string> GetParameters()
    {
      var p = new Dictionary<string, string>();
      p.Add("returnType", "data");
      if (ReturnZ)
        p.Add("returnZ", "true");
      if (ReturnM)
        p.Add("returnM", "true");
      return p;
    }

    /// <summary>
    /// Occurs when the call to <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.GetResultDataAsync">GetResultDataAsync</see> is done.
    /// </summary>
    public event EventHandler<GPParameterEventArgs> GetResultDataCompleted;

    private void OnGetResultDataCompleted(GPParameterEventArgs args)
    {
      if (GetResultDataCompleted != null)
        GetResultDataCompleted(this, args);
    }
    #endregion

    #region GetInput 

    /// <summary>
    /// Gets the last result from calling one of the GetInput methods.
    /// </summary>
    public GPParameter GetInputLastResult
    {
      get
      {
        return getInputLastResult;
      }
      private set
      {
        getInputLastResult = value;
        OnPropertyChanged("GetInputLastResult");
      }
    }

    /// <summary>
    /// Returns the input data synchronously for a <paramref name="parameterName"/> for a job that was submitted to a Geoprocessing task identified by <paramref name="jobId"/>.
    /// </summary>
    /// <param name="jobId">The job id.</param>
    /// <param name="parameterName">The parameter name.</param>
    /// <returns>The <see cref="ESRI.ArcGIS.Client.Tasks.GPParameter"/> representing the input.</returns>
    public GPParameter GetInput(string jobId, string parameterName)
    {
      if (string.IsNullOrEmpty(jobId))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "jobId");
      if (string.IsNullOrEmpty(parameterName))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "parameterName");

      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Client.Properties.Resources.Generic_UrlNotSet);

      string restUrl = GetRequestUrl(string.Format("jobs/{0}/inputs/{1}", jobId, parameterName));
      GetInputLastResult = ArcGISJsonReader.GPParamFromJson(Request(restUrl));

      return GetInputLastResult;
    }

    /// <summary>
    /// Returns the input data asynchronously for a <paramref name="parameterName"/> for a job that was submitted to a Geoprocessing task identified by <paramref name="jobId"/>.
    /// </summary>
    /// <param name="jobId">The job id.</param>
    /// <param name="parameterName">The parameter name.</param>
    public void GetInputAsync(string jobId, string parameterName)
    {
      GetInputAsync(jobId, parameterName, null);
    }

    /// <summary>
    /// Returns the input data asynchronously for a <paramref name="parameterName"/> for a job that was submitted to a Geoprocessing task identified by <paramref name="jobId"/>,
    /// with a callback to the <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.GetInputCompleted">GetInputCompleted</see> event. The event will have userToken <paramref name="userToken"/> specified to be reutrned.
    /// </summary>
    /// <param name="jobId">The job id.</param>
    /// <param name="parameterName">The parameter name.</param>
    /// <param name="userToken">The <see cref="System.Object"/> that is passed as the value of
    /// the UserState parameter in the event handler (see <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.GetInputCompleted">GetInputCompleted</see>).</param>
    public void GetInputAsync(string jobId, string parameterName, object userToken)
    {
      if (string.IsNullOrEmpty(jobId))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "jobId");
      if (string.IsNullOrEmpty(parameterName))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "parameterName");

      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Client.Properties.Resources.Generic_UrlNotSet);

      string restUrl = GetRequestUrl(string.Format("jobs/{0}/inputs/{1}", jobId, parameterName));

      SubmitRequest(restUrl, null, getInput_Completed, userToken);
    }

    private void getInput_Completed(object sender, WebRequest.RequestEventArgs e)
    {
      if (e.Error != null)
      {
        OnTaskFailed(new TaskFailedEventArgs(e.Error, e.UserState));
        return;
      }

      if (CheckForServiceError(e, e.UserState))
        return;

      GetInputLastResult = ArcGISJsonReader.GPParamFromJson(e.Result);
      GPParameterEventArgs args = new GPParameterEventArgs(GetInputLastResult, e.UserState);
      OnGetInputCompleted(args);
    }

    /// <summary>
    /// Occurs when the call to <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.GetInputAsync">GetInputAsync</see> has completed.
    /// </summary>
    public event EventHandler<GPParameterEventArgs> GetInputCompleted;

    private void OnGetInputCompleted(GPParameterEventArgs args)
    {
      if (GetInputCompleted != null)
        GetInputCompleted(this, args);
    }
    #endregion
        
    #region GetResultImage

    /// <summary>
    /// Gets the last result from calling any of the GetResultImage methods.
    /// </summary>
    public MapImage GetResultImageLastResult
    {
      get
      {
        return getResultImageLastResult;
      }
      private set
      {
        getResultImageLastResult = value;
        OnPropertyChanged("GetResultImageLastResult");
      }
    }

    /// <summary>
    /// Returns the result image synchronously for a <paramref name="parameterName"/> for a job that was submitted to a Geoprocessing task identified by <paramref name="jobId"/>.
    /// </summary>
    /// <param name="jobId">The job id.</param>
    /// <param name="parameterName">The parameter name.</param>
    /// <returns>The <see cref="ESRI.ArcGIS.Client.Tasks.MapImage"/> containing the result Image.</returns>
    public MapImage GetResultImage(string jobId, string parameterName)
    {
      if (string.IsNullOrEmpty(jobId))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "jobId");
      if (string.IsNullOrEmpty(parameterName))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "parameterName");

      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Client.Properties.Resources.Generic_UrlNotSet);

      string restUrl = GetRequestUrl(string.Format("jobs/{0}/results/{1}", jobId, parameterName));
      GetResultImageLastResult = DeserializeResultImage(Request(restUrl));

      return GetResultImageLastResult;
    }

    /// <summary>
    /// Returns the result image asynchronously for a <paramref name="parameterName"/> for a job that was submitted to a Geoprocessing task identified by <paramref name="jobId"/>.
    /// </summary>
    /// <param name="jobId">The job id.</param>
    /// <param name="parameterName">The parameter name.</param>
    public void GetResultImageAsync(string jobId, string parameterName)
    {
      GetResultImageAsync(jobId, parameterName, null);
    }

    /// <summary>
    /// Returns the result image asynchornously for a <paramref name="parameterName"/> for a job that was submitted to a Geoprocessing task identified by <paramref name="jobId"/>,
    /// with a callback to the <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.GetResultImageCompleted">GetResultImageCompleted</see> event. The event will have userToken <paramref name="userToken"/> specified to be reutrned.
    /// </summary>
    /// <param name="jobId">The job id.</param>
    /// <param name="parameterName">The parameter name.</param>
    /// <param name="userToken">The <see cref="System.Object"/> that is passed as the value of
    /// the UserState parameter in the event handler (see <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.GetResultImageCompleted">GetResultImageCompleted</see>).</param>
    public void GetResultImageAsync(string jobId, string parameterName, object userToken)
    {
      if (string.IsNullOrEmpty(jobId))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "jobId");
      if (string.IsNullOrEmpty(parameterName))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "parameterName");

      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Client.Properties.Resources.Generic_UrlNotSet);

      string restUrl = GetRequestUrl(string.Format("jobs/{0}/results/{1}", jobId, parameterName));

      SubmitRequest(restUrl, null, getResultImage_Completed, userToken);
    }

    private void getResultImage_Completed(object sender, WebRequest.RequestEventArgs e)
    {
      if (e.Error != null)
      {
        OnTaskFailed(new TaskFailedEventArgs(e.Error, e.UserState));
        return;
      }

      if (CheckForServiceError(e, e.UserState))
        return;
      
      GetResultImageLastResult = DeserializeResultImage(e.Result);
      var args = new GetResultImageEventArgs(GetResultImageLastResult, e.UserState);
      OnGetResultImageCompleted(args);
    }

    private MapImage DeserializeResultImage(string result)
    {
      MapImage mi = new MapImage();
      try
      {
        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(GPResultImageResponse));
        MemoryStream stream = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(result));
        GPResultImageResponse gpResultImages = ser.ReadObject(stream) as GPResultImageResponse;
        mi = gpResultImages.value.mapImage;
      }
      catch { }
      return mi;
    }

    /// <summary>
    /// Occurs when the call to <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.GetResultImageAsync">GetResultImageAsync</see> has completed.
    /// </summary>
    public event EventHandler<GetResultImageEventArgs> GetResultImageCompleted;

    private void OnGetResultImageCompleted(GetResultImageEventArgs args)
    {
      if (GetResultImageCompleted != null)
        GetResultImageCompleted(this, args);
    }
    #endregion

    #region GetResultImageLayer

    /// <summary>
    /// Returns the result image layer synchronously for a <paramref name="parameterName"/> for a job that was submitted to a Geoprocessing task identified by <paramref name="jobId"/>.
    /// </summary>
    /// <param name="jobId">The job id.</param>
    /// <param name="parameterName">The parameter name.</param>
    /// <returns>The <see cref="ESRI.ArcGIS.Client.Tasks.GPResultImageLayer"/> containing the result image and extent.</returns>
    public GPResultImageLayer GetResultImageLayer(string jobId, string parameterName)
    {
      if (string.IsNullOrEmpty(jobId))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "jobId");
      if (string.IsNullOrEmpty(parameterName))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "parameterName");

      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Client.Properties.Resources.Generic_UrlNotSet);

      string restUrl = GetRequestUrl(string.Format("jobs/{0}/results/{1}", jobId, parameterName));

      return DeserializeResultImageLayer(Request(restUrl), jobId);
    }

    /// <summary>
    /// Returns the result image layers asynchronously for a <paramref name="parameterName"/> for a job that was submitted to a Geoprocessing task identified by <paramref name="jobId"/>,
    /// with a callback to the <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.GetResultImageLayerCompleted">GetResultImageLayerCompleted</see> event. 
    /// </summary>
    /// <param name="jobId">The job id.</param>
    /// <param name="parameterName">The parameter name.</param>
    /// <param name="userToken">The <see cref="System.Object"/> that is passed as the value of
    /// the UserState parameter in the event handler (see <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.GetResultImageLayerCompleted">GetResultImageLayerCompleted</see>).</param>
    public void GetResultImageLayerAsync(string jobId, string parameterName, object userToken = null)
    {
      if (string.IsNullOrEmpty(jobId))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "jobId");
      if (string.IsNullOrEmpty(parameterName))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "parameterName");

      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Client.Properties.Resources.Generic_UrlNotSet);

      string restUrl = GetRequestUrl(string.Format("jobs/{0}/results/{1}", jobId, parameterName));

      SubmitRequest(restUrl, null, getResultImageLayer_Completed, new object[] { jobId, userToken });
    }

    private void getResultImageLayer_Completed(object sender, WebRequest.RequestEventArgs e)
    {
      object userToken = e.UserState;
      string jobId = e.UserState as string;
      object[] states = e.UserState as object[];
      if (states != null && states.Length > 1)
      {
        jobId = states[0] as string;
        userToken = states[1];
      }

      if (e.Error != null)
      {
        OnTaskFailed(new TaskFailedEventArgs(e.Error, userToken));
        return;
      }

      if (CheckForServiceError(e, userToken))
        return;

      var args = new GetResultImageLayerEventArgs(DeserializeResultImageLayer(e.Result, jobId), userToken);
      OnGetResultImageLayerCompleted(args);
    }

    private GPResultImageLayer DeserializeResultImageLayer(string result, string jobid)
    {
      GPResultImageLayer l = null;
      MapImage mi = new MapImage();
      try
      {
        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(GPResultImageResponse));
        MemoryStream stream = new MemoryStream(System.Text.Encoding.Unicode.GetBytes(result));
        GPResultImageResponse gpResultImages = ser.ReadObject(stream) as GPResultImageResponse;
        mi = gpResultImages.value.mapImage;
        l = new GPResultImageLayer(Url, jobid, gpResultImages.paramName, mi, ProxyURL);
      }
      catch { }
      return l;
    }

    /// <summary>
    /// Returns an ArcGISDynamicMapServiceLayer for the generated map services for a given Geoprocessing job. 
    /// </summary>
    /// <param name="jobId">The job id.</param>
    /// <returns>The <see cref="ESRI.ArcGIS.Client.ArcGISDynamicMapServiceLayer">ArcGISDynamicMapServiceLayer</see> related to the results of the job.</returns>
    public ArcGISDynamicMapServiceLayer GetResultMapServiceLayer(string jobId)
    {
      if (string.IsNullOrEmpty(Url))
        throw new ArgumentNullException("Url", Resources.Generic_RequiredParameterIsNullOrEmpty);

      string mapUrl = Url;
      string urlPossibillity = "/GPServer/";
      if (mapUrl.Contains(urlPossibillity))
        mapUrl = mapUrl.Remove(mapUrl.LastIndexOf(urlPossibillity));

      mapUrl = string.Format("{0}/MapServer/jobs/{1}", mapUrl, jobId);

      ArcGISDynamicMapServiceLayer adsl = new ArcGISDynamicMapServiceLayer() { Url = mapUrl, Token = this.Token, ProxyURL=this.ProxyURL, DisableClientCaching=this.DisableClientCaching };

      return adsl;
    }

    /// <summary>
    /// Occurs when the call to <see cref="ESRI.ArcGIS.Client.Tasks.Geoprocessor.GetResultImageLayerAsync">GetResultImageLayerAsync</see> has completed.
    /// </summary>
    public event EventHandler<GetResultImageLayerEventArgs> GetResultImageLayerCompleted;

    private void OnGetResultImageLayerCompleted(GetResultImageLayerEventArgs args)
    {
      if (GetResultImageLayerCompleted != null)
        GetResultImageLayerCompleted(this, args);
    }
    #endregion

    #region Job Cancelling
    /// <summary>
    /// Stops any further callbacks or references to 
    /// the job with the indicated id.
    /// </summary>
    /// <param name="jobId"></param>
    public void CancelJobStatusUpdates(string jobId)
    {
      try
      {
        JobParams jp = jobs[jobId];
        jp.cancelled = true;
        if (jp.webRequest != null)
        {
          jp.webRequest.Completed -= checkJobCompleted;
          jp.webRequest.CancelAsync();
        }
        if (jp.timer != null)
        {
          jp.timer.Stop();
          jp.timer = null;
        }

        jobs.Remove(jobId);
      }
      catch { }
    }

    /// <summary>
    /// Cancel the job synchronously. Job will not be considered cancelled until the <see cref="ESRI.ArcGIS.Client.Tasks.JobInfo">JobInfo</see> returns true. 
    /// Different Geoprocessing Tasks may have be implemented to respond to the job cancel request or not (Allow canceling = true)
    /// </summary>
    /// <param name="jobId">The job id.</param>
    /// <returns>The <see cref="ESRI.ArcGIS.Client.Tasks.JobInfo">JobInfo</see> after the attempted cancellation</returns>
    public JobInfo CancelJob(string jobId)
    {
      if (string.IsNullOrEmpty(jobId))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "jobId");

      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Client.Properties.Resources.Generic_UrlNotSet);


      if (jobs.ContainsKey(jobId))
        jobs.Remove(jobId);

      return JobInfo.FromJson(Request(GetRequestUrl(string.Format("jobs/{0}/cancel", jobId))));
    }

    /// <summary>
    /// Cancels a job in an asynchronous method call.
    /// </summary>
    /// <param name="jobId">The job id.</param>
    public void CancelJobAsync(string jobId)
    {
      if (string.IsNullOrEmpty(jobId))
        throw new ArgumentException(Resources.Generic_RequiredParameterIsNullOrEmpty, "jobId");

      if (string.IsNullOrEmpty(Url))
        throw new InvalidOperationException(Client.Properties.Resources.Generic_UrlNotSet);

      SubmitRequest(GetRequestUrl(string.Format("jobs/{0}/cancel", jobId)), null, checkJobCompleted, jobId);
    }
    #endregion

    #region JobParams class
    private class JobParams
    {
      public int updateDelay { get; set; }
      public DispatcherTimer timer { get; set; }
      public WebRequest webRequest { get; set; }
      public bool cancelled { get; set; }
    }
    private Dictionary<string, JobParams> jobs = new Dictionary<string, JobParams>();
    #endregion
  }
}
