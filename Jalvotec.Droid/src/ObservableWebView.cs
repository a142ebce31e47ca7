/*
 * Extends WebView with scroll reporting and a link context menu. OnScrollChanged raises
 * ScrolledToTop whenever the top offset is zero or less, and pushes a near-bottom flag into a
 * BehaviorSubject. RunJavascript uses "javascript:" URLs before KitKat and EvaluateJavascript from
 * KitKat on. Long-pressing a link adds Copy and Share items, whose listener copies the URL to the
 * clipboard or sends it in an ACTION_SEND intent.
 */
using System;
using System.Reactive.Subjects;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Jalvotec.Core;
using Java.Lang;
using System.Reactive.Linq;
using System.Reactive;

namespace Jalvotec.Droid
{
	public class ObservableWebView : WebView
	{
		readonly ISubject<bool> _scrolledToBottomSubject = new BehaviorSubject<bool>(false);
		readonly DummyValueCallback _vc = new DummyValueCallback();
		/// <summary>
		/// The BehaviorSubject gives each new subscriber the latest value at once, starting with
		/// false; DistinctUntilChanged drops repeated values.
		/// </summary>
		public System.IObservable<bool> ScrolledToBottom => _scrolledToBottomSubject.DistinctUntilChanged();
		/// <summary>
		/// Raised on every scroll event that reports a top offset of zero or less, not only on
		/// arrival at the top.
		/// </summary>
		public event Action ScrolledToTop;

		public ObservableWebView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer){}
		public ObservableWebView(Context context) : base(context){}
		public ObservableWebView(Context context, IAttributeSet attrs) : base(context, attrs){}
		public ObservableWebView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr){}
		public ObservableWebView(Context context, IAttributeSet attrs, int defStyleAttr, bool privateBrowsing) : base(context, attrs, defStyleAttr, privateBrowsing){}
		public ObservableWebView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes){}

		protected virtual void OnScrolledToTop()
		{
			var handler = ScrolledToTop;
			if (handler != null) handler();
		}

		protected override void OnScrollChanged(int l, int t, int oldl, int oldt)
		{
			base.OnScrollChanged(l, t, oldl, oldt);

			if (t <= 0)
				OnScrolledToTop();

			// Content height is scaled to pixels. For example, ContentHeight 2000 at Scale 1.5
			// gives 3000 px; with t 2080 and Height 910 the gap is 10, within 10 × 1.5 = 15, so
			// the value is true.
			var bottomY = ContentHeight * Scale - (t + Height);
			_scrolledToBottomSubject.OnNext(bottomY <= 10 * Scale);
		}

		/// <summary>
		/// Scripts run in the order given, and their results are discarded.
		/// </summary>
		public void RunJavascript(params string[] scripts)
		{
			if (Build.VERSION.SdkInt < BuildVersionCodes.Kitkat)
			{
				foreach (var script in scripts)
				{
					LoadUrl("javascript:" + script);
				}
				return;
			}

			foreach (var script in scripts)
			{
				EvaluateJavascript(script, _vc);
			}
		}


		enum LinkContextMenuItem
		{
			Copy,
			Share
		}

		protected override void OnCreateContextMenu(IContextMenu menu)
		{
			base.OnCreateContextMenu(menu);

			var result = GetHitTestResult();
			switch (result.Type)
			{
				case Android.Webkit.HitTestResult.Anchor:
				case Android.Webkit.HitTestResult.SrcAnchor:
				case Android.Webkit.HitTestResult.SrcImageAnchor:
				case Android.Webkit.HitTestResult.ImageAnchor:
					// For these hit types, Extra holds the link URL.
					var url = result.Extra;
					var listener = CreateListener(url);
					menu.SetHeaderTitle(url);
					AddItem(menu, LinkContextMenuItem.Copy, "Copy link").SetOnMenuItemClickListener(listener);
					AddItem(menu, LinkContextMenuItem.Share, "Share link").SetOnMenuItemClickListener(listener);

					break;
			}
		}

		static IMenuItem AddItem(IMenu menu, LinkContextMenuItem id, string title)
		{
			// Uses group 0 and order 0, with the enum value as the item id that the listener
			// switches on.
			return menu.Add(0, (int)id, 0, title);
		}

		IMenuItemOnMenuItemClickListener CreateListener(string url)
		{
			return new MenuItemOnMenuItemClickListener(Context, url);
		}

		class MenuItemOnMenuItemClickListener : Java.Lang.Object, IMenuItemOnMenuItemClickListener
		{
			readonly string _url;

			readonly Context _context;

			public MenuItemOnMenuItemClickListener(Context c, string url)
			{
				_context = c;
				_url = url;
			}

			public bool OnMenuItemClick(IMenuItem item)
			{
				switch ((LinkContextMenuItem)item.ItemId)
				{
					case LinkContextMenuItem.Copy:
						var clipMan = (ClipboardManager)_context.GetSystemService(Context.ClipboardService);
						clipMan.Text = _url;
						break;

					case LinkContextMenuItem.Share:
						var intent = new Intent();
						intent.SetAction(Intent.ActionSend);
						intent.PutExtra(Intent.ExtraText, _url);
						intent.SetType("text/plain");
						_context.StartActivity(intent);
						break;
				}
				// Returns true for any item, which marks the click as handled.
				return true;
			}
		}
	}
}
