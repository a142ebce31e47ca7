/*
 * Shows JavaScript alert messages from a WebView as toasts instead of dialogs.
 */
using Android.Webkit;

namespace Jalvotec.Droid
{
	public class RoomWebChromeClient : WebChromeClient
	{
		public RoomWebChromeClient ()
		{
		}

		public override bool OnJsAlert (WebView view, string url, string message, JsResult result)
		{
			JalvotecApp.ShowToast (message, false);
			return true;
		}
	}
}
