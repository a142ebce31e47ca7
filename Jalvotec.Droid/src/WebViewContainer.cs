/*
 * A frame layout that owns a web view showing a bundled local HTML page plus a progress bar, and
 * runs scripts against the page's window.model object. The page starts loading as soon as the view
 * is constructed. Actions passed to RunWithInitializedWebView, and so every RunJavascript call,
 * are queued until the page-load callback marks the view Ready, then run in queue order. The
 * container also forwards the web view's scroll-to-top event, exposes its scroll-to-bottom stream,
 * and builds the empty-chat script from serialized EmptyChatInfo.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.Webkit;
using Jalvotec.Core;
using Android.Graphics.Drawables;

namespace Jalvotec.Droid
{
    public class WebViewContainer : FrameLayout
    {
        private static class WebViewMessages
        {
            public const string Loaded = "_loaded";
        }

        /// <summary>
        /// Initializing is the default value, so a new container queues actions until the page
        /// loads.
        /// </summary>
        public enum WebViewState
        {
            Initializing,
            Ready,
        }

        const string WebViewBaseHtml = "file:///android_asset/res/web/room.html";

        public event Action ScrolledToTop;
        public IObservable<bool> ScrolledToBottom { get { return _messagesWebView.ScrolledToBottom; } }

        private bool _initialized = false;
        private LayoutInflater _li;
        private ObservableWebView _messagesWebView;
        private ProgressBar _progressBar;
        private WebViewState _webViewState;

        /// <summary>
        /// Actions waiting for the page load; drained and emptied in RunAfterPageLoad.
        /// </summary>
        readonly IList<Action<ObservableWebView>> _runAfterWebViewInitialize = new List<Action<ObservableWebView>>();

        public WebViewContainer(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
            : base(javaReference, transfer)
        {
            Initialize();
        }

        public WebViewContainer(Context context)
            : base(context)
        {
            Initialize();
        }

        public WebViewContainer(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
            Initialize();
        }

        public WebViewContainer(Context context, IAttributeSet attrs, int defStyle)
            : base(context, attrs, defStyle)
        {
            Initialize();
        }

        protected virtual void OnScrolledToTop()
        {
            // The handler is copied to a local, so a listener removed between the check and the
            // call can't make it null.
            var handler = ScrolledToTop;
            if (handler != null)
            {
                handler();
            }
        }

        #region Platform stuff
        private void Initialize()
        {
            // Each of the four constructors calls this; the flag makes a second call do nothing.
            if (_initialized)
            {
                return;
            }
            _initialized = true;

            _li = LayoutInflater.From(Context);

            _messagesWebView = (ObservableWebView) _li.Inflate (Resource.Layout.LayoutObservableWebView, this, false);
			// When the container's background is a plain color, the web view gets the same color.
			var bgColor = Background as ColorDrawable;
			if(bgColor != null)
				_messagesWebView.SetBackgroundColor(bgColor.Color);
            _messagesWebView.Visibility = ViewStates.Visible;
            // Index 0 places the web view beneath the progress bar added next, which draws on top.
            AddView(_messagesWebView, 0);

            _progressBar = (ProgressBar) _li.Inflate (Resource.Layout.LayoutProgressBar, this, false);
            AddView(_progressBar);

            // Scripts run and file URLs load, but scripts on file pages can't reach other files or
            // other origins.
            _messagesWebView.Settings.JavaScriptEnabled = true;
            _messagesWebView.Settings.AllowFileAccess = true;
            _messagesWebView.Settings.AllowFileAccessFromFileURLs = false;
            _messagesWebView.Settings.AllowUniversalAccessFromFileURLs = false;

			var client = new RoomWebViewClient(Context);
			// RunAfterPageLoad is handed to the client before LoadUrl below starts the load.
			client.RunWhenReady(RunAfterPageLoad);
			_messagesWebView.SetWebViewClient(client);
            _messagesWebView.SetWebChromeClient(new RoomWebChromeClient());
            _messagesWebView.LoadUrl(WebViewBaseHtml);
        }

        public void RunJavascript(params string[] scripts)
        {
            RunWithInitializedWebView(w =>
            {
                w.Visibility = ViewStates.Visible;
                // Each call makes the web view visible again, undoing the hiding done by a
                // centered progress bar.
                w.RunJavascript(scripts);
            });
        }

        /// <summary>
        /// The web view is hidden only while a centered bar shows; a non-centered bar sits at the
        /// top right over the visible page. Hiding the bar leaves its gravity unchanged.
        /// </summary>
        public void SetProgressBarVisible(bool visible, bool centered = false)
        {
            _progressBar.SetVisibleOrGone(visible);
            _messagesWebView.SetVisibleOrGone(!visible || !centered);

            if (visible)
            {
                var lp = (FrameLayout.LayoutParams)_progressBar.LayoutParameters;
                if (centered)
                    lp.Gravity = GravityFlags.Center;
                else
                    lp.Gravity = GravityFlags.Top | GravityFlags.Right;
                // Reassigning the params applies the new gravity.
                _progressBar.LayoutParameters = lp;
            }
        }

        private void RunAfterPageLoad()
        {
            if (_messagesWebView == null)
            {
                return;
            }
            _messagesWebView.ScrolledToTop -= OnScrolledToTop; // must remove first to avoid double registration
            _messagesWebView.ScrolledToTop += OnScrolledToTop;

            // Ready is set before the queue runs, so an action queued from inside a running action
            // runs at once instead of being added to the list being iterated.
            _webViewState = WebViewState.Ready;
            foreach (var a in _runAfterWebViewInitialize)
                a(_messagesWebView);
            _runAfterWebViewInitialize.Clear();
        }

        public void RunWithInitializedWebView(Action<ObservableWebView> a)
        {
            if (_webViewState == WebViewState.Ready)
                a(_messagesWebView);
            else
                _runAfterWebViewInitialize.Add(a);
        }
        #endregion

        public void Clear()
        {
            RunJavascript("window.model.clear();");
        }

        public void RenderEmptyChat(EmptyChatInfo info)
        {
            RunJavascript(GetRenderEmptyChatScript(info));
        }

        /// <summary>
        /// Being static and returning text, it lets a caller add the empty-state script to the same
        /// RunJavascript batch as other scripts, as the search screen does.
        /// </summary>
        public static string GetRenderEmptyChatScript(EmptyChatInfo info)
        {
            var serialized = JsonSerializer.SharedSerializer.Serialize(info);
            // The info object is serialized to JSON and passed as the argument of
            // window.model.renderEmptyChat.
            return string.Format("window.model.renderEmptyChat({0});", serialized);
        }
    }
}
