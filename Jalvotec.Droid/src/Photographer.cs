/*
 * Asks the camera app to save a photo to a new file on external storage, and raises PhotoReady
 * with that file once the result comes back successful. TakePhoto chooses the file and starts the
 * capture. The hosting fragment must forward its OnActivityResult calls here, and only request
 * code 1001 is claimed. SaveState and RestoreState pass the file field to the state bundle so it
 * can outlast activity recreation.
 */
using System;
using Android.OS;
using Android.Support.V4.App;
using Android.Content;
using Android.Net;
using Android.Provider;
using Java.IO;
using Android.Util;

namespace Jalvotec.Droid
{
	public class Photographer
	{
		const int RequestCode = 1001;
		File _cameraImageFile;
		Fragment _hostingFragment;

		public Photographer (Fragment hostingFragment)
		{
			_hostingFragment = hostingFragment;
		}

		public event Action<Java.IO.File> PhotoReady;
		
		protected virtual void OnPhotoReady (Java.IO.File obj)
		{
			var handler = PhotoReady;
			if (handler != null) {
				handler (obj);
			}
		}
		
		public void SaveState(Bundle outState)
		{
			outState.SaveMember(this, photo => photo._cameraImageFile);
		}

		public void RestoreState(Bundle savedState)
		{
			savedState.RestoreMember(this, photo => photo._cameraImageFile);
		}

		void GrabPhotoAndUpload ()
		{
			// Content observers are told that the file at this URI changed before listeners
			// receive it.
			_hostingFragment.Activity.ContentResolver.NotifyChange (Android.Net.Uri.FromFile (_cameraImageFile), null);
			OnPhotoReady (_cameraImageFile);
		}

		public void TakePhoto()
		{
			try {
				_cameraImageFile = CreateTemporaryFile ("picture", ".jpg");
				// CreateTempFile only reserves a unique name. The empty file is deleted again, and
				// just its path is given to the camera.
				_cameraImageFile.Delete ();

				var intent = new Intent (MediaStore.ActionImageCapture);
				intent.PutExtra (MediaStore.ExtraOutput, Android.Net.Uri.FromFile (_cameraImageFile));

				_hostingFragment.StartActivityForResult (intent, RequestCode);
			} catch (Exception) {
				JalvotecApp.ShowToast("Can't take photo — please, check SD card.", isLong: false);
			}
		}

		static File CreateTemporaryFile (string part, string ext)
		{
			var tempDir = Android.OS.Environment.ExternalStorageDirectory;
			tempDir = new File (tempDir.AbsolutePath + "/Jalvotec Photos/");
			if (!tempDir.Exists ()) {
				tempDir.Mkdirs ();
			}
			return File.CreateTempFile (part, ext, tempDir);
		}

		public bool OnActivityResult(int requestCode, int resultCode, Intent data)
		{
			if (requestCode != RequestCode)
				return false;

			if (resultCode == (int)Android.App.Result.Ok) {
				GrabPhotoAndUpload ();
			}
			return true;
		}
	}
}
