/*
 * Starts uploads into a Chat, from a picked content URI or from a local file, and relays the
 * chat's upload status back as events. Both entry points work out a length, a file name and a MIME
 * type, open a stream, and pass them through UploadFileImpl to Chat.Upload, which then raises
 * UploadStarted. Status updates arrive on the UI thread through the subscription made in the
 * constructor. An in-progress status raises UploadProgressChanged. Any other status raises
 * UploadFinished with the URL, or with null on error. Destroy, which the finalizer also calls,
 * drops that subscription.
 */
using System;
using Android.Net;
using System.Collections.Generic;
using Android.Provider;
using Android.Database;
using System.Linq;
using System.IO;
using Android.Content;
using Android.Support.V4.App;
using Android.Util;
using Java.IO;
using Android.Webkit;
using Jalvotec.Core;

namespace Jalvotec.Droid
{
	public class FileUploader
	{
		static readonly string LogTag = typeof(FileUploader).Name;

		const string DefaultMime = "application/octet-stream";
		/// <summary>
		/// These are column names read from the content provider's cursor row, and only these three
		/// are kept.
		/// </summary>
		const string MimeTypeUriKey = "mime_type";
		const string DisplayNameUriKey = "_display_name";
		const string FullPathUriKey = "_data";

		Fragment _hostingFragment;
		ContentResolver _contentResolver;
		Chat _chat;
		readonly IDisposable _uploadSubscription;

		public FileUploader(Fragment hostingFragment, Chat chat)
		{
			_chat = chat;
			_hostingFragment = hostingFragment;
			_contentResolver = _hostingFragment.Activity.ContentResolver;

			_uploadSubscription = _chat.UploadStatusChanged.SubscribeOnUIThread(HandleUploadStatusChanged);
		}

		public event Action UploadStarted;

		public event Action<string> UploadFinished;
		
		public event Action<double> UploadProgressChanged;
		
		protected virtual void OnUploadStarted ()
		{
			var handler = UploadStarted;
			if (handler != null) {
				handler ();
			}
		}
		
		protected virtual void OnUploadFinished (string url)
		{
			var handler = UploadFinished;
			if (handler != null) {
				handler (url);
			}
		}
		
		protected virtual void HandleUploadProgressUpdated(double progress)
		{
			var handler = UploadProgressChanged;
			if (handler != null) {
				handler(progress);
			}
		}

		public void Destroy()
		{
			_uploadSubscription.Unsubscribe ();
		}

		void HandleUploadStatusChanged (UploadStatusArgs s)
		{
			if (s.Status == UploadStatus.InProgress) {
				HandleUploadProgressUpdated(s.Progress);
			}
			else {
				// Any status other than InProgress ends the upload; the URL is only passed on when
				// it is not an error.
				UploadComplete(s.Url, s.Status == UploadStatus.Error);
			}
		}

		/// <summary>
		/// The finalizer also unsubscribes, so an instance whose Destroy was never called still
		/// releases the subscription when it is collected.
		/// </summary>
		~FileUploader()
		{
			Destroy();
		}

		public void UploadFile(Android.Net.Uri uri)
		{
			try {
				// The size comes from a file descriptor opened apart from the data stream. A
				// missing file throws FileNotFoundException from either call, and the handler
				// below reports it as a finished upload with a null URL.
				var length = GetUriLength (uri);
				var dataStream = _contentResolver.OpenInputStream (uri);

				// These are the fallback name and type, kept when the file info lookup throws.
				var fileName = "image.png";
				var mime = DefaultMime;
				try {
					var fileInfo = GetFileInfoFromURI (uri);
					fileName = fileInfo.NameWithExtension;
					mime = fileInfo.MimeType;
				} catch (Exception ex) {
					Log.Error (LogTag, "Can't get file name: " + ex);
				}
				UploadFileImpl (dataStream, length, fileName, mime);
			} catch (Java.IO.FileNotFoundException) {
				JalvotecApp.ShowToast ("File not found! If you are using Gallery to pick file, check if it was deleted.", true);
				OnUploadFinished (null);
			}
		}

		public void UploadRealFile (Java.IO.File file)
		{
			var length = file.Length ();
			var fileName = file.Name;
			// TrimStart drops the leading dot, e.g. "a.jpg" gives "jpg". A name with no extension
			// gives an empty string, which has no type, so the default one is used.
			var extension = Path.GetExtension (fileName).TrimStart ('.');
			var mime = MimeTypeMap.Singleton.GetMimeTypeFromExtension (extension) ?? DefaultMime;
			// Opened last, so nothing can throw between opening and handing it to the chat.
			var dataStream = System.IO.File.OpenRead (file.AbsolutePath);
			UploadFileImpl (dataStream, length, fileName, mime);
		}

