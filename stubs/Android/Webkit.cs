// Plain stand-in for the Android framework (Mono.Android): Android.Webkit, so the app compiles and
// runs on machines without Android. A WebView runs no JavaScript: it keeps the page URL and every
// script the app sends (AndroidHost.ScriptsOf), and the host plays the page's navigations
// (AndroidHost.Navigate), which reach the app's WebViewClient as they would on a phone.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace Android.Webkit
{
	public enum HitTestResult { Unknown = 0, Anchor = 1, Phone = 2, Geo = 3, Email = 4, Image = 5, ImageAnchor = 6, SrcAnchor = 7, SrcImageAnchor = 8, EditText = 9 }

	public interface IValueCallback : IJavaObject
	{
		void OnReceiveValue(Java.Lang.Object value);
	}

	public class JsResult : Java.Lang.Object
	{
		internal JsResult() { }
		/// <summary>
		/// Confirm does nothing in this stub, and Cancel does not either; on Android they close the
		/// page's JavaScript dialog with a positive or a negative answer.
		/// </summary>
		public void Confirm() { }
		public void Cancel() { }
	}

	public class WebSettings : Java.Lang.Object
	{
		internal WebSettings() { }
		public bool JavaScriptEnabled { get; set; }
		public bool AllowFileAccess { get; set; } = true;
		public bool AllowFileAccessFromFileURLs { get; set; }
		public bool AllowUniversalAccessFromFileURLs { get; set; }
		public bool DomStorageEnabled { get; set; }
	}

	public class WebViewClient : Java.Lang.Object
	{
		public WebViewClient() { }
		public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
		public virtual void OnPageStarted(WebView view, string url, Android.Graphics.Bitmap favicon) { }
		public virtual void OnPageFinished(WebView view, string url) { }
	}

	public class WebChromeClient : Java.Lang.Object
	{
		public WebChromeClient() { }
		public virtual bool OnJsAlert(WebView view, string url, string message, JsResult result) => false;
	}

	public class MimeTypeMap : Java.Lang.Object
	{
		/// <summary>
		/// A short fixed table; Android's MimeTypeMap knows many more extensions, so an extension
		/// missing here gives null where a phone may return a type.
		/// </summary>
		static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["png"] = "image/png", ["gif"] = "image/gif", ["bmp"] = "image/bmp",
			["webp"] = "image/webp", ["txt"] = "text/plain", ["html"] = "text/html", ["htm"] = "text/html", ["pdf"] = "application/pdf",
			["zip"] = "application/zip", ["mp3"] = "audio/mpeg", ["mp4"] = "video/mp4", ["json"] = "application/json",
			["doc"] = "application/msword", ["xls"] = "application/vnd.ms-excel", ["csv"] = "text/csv", ["xml"] = "text/xml",
		};

		MimeTypeMap() { }
		public static MimeTypeMap Singleton { get; } = new MimeTypeMap();

		public string GetMimeTypeFromExtension(string extension)
			=> extension != null && Types.TryGetValue(extension, out var t) ? t : null;

		public string GetExtensionFromMimeType(string mimeType)
		{
			if (mimeType == "image/jpeg") return "jpg";
			foreach (var kv in Types) if (string.Equals(kv.Value, mimeType, StringComparison.OrdinalIgnoreCase)) return kv.Key;
			return null;
		}
	}

	public class WebView : ViewGroup
	{
		public class HitTestResult : Java.Lang.Object
		{
			public const Android.Webkit.HitTestResult AnchorType = Android.Webkit.HitTestResult.Anchor;
			public const Android.Webkit.HitTestResult ImageAnchorType = Android.Webkit.HitTestResult.ImageAnchor;
			public const Android.Webkit.HitTestResult SrcAnchorType = Android.Webkit.HitTestResult.SrcAnchor;
			public const Android.Webkit.HitTestResult SrcImageAnchorType = Android.Webkit.HitTestResult.SrcImageAnchor;

			internal HitTestResult(Android.Webkit.HitTestResult type, string extra) { Type = type; Extra = extra; }
			public Android.Webkit.HitTestResult Type { get; }
			public string Extra { get; }
		}

		internal readonly List<string> Scripts = new List<string>();
		internal readonly Dictionary<string, Java.Lang.Object> JavascriptInterfaces = new Dictionary<string, Java.Lang.Object>();
		internal WebViewClient Client;
		internal WebChromeClient ChromeClient;
		internal HitTestResult HitTest = new HitTestResult(Android.Webkit.HitTestResult.Unknown, null);
		internal int ContentHeightValue;

		public WebView(Context context) : base(context) { }
		public WebView(Context context, IAttributeSet attrs) : base(context, attrs) { }
		public WebView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
		public WebView(Context context, IAttributeSet attrs, int defStyleAttr, bool privateBrowsing) : base(context, attrs, defStyleAttr) { }
		public WebView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes) { }
		protected WebView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

		public WebSettings Settings { get; } = new WebSettings();
		public string Url { get; private set; }
		/// <summary>
		/// Always 1 in this stub; Android reports the page's current zoom factor.
		/// </summary>
		public float Scale => 1f;
		public int ContentHeight => ContentHeightValue;

		public void SetWebViewClient(WebViewClient client) => Client = client;
		public void SetWebChromeClient(WebChromeClient client) => ChromeClient = client;
		public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName) => JavascriptInterfaces[interfaceName] = obj;

		// A "javascript:" URL is kept as a script; any other URL becomes the page, and its load
		// finishes on the UI queue (OnPageFinished, then the ready signal for asset pages).
		public void LoadUrl(string url)
		{
			if (url != null && url.StartsWith("javascript:", StringComparison.Ordinal))
			{
				AddScript(url.Substring("javascript:".Length));
				return;
			}
			Url = url;
			Scripts.Clear();
			AndroidHost.PageLoaded(this, url);
		}

		// Keeps the script; the callback receives null, since no script runs.
		public void EvaluateJavascript(string script, IValueCallback resultCallback)
		{
			AddScript(script);
			if (resultCallback != null) AndroidHost.UiHandler.Post(() => resultCallback.OnReceiveValue(null));
		}

		void AddScript(string script)
		{
			Scripts.Add(script);
			if (Scripts.Count > AndroidHost.MaxScriptsKept) Scripts.RemoveAt(0);
		}

		public HitTestResult GetHitTestResult() => HitTest;

		public void Reload() { if (Url != null) LoadUrl(Url); }
		/// <summary>
		/// StopLoading and Destroy do nothing in this stub, and CanGoBack is always false because
		/// no back history is kept; Android keeps a history and returns true once the view has
		/// navigated away from its first page.
		/// </summary>
		public void StopLoading() { }
		public bool CanGoBack() => false;
		public void Destroy() { }

		internal override void ContentSize(out int width, out int height) { width = 0; height = ContentHeightValue; }
	}
}
