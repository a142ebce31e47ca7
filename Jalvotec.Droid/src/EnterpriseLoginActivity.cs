using System;

using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Content;
using Jalvotec.Core;
using Color = Android.Graphics.Color;

namespace Jalvotec.Droid {
    [Activity(Label="Jalvotec", Theme = "@style/JalvotecTheme", LaunchMode = LaunchMode.SingleInstance, Icon = "@drawable/ic_launcher", WindowSoftInputMode = SoftInput.AdjustResize)]
    public class EnterpriseLoginActivity : BaseActivity
    {
        private Android.Webkit.WebView _webView;

        class OktaWebViewClient : Android.Webkit.WebViewClient
        {
            private Android.App.Activity _activity;
            
            public OktaWebViewClient(Android.App.Activity activity) : base() 
            {
                _activity = activity;
            }
            
            public override bool ShouldOverrideUrlLoading(Android.Webkit.WebView view, string url)
            {
                if (url.StartsWith("jalvotec://app"))
                {
                    JalvotecApp.Instance.Session.HandleUrl(url);
                    _activity.Finish();
                    // Returning true stops the WebView from trying to load the custom-scheme URL
                    // itself after the session has handled it.
                    return true;
                }
                else
                {
                    return base.ShouldOverrideUrlLoading(view, url);
                }
            }
        }
        
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            this.SetTitle(Resource.String.title_enterprise_login);
            SetContentView(Resource.Layout.EnterpriseLoginActivity);
            
            _webView = this.FindViewById<Android.Webkit.WebView>(Resource.Id.webview);
            _webView.Settings.JavaScriptEnabled = true;
            _webView.SetWebViewClient(new OktaWebViewClient(this));
            
            // The URL is read from an extra keyed by the string "0", so the starting intent must
            // use that same key.
            string url = Intent.GetStringExtra("0");
            _webView.LoadUrl(url);
        }
    }
}