		void UploadFileImpl (Stream dataStream, long length, string fileName, string mime)
		{
			_chat.Upload (fileName, dataStream, length, mime);
			OnUploadStarted ();
		}

		public void CancelUpload()
		{
			_chat.CancelUpload ();
		}

		long GetUriLength(Android.Net.Uri uri)
		{
			using (var assetFileDescriptor = _hostingFragment.Activity.ContentResolver.OpenFileDescriptor(uri, "r")) {
				return assetFileDescriptor.StatSize;
			}
		}

		FileInfo GetFileInfoFromURI (Android.Net.Uri contentUri)
		{
			try {
				// In some cases file path is available, so we will take this path (with extension).
				var path = contentUri.Path;
				// First the URI path is tried as a real file, taking name and type from its
				// extension. For example, ".../IMG_1.jpg" gives "IMG_1.jpg" and the type mapped
				// from "jpg". A failure here is only logged, and the cursor route below is used.
				if (!string.IsNullOrWhiteSpace (path) && System.IO.File.Exists (path)) {
					var fullPathFileName = Path.GetFileName (path);
					var fullPathFileMime = MimeTypeMap.Singleton.GetMimeTypeFromExtension (Path.GetExtension (fullPathFileName).TrimStart ('.'));
					return new FileInfo (fullPathFileName, fullPathFileMime);
				}
			}
			catch (Exception ex) {
				Log.Debug (LogTag, ex.ToString ());
			}

			var rowValues = GetRowValuesFromUri (contentUri);
			// The indexer throws if the row has no mime_type column, and UploadFile catches that
			// and keeps its defaults.
			var mimeType = rowValues [MimeTypeUriKey];

			string fileName;
			if (rowValues.TryGetValue(FullPathUriKey, out fileName) && !string.IsNullOrWhiteSpace (fileName)) {
				// Cursor says that there is full path to file, so we will take name from it.
				fileName = Path.GetFileName(fileName);
				return new FileInfo(fileName, mimeType);
			}

			// DisplayName is the best solution here.
			fileName = rowValues [DisplayNameUriKey];
			var exts = new[] { MimeTypeMap.Singleton.GetExtensionFromMimeType (mimeType) };

			// When the mapped extension is "jpeg" in any case, "jpg" is also accepted and becomes
			// the one appended. So "photo.jpg" stays as it is, while "photo" becomes "photo.jpg".
			if ("jpeg".Equals (exts [0]?.ToLowerInvariant ())) {
				exts = new[] { "jpg", "jpeg" };
			}

			// A type with no known extension keeps the display name as it is.
			if (exts [0] != null && !MatchesExtension(fileName, exts)) {
				fileName += "." + exts [0];
			}
			return new FileInfo(fileName, mimeType);
		}

		static bool MatchesExtension(string filename, IEnumerable<string> extensions)
		{
			// The suffix test includes the dot and ignores case, so "a.PNG" matches "png" but
			// "apng" does not.
			return extensions.Any (ext => filename.EndsWith ("." + ext, StringComparison.InvariantCultureIgnoreCase));
		}

		IDictionary<string, string> GetRowValuesFromUri (Android.Net.Uri contentUri)
		{
			using (var c = _contentResolver.Query (contentUri, null, null, null, null)) {
				// A query with no rows throws, and UploadFile catches this as a failed name
				// lookup.
				if (!c.MoveToFirst ()) {
					throw new Exception ("cursor is empty");
				}
				return GetRowValuesFromCursor (c);
			}
		}

		static readonly string[] KnownFileUriKeys = new[] {
			MimeTypeUriKey,
			DisplayNameUriKey,
			FullPathUriKey
		};

		static IDictionary<string, string> GetRowValuesFromCursor (ICursor c)
		{
			var colCount = c.ColumnCount;
			var dict = new Dictionary<string, string> (colCount);
			for (int i = 0; i < colCount; i++) {
				var name = c.GetColumnName (i);
				// Unknown columns are skipped, so the dictionary holds at most the three known
				// keys. A column name seen twice would make Add throw.
				if (!KnownFileUriKeys.Contains(name)) {
					// We are not interested in it.
					continue;
				}
				var val = c.GetString (i);
				dict.Add(name, val);
			}
			return dict;
		}

		void UploadComplete(string url, bool isError)
		{
			// On error a short toast is shown and listeners get a null URL, the same signal
			// UploadFile gives for a missing file.
			if (isError) {
				JalvotecApp.ShowToast("An error occured while uploading. Please, try again.", isLong: false);
				OnUploadFinished (null);
			} else {
				OnUploadFinished (url);
			}
		}
	}
}
