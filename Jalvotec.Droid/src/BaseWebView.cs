using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Webkit;
using Android.Runtime;
using Android.Util;
using System;

namespace Jalvotec.Droid
{
    public abstract class BaseWebView<T> : WebView where T : BaseWebView<T>
    {
        // The 'private: var foo =' variables are treated by MonoDroid as constructors -- that run on every base constructor invocation.
        // Since ours call InitializeOnce from our constructor, we want to protect ourselves from a subclass instance of
        // this class running Initialize twice. We use a flag to tell us when we've initialized, then make sure we don't
        // run the subsequent times.

        const string LoadedMessage = "_loaded";
        /// <summary>
        /// Guards against Initialize running twice when more than one constructor path calls
        /// InitializeOnce.
        /// </summary>
        bool _initialized;
        /// <summary>
        /// Set once the page reports it has loaded; until then, actions wait in _runWhenReady.
        /// </summary>
        bool _ready;

        protected abstract string WebViewBaseHtml { get; }

        private readonly IList<Action<BaseWebView<T>>> _runWhenReady =
            new List<Action<BaseWebView<T>>>();

        protected BaseWebView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) 
        { 
            InitializeOnce();
        }

        protected BaseWebView(Context context) : base(context) 
        { 
            InitializeOnce();
        }


        protected BaseWebView(Context context, IAttributeSet attrs) : base(context, attrs) 
        { 
            InitializeOnce();
        }


        protected BaseWebView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) 
        { 
            InitializeOnce();
        }


        protected BaseWebView(Context context, IAttributeSet attrs, int defStyleAttr, bool privateBrowsing) : base(context, attrs, defStyleAttr, privateBrowsing) 
        { 
            InitializeOnce();
        }

        protected BaseWebView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes) 
        {
            InitializeOnce();
        }

        private void InitializeOnce()
        {
            if (_initialized)
            {
                return;
            }
            // The flag is set before Initialize runs, so a re-entrant call during initialization
            // returns early.
            _initialized = true;
            Initialize();
        }

        void Initialize()
        {
            // Enables JavaScript
            Settings.JavaScriptEnabled = true;
            // Keeps script in file:// pages from reading other files or other origins.
            Settings.AllowFileAccess = true;
            Settings.AllowFileAccessFromFileURLs = false;
            Settings.AllowUniversalAccessFromFileURLs = false;
            var client = new RoomWebViewClient (Context);
            // The ready callback is registered before the client is attached and the page is
            // loaded, so the load event cannot be missed.
            client.RunWhenReady (OnReady);
            SetWebViewClient (client);
            // Always set up the message receiver, just in case their page can show messages

            SetWebChromeClient(new RoomWebChromeClient ());

            // The page loads last, after the clients are in place, so its load is seen by
            // RoomWebViewClient.
            LoadUrl(WebViewBaseHtml);
        }

        void OnReady ()
        {
            _ready = true;
            // Queued actions run in the order they were added; the queue is cleared afterwards so
            // none runs twice.
            foreach (var a in _runWhenReady)
            {
                a (this);
            }
            _runWhenReady.Clear ();
        }

        protected void RunWhenReady (Action<BaseWebView<T>> a)
        {
            if (_ready)
            {
                a (this);
            } else {
                _runWhenReady.Add (a);
            }

        }

        public void RunJavascript(string script)
        {
            // Below API level 19, EvaluateJavascript is not available, so a javascript: URL is
            // used and no result comes back.
            if (Build.VERSION.SdkInt < BuildVersionCodes.Kitkat)
            {
                LoadUrl("javascript:" + script);
            }
            else
            {
                EvaluateJavascript(script, _valueCallback);
            }
        }

        /// <summary>
        /// One shared callback serves every view; script results are not used.
        /// </summary>
        static readonly DummyValueCallback _valueCallback = new DummyValueCallback ();
    }
}
