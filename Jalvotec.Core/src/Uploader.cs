/*
 * Sends a chat's file as a multipart request whose body is copied from the given stream in chunks,
 * and publishes each status change through one observable. Upload registers a cancellation source
 * for the chat and emits InProgress at 0. It then emits fractions as Write copies bytes, and
 * finally Completed, Error or Canceled. CancelUploads triggers the registered source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Subjects;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Jalvotec.Core
{
    /// <summary>
    /// Uploads a file into a chat's room as a streamed multipart POST. Progress is the share of
    /// bytes written; the last status is Completed with the file's URL, Error or Canceled.
    /// </summary>
    internal class Uploader
    {
        private const int BufferSize = 8192;
        private readonly Session _session;
        private readonly IRestRequestFactory _requestFactory;
        private readonly IRestClient _restClient;
        private readonly IRestSharp _restSharp;
        private readonly ISubject<UploadStatusArgs> _uploadStatusChanged = new Subject<UploadStatusArgs>();
        /// <summary>
        /// Keyed by chat: a second upload to the same chat replaces the stored source, so
        /// CancelUploads reaches only the newest one.
        /// </summary>
        private readonly Dictionary<Chat, CancellationTokenSource> _uploads = new Dictionary<Chat, CancellationTokenSource>();

        internal Uploader(Session session, IRestRequestFactory requestFactory, IRestClient restClient, IRestSharp restSharp)
        {
            _session = session;
            _requestFactory = requestFactory;
            _restClient = restClient;
            _restSharp = restSharp;
        }

        public IObservable<UploadStatusArgs> UploadStatusChanged => _uploadStatusChanged;

        public async void Upload(Chat context, string fileName, Stream content, long length, string contentType)
        {
            var cts = new CancellationTokenSource();
            lock (_uploads) _uploads[context] = cts;
            var request = _requestFactory.Create("rooms/{room_id}/files", Method.POST)
                .AddParameter("room_id", context.RawId, ParameterType.UrlSegment)
                .AddFile("file", stream => Write(context, content, stream, length, cts.Token), fileName, contentType);
            // The body is produced by a callback, so the caller's length is set on the file just
            // added, which is the last one in Files.
            request.Files.Last().ContentLength = length;
            _uploadStatusChanged.OnNext(new UploadStatusArgs(context, UploadStatus.InProgress, 0));
            UploadStatusArgs result;
            try
            {
                var response = await _restClient.ExecuteRequestAsyncWithTimeout<JObject>(request, cts);
                var url = response.Data?.Value<string>("url");
                // Success needs both a 200 status and a "url" string in the JSON body. Any other
                // reply, including a 200 without a url, is Error with progress 0.
                result = response.StatusCode == HttpStatusCode.OK && url != null
                    ? new UploadStatusArgs(context, UploadStatus.Completed, 1, url)
                    : new UploadStatusArgs(context, UploadStatus.Error, 0);
            }
            catch (Exception)
            {
                // A throw counts as Canceled only when this upload's source was cancelled;
                // otherwise it is Error.
                result = new UploadStatusArgs(context, cts.IsCancellationRequested ? UploadStatus.Canceled : UploadStatus.Error, 0);
            }
            lock (_uploads) _uploads.Remove(context);
            // Cancellation overrides the computed result, so an upload cancelled after its
            // response arrived still reports Canceled.
            _uploadStatusChanged.OnNext(cts.IsCancellationRequested ? new UploadStatusArgs(context, UploadStatus.Canceled, 0) : result);
        }

        private void Write(Chat context, Stream content, Stream target, long length, CancellationToken token)
        {
            var buffer = new byte[BufferSize];
            long written = 0;
            int read;
            while ((read = content.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Checked after each read and before the write, so a cancel stops the copy at the
                // next chunk by throwing out of the body callback.
                token.ThrowIfCancellationRequested();
                target.Write(buffer, 0, read);
                written += read;
                // Progress is bytes written divided by length. With length 20000 and reads of
                // 8192, 8192 and 3616, it goes 0.4096, 0.8192 and then 1.0. A length of 0 or less
                // reports 0.
                _uploadStatusChanged.OnNext(new UploadStatusArgs(context, UploadStatus.InProgress, length > 0 ? (double)written / length : 0));
            }
        }

        public void CancelUploads(Chat context)
        {
            lock (_uploads)
            {
                CancellationTokenSource cts;
                if (!_uploads.TryGetValue(context, out cts)) return;
                // The request's abort may throw once the body is being sent; the write stops at
                // its next chunk either way, and the upload ends as Canceled.
                try
                {
                    cts.Cancel();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex);
                }
            }
        }
    }
}
