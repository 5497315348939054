/*
 * Uploads a stream to the service's uploads resource and deletes uploaded items, reporting
 * outcomes through events. UploadAsync sends a stream shorter than PartSize in one request. A
 * longer stream is first registered; RegisterCompleted then splits it into PartSize windows that
 * UploadPartsAsync sends one at a time, each next part started from the previous part's callback,
 * and CommitAsync lists the part numbers so the server assembles the item. The isUploading flag
 * and a lazily created CancellationTokenSource are shared by these steps, and CancelAsync swaps in
 * a fresh token source so later uploads start uncanceled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Threading;

using ESRI.ArcGIS.Client.Geometry;
using ESRI.ArcGIS.Client.Utils;

namespace ESRI.ArcGIS.Client.Tasks
{
    /// <summary>
    /// Successful results and progress are delivered through this class's own events; error
    /// responses and unsuccessful results go to OnTaskFailed.
    /// </summary>
    public class UploadTask : TaskBase
    {
        /// <summary>
        /// Token of the current source; reading it creates a source first if the field is null.
        /// </summary>
        private System.Threading.CancellationToken CancellationToken { get { return CancellationTokenSource.Token; } }
        private CancellationTokenSource CancellationTokenSource
        {
            get
            {
                if (cancellationTokenSource == null)
                {
                    cancellationTokenSource = new CancellationTokenSource();
                }
                return cancellationTokenSource;
            }
            set
            {
                cancellationTokenSource = value;
            }
        }
        /// <summary>
        /// Null until first needed and again right after CancelAsync; the CancellationTokenSource
        /// property recreates it on the next access.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = null;
        /// <summary>
        /// Set before the single-request upload, each part and the commit, and cleared by their
        /// completion callbacks, a part failure or CancelAsync; the register request does not set
        /// it.
        /// </summary>
        private bool isUploading;

        /// <summary>
        /// Initializes an instance of the <see cref="UploadTask"/> class.
        /// </summary>
        public UploadTask()
        {
            // Default part size of 2,097,152 bytes (2 MiB); streams at least this long take the
            // register, parts and commit path.
            PartSize = 2097152;
        }

        /// <summary>
        /// Initializes an instance of the <see cref="UploadTask"/> class.
        /// </summary>
        /// <param name="url">Address to the web service endpoint of the task.</param>
        public UploadTask(string url)
            : base(url)
        {
            // Same 2 MiB default as the parameterless constructor.
            PartSize = 2097152;
        }

        /// <summary>
        /// Gets a value indicating whether the task is currently executing or not.
        /// </summary>
        /// <value><c>true</c> if executing; otherwise, <c>false</c>.</value>
        public override bool IsBusy
        {
            get
            {
                // Busy if the base task is busy or an upload, part or commit request started here
                // has not completed.
                return base.IsBusy || isUploading;
            }
        }

        /// <summary>
        /// Cancels any pending or active upload operation.
        /// </summary>
        /// <remarks>Any results returned from a canceled operation will be discarded.</remarks>
        public override void CancelAsync()
        {
            // Signals only a source not already canceled; Upload hands this source's token to each
            // request it starts.
            if (!CancellationToken.IsCancellationRequested)
            {
                CancellationTokenSource.Cancel();
            }
            // Dropping the source makes the property create a new, unsignalled one, so the next
            // UploadAsync is not blocked by this cancellation.
            CancellationTokenSource = null;

            // this will also discard any results
            base.CancelAsync();

            // Reset here so IsBusy reports idle right after the cancel call.
            isUploading = false;
        }

        /// <summary>
        /// Submits a File Upload request.
        /// </summary>
        /// <param name="uploadParameters">The <see cref="UploadParameters"/> that defines the input parameters.</param>
        /// <param name="userToken">User defined data that is passed back unchanged in the event handler.</param>
        public void UploadAsync(UploadParameters uploadParameters, object userToken = null)
        {
            // Rejects null parameters, a null stream or an empty file name before any request
            // starts.
            if (uploadParameters == null || uploadParameters.FileStream == null || string.IsNullOrEmpty(uploadParameters.FileName))
            {
                // Reports the stream as the missing argument unless the stream exists, in which
                // case the empty file name is what failed; null parameters therefore report
                // FileStream.
                string paramName = "UploadParameters.FileStream";
                if (uploadParameters != null && uploadParameters.FileStream != null)
                {
                    paramName = "UploadParameters.FileName";
                }
                throw new ArgumentNullException(paramName, Properties.Resources.Generic_RequiredParameterIsNullOrEmpty);
            }

            Stream uploadStream = uploadParameters.FileStream;
            string fileName = !string.IsNullOrEmpty(uploadParameters.FileName) ? uploadParameters.FileName : string.Format("File_{0}", Guid.NewGuid());

            // If cancel requested, don't do anything more...
            if (CancellationToken.IsCancellationRequested)
                return;

            // Only a stream strictly shorter than PartSize goes in one request: with the 2 MiB
            // default a 2,097,151-byte stream is sent whole, while a 2,097,152-byte stream is
            // registered and sent as a single part.
            if (uploadStream != null && uploadStream.Length < this.PartSize)
            {
                isUploading = true;
                // The whole stream is passed as the file parameter of the request.
                var parameters = new Dictionary<string, object> { { "file", uploadStream } };
                Upload(string.Format("{0}/uploads/upload", Url), fileName, parameters,
                    (json, error) =>
                    {
                        // Cleared before branching so IsBusy is already false inside both the
                        // success and failure handlers.
                        isUploading = false;
                        if (error != null)
                        {
                            OnTaskFailed(new TaskFailedEventArgs(error, userToken));
                            return;
                        }

                        // The reply is read into UploadResult, whose Success flag chooses between
                        // UploadCompleted and a TaskFailed carrying the Upload_UploadFailed
                        // message.
                        var serializer = new DataContractJsonSerializer(typeof(UploadResult));
                        var result = serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(json))) as UploadResult;
                        if (result.Success)
                        {
                            OnUploadCompleted(new UploadEventArgs(result, userToken));
                        }
                        else
                        {
                            OnTaskFailed(new TaskFailedEventArgs(new Exception(Properties.Resources.Upload_UploadFailed), userToken));
                        }
                    }, (bytes, total) => OnUploadProgress(new UploadProgressEventArgs(bytes, total, userToken))
                );
            }
            else
            {
                // The user token and the stream travel together as the request's user state, so
                // RegisterCompleted can recover both when the register reply arrives.
                RegisterAsync(fileName, new object[] { userToken, uploadStream });
            }
        }

        /// <summary>
        /// Sends parts one after another: each call dequeues one offset, uploads that window and,
        /// only from that part's success callback, calls itself with the next part number. An empty
        /// queue means every part has been sent and triggers the commit. A part error raises
        /// TaskFailed and ends the chain, leaving later offsets unsent.
        /// </summary>
        private void UploadPartsAsync(Queue<long> chunkOffsets, string itemId, int partId, Stream stream, int chunkCount, string fileName, Action<UploadResult, Exception> onCompleted, Action<long, long> onProgress, object userToken = null)
        {
            // Nothing further is sent once the current token is signalled.
            if (CancellationToken.IsCancellationRequested)
                return;

            if (chunkOffsets.Count == 0)
            {
                CommitAsync(itemId, chunkCount, fileName, userToken);
            }
            else
            {
                // Stays true from the first part until the commit reply arrives, unless a part
                // fails.
                isUploading = true;
                // The queue is shared across the recursive calls, so each dequeue advances the
                // whole upload by one part.
                long start = chunkOffsets.Dequeue();
                int chunkSize = PartSize;
                // For a 5,000,000-byte stream the offsets are 0, 2,097,152 and 4,194,304; the last
                // part would end at 6,291,456, past the stream, so its size is trimmed to 805,696
                // bytes.
                if (start + chunkSize > stream.Length)
                    chunkSize = (int)(stream.Length - start);

                // The window limits the request to this part's bytes of the shared stream.
                var chunk = new StreamChunker(stream, start, chunkSize);

                // Per-part progress is shifted by the part's start and reported against the full
                // stream length, so listeners see overall progress; 1,000 bytes into the part at
                // 4,194,304 of a 5,000,000-byte stream reports 4,195,304 of 5,000,000.
                UploadPartAsync(itemId, partId, chunk, fileName,
                    (json, error) =>
                    {
                        if (error != null)
                        {
                            isUploading = false;
                            OnTaskFailed(new TaskFailedEventArgs(error, userToken));
                            return;
                        }

                        // partId + 1 keeps part numbers consecutive from 1, matching the list
                        // CommitAsync builds from chunkCount.
                        UploadPartsAsync(chunkOffsets, itemId, partId + 1, stream, chunkCount, fileName, onCompleted, onProgress, userToken);
                    },
                    (bytes, total) => OnUploadProgress(new UploadProgressEventArgs(bytes + start, stream.Length, userToken)),
                    userToken
                    );
            }
        }

        /// <summary>
        /// Posts one part to the item's uploadPart resource, with the part number as text and the
        /// chunk stream as the file.
        /// </summary>
        private void UploadPartAsync(string itemId, int partId, Stream chunk, string fileName, Action<string, Exception> onCompleted, Action<long, long> onProgress, object userToken = null)
        {
            if (CancellationToken.IsCancellationRequested)
                return;

            var parameters = new Dictionary<string, object> { { "partId", partId.ToString() }, { "file", chunk } };
            Upload(string.Format("{0}/uploads/{1}/uploadPart", Url, itemId), fileName, parameters,
                (json, error) => onCompleted(json, error), (bytes, total) => onProgress(bytes, total)
                );
        }

        /// <summary>
        /// Common path for the single-request upload, each part and the commit: wraps the one file
        /// name in a list and passes the current cancellation token, PartSize and Credentials to
        /// UploadRequest.
        /// </summary>
        private void Upload(string url, string fileName, Dictionary<string, object> parameters, Action<string, Exception> onCompleted, Action<long, long> onProgress)
        {
            List<string> files = new List<string>(new string[] { fileName });
            UploadRequest(url, parameters, files, CancellationToken, PartSize, onCompleted, onProgress, Credentials);
        }

        /// <summary>
        /// Deletes an item by itemID.
        /// </summary>
        /// <param name="itemID">ID for the item REST resource to be deleted.</param>
        /// <returns><c>true</c> if successful; otherwise, <c>false</c>.</returns>
        public bool Delete(string itemID)
        {
            // Blocking variant; the reply is judged the same way as in DeleteItemCompleted.
            string response = Request(string.Format("{0}/uploads/{1}/delete", Url, itemID), null, true);
            return IsDeleteSuccessful(response);
        }

        /// <summary>
        /// Submits a Delete request.
        /// </summary>
        /// <param name="itemID">ID for the item REST resource to be deleted.</param>
        /// <param name="userToken">User defined data that is passed back unchanged in the event handler.</param>
        public void DeleteAsync(string itemID, object userToken = null)
        {
            // Completes in DeleteItemCompleted, which raises DeleteCompleted with the parsed
            // success flag or reports a failure.
            SubmitRequest(string.Format("{0}/uploads/{1}/delete", Url, itemID), null, DeleteItemCompleted, userToken, true);
        }

        /// <summary>
        /// Transport errors become TaskFailed; when CheckForServiceError returns true,
        /// DeleteCompleted is not raised.
        /// </summary>
        private void DeleteItemCompleted(object sender, WebRequest.RequestEventArgs e)
        {
            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, e.UserState));
                return;
            }
            else if (CheckForServiceError(e, e.UserState))
            {
                return;
            }

            bool success = IsDeleteSuccessful(e.Result);
            OnDeleteCompleted(new DeleteEventArgs(success, e.UserState));
        }

        /// <summary>
        /// True only for a JSON object whose success member is present, non-null and converts to
        /// true: {"success": true} gives true, while {} or {"success": null} gives false.
        /// </summary>
        private bool IsDeleteSuccessful(string json)
        {
            var serializer = new JavaScriptSerializer();
            var obj = serializer.DeserializeObject(json) as IDictionary<string, object>;
            return obj != null && obj.ContainsKey("success") && obj["success"] != null && Convert.ToBoolean(obj["success"]);
        }

        /// <summary>
        /// The user state given here is the object array built in UploadAsync and is read back as
        /// e.UserState in RegisterCompleted.
        /// </summary>
        private void RegisterAsync(string itemName, object userToken = null)
        {
            var parameters = new Dictionary<string, string>();
            parameters.Add("itemName", itemName);

            SubmitRequest(string.Format("{0}/uploads/register", Url), parameters, RegisterCompleted, userToken, true);
        }

        /// <summary>
        /// Unpacks the caller's token and stream from the user state, reports errors with the
        /// caller's token rather than the array, and after a successful registration computes the
        /// part offsets and starts UploadPartsAsync with the item id and name from the reply.
        /// </summary>
        private void RegisterCompleted(object sender, WebRequest.RequestEventArgs e)
        {
            object originalToken = e.UserState;
            Stream uploadStream = null;
            {
                // A state that is not an array of at least two items is kept whole as the token
                // with no stream, which ends in the Upload_RegisterFailed branch below unless an
                // error is reported first.
                object[] allTokens = e.UserState as object[];
                if (allTokens != null && allTokens.Length > 1)
                {
                    originalToken = allTokens[0];
                    uploadStream = allTokens[1] as Stream;
                }
            }

            if (e.Error != null)
            {
                OnTaskFailed(new TaskFailedEventArgs(e.Error, originalToken));
                return;
            }
            else if (CheckForServiceError(e, originalToken))
            {
                return;
            }

            var serializer = new DataContractJsonSerializer(typeof(UploadResult));
            var result = serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(e.Result))) as ArcGIS.Client.Tasks.UploadResult;

            // Parts are sent only if registration succeeded and the stream is known; otherwise
            // TaskFailed reports Upload_RegisterFailed.
            if (result.Success && uploadStream != null)
            {
                // Rounds up so a partial last part is counted: 5,000,000 / 2,097,152 is about
                // 2.38, giving 3 parts.
                double chunkCount = Math.Ceiling((double)uploadStream.Length / this.PartSize);
                var chunkOffsets = new Queue<long>();
                // The long cast before multiplying keeps offsets past int.MaxValue correct; part
                // index 1,024 times 2,097,152 is 2,147,483,648.
                for (int i = 0; i < chunkCount; i++)
                    chunkOffsets.Enqueue((long)i * PartSize);

                // Part numbering starts at 1, and the server's ItemName, not the caller's file
                // name, labels each part.
                UploadPartsAsync(chunkOffsets, result.Item.ItemID, 1, uploadStream, (int)chunkCount, result.Item.ItemName, (uploadResult, error) =>
                {
                    if (error != null)
                    {
                        OnTaskFailed(new TaskFailedEventArgs(error, originalToken));
                        return;
                    }

                    OnUploadCompleted(new UploadEventArgs(uploadResult, originalToken));
                },
                (bytes, total) => OnUploadProgress(new UploadProgressEventArgs(bytes, total, originalToken)),
                originalToken);
            }
            else
                OnTaskFailed(new TaskFailedEventArgs(new Exception(Properties.Resources.Upload_RegisterFailed), originalToken));

        }

        /// <summary>
        /// Asks the server to assemble the item from parts 1 through chunkCount and reports the
        /// final UploadResult; the list must match the part numbers UploadPartsAsync used.
        /// </summary>
        private void CommitAsync(string itemId, int chunkCount, string fileName, object userToken = null)
        {
            var parameters = new Dictionary<string, object>();

            StringBuilder sbParts = new StringBuilder();
            // Builds a comma-separated list with no trailing comma: chunkCount 3 gives "1,2,3" and
            // chunkCount 1 gives "1".
            for (int index = 1; index <= chunkCount; ++index)
            {
                if (index > 1)
                    sbParts.Append(",");
                sbParts.Append(index.ToString());
            }
            parameters.Add("parts", sbParts.ToString());

            isUploading = true;
            // Sent through Upload like the file requests, carrying only the parts field and the
            // file name.
            Upload(string.Format("{0}/uploads/{1}/commit", Url, itemId), fileName, parameters,
                (json, error) =>
                {
                    isUploading = false;
                    if (error != null)
                    {
                        OnTaskFailed(new TaskFailedEventArgs(error, userToken));
                        return;
                    }

                    var serializer = new DataContractJsonSerializer(typeof(UploadResult));
                    var result = serializer.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(json))) as UploadResult;
                    if (result.Success)
                    {
                        OnUploadCompleted(new UploadEventArgs(result, userToken));
                    }
                    else
                    {
                        OnTaskFailed(new TaskFailedEventArgs(new Exception(Properties.Resources.Upload_UploadFailed), userToken));
                    }
                },
                (bytes, total) => OnUploadProgress(new UploadProgressEventArgs(bytes, total, userToken))
                );
        }

        /// <summary>
        /// Backing delegate for UploadCompleted; only the accessors' compare-exchange loops assign
        /// it.
        /// </summary>
        private event EventHandler<UploadEventArgs> UploadCompletedEvent;
        /// <summary>
        /// Occurs when the uploading portion of the request completes locally (but before processing the file starts).
        /// </summary>
        public event EventHandler<UploadEventArgs> UploadCompleted
        {
            // Lock-free subscribe: combines the handler with the delegate just read and retries if
            // another thread replaced the delegate before CompareExchange could store the result.
            add
            {
                EventHandler<UploadEventArgs> original;
                EventHandler<UploadEventArgs> combined;
                do
                {
                    original = this.UploadCompletedEvent;
                    combined = (EventHandler<UploadEventArgs>)Delegate.Combine(original, value);
                } while (original != System.Threading.Interlocked.CompareExchange(ref this.UploadCompletedEvent, combined, original));
            }
            // Same retry loop for unsubscribing, so concurrent removals are not lost.
            remove
            {
                EventHandler<UploadEventArgs> original;
                EventHandler<UploadEventArgs> removed;
                do
                {
                    original = this.UploadCompletedEvent;
                    removed = (EventHandler<UploadEventArgs>)Delegate.Remove(original, value);
                } while (original != System.Threading.Interlocked.CompareExchange(ref this.UploadCompletedEvent, removed, original));
            }
        }

        /// <summary>
        /// Invoked to raise the UploadCompleted event.
        /// </summary>
        /// <param name="args">UploadEventArgs</param>
        private void OnUploadCompleted(UploadEventArgs args)
        {
            // Raises nothing when no handler is subscribed.
            if (this.UploadCompletedEvent != null)
            {
                UploadCompletedEvent(this, args);
            }
        }

        /// <summary>
        /// Backing delegate for DeleteCompleted, updated with the same compare-exchange pattern as
        /// UploadCompleted.
        /// </summary>
        private event EventHandler<DeleteEventArgs> DeleteCompletedEvent;
        /// <summary>
        /// Occurs when the task has received the deletion response from the server.
        /// </summary>
        public event EventHandler<DeleteEventArgs> DeleteCompleted
        {
            add
            {
                EventHandler<DeleteEventArgs> original;
                EventHandler<DeleteEventArgs> combined;
                do
                {
                    original = this.DeleteCompletedEvent;
                    combined = (EventHandler<DeleteEventArgs>)Delegate.Combine(original, value);
                } while (original != System.Threading.Interlocked.CompareExchange(ref this.DeleteCompletedEvent, combined, original));
            }
            remove
            {
                EventHandler<DeleteEventArgs> original;
                EventHandler<DeleteEventArgs> removed;
                do
                {
                    original = this.DeleteCompletedEvent;
                    removed = (EventHandler<DeleteEventArgs>)Delegate.Remove(original, value);
                } while (original != System.Threading.Interlocked.CompareExchange(ref this.DeleteCompletedEvent, removed, original));
            }
        }

        /// <summary>
        /// Invoked to raise the DeleteCompleted event.
        /// </summary>
        /// <param name="args">DeleteEventArgs</param>
        private void OnDeleteCompleted(DeleteEventArgs args)
        {
            if (this.DeleteCompletedEvent != null)
            {
                DeleteCompletedEvent(this, args);
            }
        }

        /// <summary>
        /// Backing delegate for UploadProgress, updated with the same compare-exchange pattern as
        /// UploadCompleted.
        /// </summary>
        private event EventHandler<UploadProgressEventArgs> UploadProgressEvent;
        /// <summary>
        /// Occurs periodically during an upload to indicate progress.
        /// </summary>
        public event EventHandler<UploadProgressEventArgs> UploadProgress
        {
            add
            {
                EventHandler<UploadProgressEventArgs> original;
                EventHandler<UploadProgressEventArgs> combined;
                do
                {
                    original = this.UploadProgressEvent;
                    combined = (EventHandler<UploadProgressEventArgs>)Delegate.Combine(original, value);
                } while (original != System.Threading.Interlocked.CompareExchange(ref this.UploadProgressEvent, combined, original));
            }
            remove
            {
                EventHandler<UploadProgressEventArgs> original;
                EventHandler<UploadProgressEventArgs> removed;
                do
                {
                    original = this.UploadProgressEvent;
                    removed = (EventHandler<UploadProgressEventArgs>)Delegate.Remove(original, value);
                } while (original != System.Threading.Interlocked.CompareExchange(ref this.UploadProgressEvent, removed, original));
            }
        }

        /// <summary>
        /// Invoked to raise the UploadProgress event.
        /// </summary>
        /// <param name="args">UploadProgressEventArgs</param>
        private void OnUploadProgress(UploadProgressEventArgs args)
        {
            if (this.UploadProgressEvent != null)
            {
                UploadProgressEvent(this, args);
            }
        }

        /// <summary>
        /// Bytes per part and the size at which UploadAsync switches to the chunked path; it is
        /// also passed to UploadRequest.
        /// </summary>
        public int PartSize 
        {
            get; set;
        }

        /// <summary>
        /// Read-only view of length bytes beginning at start in a shared base stream; positions are
        /// relative to the window, and all movement happens on the base stream itself, so every
        /// chunk over the same stream shares one position.
        /// </summary>
        private class StreamChunker : Stream
        {
            private Stream _baseStream;
            private long _start;
            private int _length;

            /// <summary>
            /// Throws ArgumentException when the base stream cannot be read.
            /// </summary>
            internal StreamChunker(Stream baseStream, long start, int length)
            {
                if (!baseStream.CanRead)
                {
                    throw new ArgumentException(Properties.Resources.FeatureLayer_AttachmentReadAccessFailed);
                }

                _baseStream = baseStream;
                _length = length;
                _start = start;
            }

            public override bool CanRead
            {
                get { return _baseStream.CanRead; }
            }

            public override long Position
            {
                // Window-relative: the base position minus start, so base position 2,097,252 in
                // the window starting at 2,097,152 reads as 100.
                get { return _baseStream.Position - _start; }
                set
                {
                    // A relative position equal to length (the window end) is allowed; anything
                    // beyond it throws.
                    if (value > _length)
                    {
                        throw new ArgumentOutOfRangeException();
                    }
                    else
                    {
                        _baseStream.Seek(value + _start, SeekOrigin.Begin);
                    }
                }
            }

            public override bool CanSeek
            {
                get { return _baseStream.CanSeek; }
            }

            public override bool CanWrite
            {
                get { return false; }
            }

            /// <summary>
            /// Only drops the reference; the base stream is not disposed, since later chunks keep
            /// reading it.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                _baseStream = null;
                base.Dispose(disposing);
            }

            /// <summary>
            /// Returns 0 once the relative position reaches the window length.
            /// </summary>
            public override int ReadByte()
            {
                if (_baseStream.Position - _start >= _length)
                {
                    return 0;
                }
                return _baseStream.ReadByte();
            }

            /// <summary>
            /// Refuses to read at or past the window end and shortens count so the read stops
            /// there: with a window of 805,696, relative position 805,000 and count 4,096, at most
            /// 696 bytes are read.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                if ((_baseStream.Position - _start + offset) >= _length)
                {
                    return 0;
                }
                if (_baseStream.Position + count - _start >= _length)
                {
                    count = (int)(_length - (_baseStream.Position - _start));
                }
                return _baseStream.Read(buffer, offset, count);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            public override void WriteByte(byte value)
            {
                throw new NotSupportedException();
            }

            public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
            {
                throw new NotSupportedException();
            }

            public override void EndWrite(IAsyncResult asyncResult)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Resolves the target to an absolute base position; if it lies past the window end,
            /// the seek is clamped to start plus length, otherwise the original offset and origin
            /// go to the base stream unchanged.
            /// </summary>
            public override long Seek(long offset, SeekOrigin origin)
            {
                long position = offset;

                if (origin == SeekOrigin.Current)
                    position += _baseStream.Position;
                else if (origin == SeekOrigin.End)
                    position = _baseStream.Length + offset;

                if ((position - _start) > _length)
                {
                    offset = _length + _start;
                    origin = SeekOrigin.Begin;
                }

                return _baseStream.Seek(offset, origin);
            }

            public override void Flush()
            {
                _baseStream.Flush();
            }

            /// <summary>
            /// Reports the window length, so consumers see the part size rather than the whole
            /// stream.
            /// </summary>
            public override long Length
            {
                get { return _length; }
            }
        }

    }
}
