/*
 * Provides the shared activity base and two helpers used with it. BaseActivity ties lifecycle
 * callbacks to its state: fragment work goes into an ActionQueue whose IsDeferring flag is set in
 * OnPause and cleared in OnResumeFragments. Registered disposables are released at pause or at
 * destroy, depending on the list they were added to. OnPostCreate hooks a layout listener on the
 * content view that updates KeyboardVisible. FontsRepository maps font keys to asset files and
 * builds typefaces from them. RoomWebViewClient turns "console:" URLs into in-page signals and
 * hands every other URL to an external activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Support.V4.App;
using Android.Content.PM;
using Android.Support.V4.Content;
using Jalvotec.Core;
using Android.Runtime;

namespace Jalvotec.Droid
{
	public abstract class BaseActivity : FragmentActivity
	{
		/// <summary>
		/// False until the first OnResumeFragments; set true in OnPause and false again on the next
		/// OnResumeFragments.
		/// </summary>
		public bool IsPaused { get; private set; }
		/// <summary>
		/// False from OnCreate; set true only after base.OnDestroy has returned.
		/// </summary>
		public bool IsDestroyedSafe { get; private set; }

		protected IAnalyticsService AnalyticsService;
		View _activityRootView;
		/// <summary>
		/// Holds every action passed to RunWhenFragmentsAreResumed; OnPause and OnResumeFragments
		/// toggle its IsDeferring flag.
		/// </summary>
		readonly ActionQueue _fragmentActions = new ActionQueue();
		/// <summary>
		/// Starts false and is recomputed on each global layout of the content view by
		/// HandleGlobalLayout.
		/// </summary>
		public readonly Observable<bool> KeyboardVisible = new Observable<bool>(false);

		readonly List<IDisposable> _pauseDisposables = new List<IDisposable>();
		readonly List<IDisposable> _destroyDisposables = new List<IDisposable>();

		/// <summary>
		/// Registered objects are disposed at the next OnPause and the list is then emptied, so
		/// anything registered during OnResume must be registered again on every resume.
		/// </summary>
		protected void KeepUntilPause(IDisposable obj)
		{
			_pauseDisposables.Add(obj);
		}

		/// <summary>
		/// Disposed once in OnDestroy, after base.OnDestroy has run.
		/// </summary>
		protected void KeepUntilDestroy(IDisposable obj)
		{
			_destroyDisposables.Add(obj);
		}

		/// <summary>
		/// Queued rather than run directly, so it follows the same pause and resume deferral as
		/// other fragment work.
		/// </summary>
		public void ShowProgressDialog(bool cancelable = false, bool indeterminate = true)
		{
			RunWhenFragmentsAreResumed(() => ProgressFragment.Show(this, cancelable, indeterminate));
		}

		/// <summary>
		/// Runs immediately rather than through the queue, so a Show or Hide still waiting in the
		/// queue is not reflected yet.
		/// </summary>
		public ProgressFragment GetProgressFragment()
		{
			return ProgressFragment.Get(this);
		}

		public void HideProgressDialog()
		{
			RunWhenFragmentsAreResumed (() => ProgressFragment.Hide (this));
		}

		protected void RunWhenFragmentsAreResumed(Action a)
		{
			_fragmentActions.Add(a);
		}

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			// OnPostCreate logs through this service, so it must be assigned here before
			// OnPostCreate runs.
			AnalyticsService = JalvotecApp.Instance.AnalyticsService;
			IsDestroyedSafe = false;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
			IsDestroyedSafe = true;

			DisposeAll(_destroyDisposables);
		}

		/// <summary>
		/// Disposes in registration order and then clears the list, so a second call does nothing;
		/// if a Dispose throws, the remaining items are not disposed and the list is not cleared.
		/// </summary>
		static void DisposeAll(IList<IDisposable> list)
		{
			foreach (var d in list)
			{
				d.Dispose();
			}
			list.Clear();
		}

		protected override void OnResumeFragments()
		{
			base.OnResumeFragments();
			// Cleared after base.OnResumeFragments, so queued actions see fragments that are
			// already resumed.
			_fragmentActions.IsDeferring = false;
			IsPaused = false;
		}

		protected override void OnPause()
		{
			// The flag is set before the disposables are released and before base.OnPause runs.
			_fragmentActions.IsDeferring = true;
			IsPaused = true;

			DisposeAll(_pauseDisposables);
			base.OnPause();
		}

		protected override void OnStart()
		{
			base.OnStart();

			JalvotecApp.Instance.ActivityStarted(this);
		}

		protected override void OnStop()
		{
			// The app is notified before base.OnStop, mirroring OnStart, which notifies after
			// base.OnStart.
			JalvotecApp.Instance.ActivityStopped(this);

			base.OnStop();
		}

		public override void SetContentView(int layoutResID)
		{
			base.SetContentView(layoutResID);
			// Only this int overload applies tag-based typefaces; content set through other
			// overloads does not get them.
			this.Window.DecorView.SetAllTypefacesFromTags();
		}

		protected override void OnPostCreate(Bundle savedInstanceState)
		{
			base.OnPostCreate(savedInstanceState);
			// The content view is looked up here, after creation, because HandleGlobalLayout and
			// HideKeyboard both read _activityRootView.
			_activityRootView = Window.DecorView.FindViewById(Android.Resource.Id.Content);
			_activityRootView.ViewTreeObserver.GlobalLayout += HandleGlobalLayout;

			// The event name is "created" plus the concrete class name, for example
			// "createdChatActivity".
			AnalyticsService.LogEvent("created" + GetType().Name);
		}

		void HandleGlobalLayout(object sender, EventArgs e)
		{
			// For example, content 1200 px tall on a 1920 px display gives a ratio of 0.625, which
			// is below 0.7, so the keyboard counts as visible; 1800 px gives 0.9375, which counts
			// as hidden.
			var contentHeight = _activityRootView.Height;
			var displayHeight = WindowManager.DefaultDisplay.Height;
			var heightRatio = (double)contentHeight / displayHeight;
			KeyboardVisible.Value = heightRatio < 0.7;
		}

		public void HideKeyboard()
		{
			var imm = (Android.Views.InputMethods.InputMethodManager)GetSystemService(Android.Content.Context.InputMethodService);
			// Uses the content view's window token, so this works only after OnPostCreate has set
			// _activityRootView.
			imm.HideSoftInputFromWindow(_activityRootView.WindowToken, 0);
		}

		protected void LogDebug(object message)
		{
			Log.Debug(GetType().Name, message.ToString());
		}

		/// <summary>
		/// Makes the view square at size pixels; a view without layout parameters is left
		/// unchanged.
		/// </summary>
		static void SetSize(View view, int size)
		{
			ViewGroup.LayoutParams lp = view.LayoutParameters;
			if (lp == null) return;
			lp.Height = lp.Width = size;
			view.LayoutParameters = lp;
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			switch (item.ItemId)
			{
				// The action bar's Home/Up item closes this activity instead of navigating
				// elsewhere.
				case Android.Resource.Id.Home:
					Finish();
					return true;
			}

			return base.OnOptionsItemSelected(item);
		}

		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			var result = base.OnCreateOptionsMenu (menu);

			// Only on exactly API level 16 the fix-up is posted to the app handler, so it runs
			// after this callback has returned.
			if (Build.VERSION.SdkInt == BuildVersionCodes.JellyBean)
			{
				JalvotecApp.Handler.Post(() => OptionsMenuCreated(menu));
			}

			return result;
		}

		/// <summary>
		/// Finds the platform action bar container by resource name and re-lays out its internal
		/// menu item views. It then sizes every non-null action view to a square matching the
		/// container's height.
		/// </summary>
		void OptionsMenuCreated(IMenu menu)
		{
			var container = Window.DecorView.FindViewById(Resources.GetIdentifier("action_bar_container", "id", "android"));
			var views = container.AllChildViews().Where(v => v.Class.Name == "com.android.internal.view.menu.ActionMenuItemView");
			foreach (var view in views)
			{
				view.RequestLayout();
			}

			var items = menu
				.GetAllItems()
				.Select(i => i.ActionView)
				.NotNull();

			var size = container.Height;
			foreach (var item in items)
			{
				SetSize(item, size);
			}
		}
	}

	/// <summary>
	/// Maps the Fonts keys to asset file names; Typefaces is keyed by file name and filled through
	/// GetOrElseUpdate with CreateTypeface.
	/// </summary>
	public static class FontsRepository
	{
		static readonly IDictionary<string, string> FontNames;

		static readonly IDictionary<string, Typeface> Typefaces;

		static FontsRepository()
		{
			var dictionary = new Dictionary<string, string>();
			dictionary.Add(Fonts.JalvotecSymbol, "Jalvotec-Font.ttf");
			dictionary.Add(Fonts.SourceSansProRegular, "SourceSansPro-Regular.ttf");
			dictionary.Add(Fonts.SourceSansProLight, "SourceSansPro-Light.ttf");
			dictionary.Add(Fonts.SourceSansProSemibold, "SourceSansPro-Semibold.ttf");
			dictionary.Add(Fonts.SourceSansProBoldItalic, "SourceSansPro-BoldIt.ttf");
			dictionary.Add(Fonts.SourceSansProItalic, "SourceSansPro-It.ttf");
			FontNames = dictionary;
			Typefaces = new Dictionary<string, Typeface>();
		}

		public static class Fonts
		{
			public const string SourceSansProRegular = "SourceSansProRegular";
			public const string SourceSansProLight = "SourceSansProLight";
			public const string SourceSansProSemibold = "SourceSansProSemibold";
			public const string SourceSansProBoldItalic = "SourceSansProBoldItalic";
			public const string SourceSansProItalic = "SourceSansProItalic";
			public const string JalvotecSymbol = "JalvotecSymbol";
		}

		public static Typeface GetFont(string name)
		{
			// A name that is not one of the Fonts keys makes the dictionary indexer throw
			// KeyNotFoundException.
			var fontFileName = FontNames[name];
			return Typefaces.GetOrElseUpdate(fontFileName, () => CreateTypeface(fontFileName));
		}

		public static CustomTypefaceSpan GetSpan(string name)
		{
			var font = GetFont(name);
			return new CustomTypefaceSpan(font);
		}

		public static Java.Lang.ICharSequence GetFormattedString(string fontName, string text)
		{
			var span = GetSpan(fontName);
			var ss = new SpannableString(text);
			// The span covers the whole text, and InclusiveInclusive makes text inserted at either
			// end take the font as well.
			ss.SetSpan(span, 0, ss.Length(), SpanTypes.InclusiveInclusive);
			return ss;
		}

		static Typeface CreateTypeface(string fontFileName)
		{
			return Typeface.CreateFromAsset(Android.App.Application.Context.Assets, "res/web/fonts/" + fontFileName);
		}
	}

	#region NonUI

	/// <summary>
	/// Discards the script result; ObservableWebView passes it to EvaluateJavascript.
	/// </summary>
	class DummyValueCallback : Java.Lang.Object, Android.Webkit.IValueCallback
	{
		public void OnReceiveValue(Java.Lang.Object obj)
		{
		}
	}

	class RoomWebViewClient : Android.Webkit.WebViewClient
	{
		readonly List<Action> _readyListeners = new List<Action>();
		readonly Context _context;

		public RoomWebViewClient(Context context)
		{
			_context = context;
		}

		/// <summary>
		/// Always returns true, so the WebView itself never navigates. "console:_loaded" runs the
		/// ready listeners once and clears them. Other "console:" messages are swallowed, and any
		/// other URL is sent to an external ACTION_VIEW activity.
		/// </summary>
		public override bool ShouldOverrideUrlLoading (Android.Webkit.WebView view, string url)
		{
			var prefix = "console:";
			if (url.StartsWith (prefix, StringComparison.Ordinal)) {
				var consoleMessage = url.Substring (prefix.Length);
				if (consoleMessage == "_loaded") {
					foreach (var listener in _readyListeners) {
						listener.Invoke ();
					}
					_readyListeners.Clear ();
				}
				return true;
			}
			var intent = new Intent (Intent.ActionView, Android.Net.Uri.Parse (url));
			// The NewTask flag is added because _context may not be an activity.
			intent.AddFlags (ActivityFlags.NewTask);

			// Checks that some activity resolves the intent first; otherwise a toast is shown
			// instead.
			if (HasActivityForIntent(intent))
			{
				_context.StartActivity (intent);	
			}
			else
			{
				JalvotecApp.ShowToast("Unknown URL type", false);
			}

			return true;
		}

		bool HasActivityForIntent(Intent intent)
		{
			var pm = _context.PackageManager;
			var infos = pm.QueryIntentActivities(intent, 0);
			return infos.Count > 0;
		}

		/// <summary>
		/// A listener added after "_loaded" has already arrived is not run until another "_loaded"
		/// message arrives.
		/// </summary>
		public void RunWhenReady (Action onReady)
		{
			_readyListeners.Add (onReady);
		}
	}

	#endregion
}
