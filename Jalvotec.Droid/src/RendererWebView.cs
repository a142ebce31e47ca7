/*
 * A web view subclass whose only change is to point the base class at the bundled renderer.html
 * page. Each constructor passes straight through to BaseWebView, which configures the view and
 * loads that page.
 */
using System;
using System.Collections.Generic;
using Android.Views;
using Android.Webkit;
using Android.App;
using Android.Content;
using Jalvotec.Core;
using Android.OS;
using Android.Runtime;
using Android.Util;

namespace Jalvotec.Droid
{
    public class RendererWebView : BaseWebView<RendererWebView>
    {
        readonly Dictionary<string,RenderedMessage> _cache = new Dictionary<string, RenderedMessage>();

        public RendererWebView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {}

        public RendererWebView(Context context) : base(context)
        {}

        public RendererWebView(Context context, IAttributeSet attrs) : base(context, attrs)
        {}

        public RendererWebView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {}

        public RendererWebView(Context context, IAttributeSet attrs, int defStyleAttr, bool privateBrowsing) : base(context, attrs, defStyleAttr, privateBrowsing)
        {}

        public RendererWebView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes)
        {}

        /// <summary>
        /// The base constructor reads this property before any subclass field initializer or
        /// constructor body runs, so it must return a constant and not depend on instance state.
        /// </summary>
        protected override string WebViewBaseHtml => "file:///android_asset/res/web/renderer.html";
    }
}
