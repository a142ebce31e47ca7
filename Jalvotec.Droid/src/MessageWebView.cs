/*
 * A web view that loads the bundled message.html page and shows a message by calling the page's
 * insert function. Calls made before the page is ready are queued by the base class and run
 * afterwards. Long-pressing a link or an image link opens a context menu titled with the URL. The
 * menu offers Copy, which puts the URL on the clipboard, and Share, which sends it with an
 * ACTION_SEND plain-text intent.
 */
using System;
using Android.Views;
using Android.Webkit;
using Android.App;
using Android.Content;
using Jalvotec.Core;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Java.Interop;

namespace Jalvotec.Droid
{
    public class MessageWebView : BaseWebView<MessageWebView>
    {
        public MessageWebView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        public MessageWebView(Context context) : base(context)
        {
        }

        public MessageWebView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public MessageWebView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs, defStyleAttr)
        {
        }

        public MessageWebView(Context context, IAttributeSet attrs, int defStyleAttr, bool privateBrowsing) : base(context, attrs, defStyleAttr, privateBrowsing)
        {
        }

        public MessageWebView(Context context, IAttributeSet attrs, int defStyleAttr, int defStyleRes) : base(context, attrs, defStyleAttr, defStyleRes)
        {
        }

        protected override string WebViewBaseHtml => "file:///android_asset/res/web/message.html";

        public void SetMessage(string m)
        {
            // m is placed into the script verbatim, so it must already be a JavaScript expression.
            // For example, m = "\"hi\"" produces insert("hi");.
            var script = $"insert({m});";

            // The lambda captures the built script, so a call made before the page is ready runs
            // the same text later.
            RunWhenReady (w => w.RunJavascript (script));
        }

        /// <summary>
        /// The enum values become menu item ids (Copy 0, Share 1), and OnMenuItemClick casts them
        /// back.
        /// </summary>
        enum LinkContextMenuItem
        {
            Copy,
            Share
        }

        protected override void OnCreateContextMenu(IContextMenu menu)
        {
            base.OnCreateContextMenu (menu);

            var info = GetHitTestResult();

            // Any hit type other than the four link kinds adds no items here.
            switch (info.Type)
            {
                case HitTestResult.ImageAnchorType:
                case HitTestResult.SrcAnchorType:
                case HitTestResult.SrcImageAnchorType:
                case HitTestResult.AnchorType:
                {
                    var url = info.Extra;
                    var listener = CreateListener (url);
                    menu.SetHeaderTitle (url);
                    AddItem (menu, LinkContextMenuItem.Copy, "Copy link")
                        .SetOnMenuItemClickListener (listener);
                    AddItem (menu, LinkContextMenuItem.Share, "Share link")
                        .SetOnMenuItemClickListener (listener);
                    break;
                }
                    
            }
        }

        static IMenuItem AddItem (IMenu menu, LinkContextMenuItem id, string title)
        {
            // Both items use group 0 and order 0, so they appear in the order they were added.
            return menu.Add (0, (int)id, 0, title);
        }

        private IMenuItemOnMenuItemClickListener CreateListener (string url)
        {
            // A single listener serves both items and tells them apart by ItemId.
            return new MenuItemOnMenuItemClickListener (Context, url);
        }

        class MenuItemOnMenuItemClickListener : Java.Lang.Object, IMenuItemOnMenuItemClickListener
        {
            readonly string _url;
            readonly Context _context;

            public MenuItemOnMenuItemClickListener (Context c, string url)
            {
                _context = c;
                _url = url;
            }

            public bool OnMenuItemClick (IMenuItem item)
            {
                switch ((LinkContextMenuItem)item.ItemId)
                {
                    case LinkContextMenuItem.Copy:
                    {
                        // Setting Text replaces the current clipboard contents with the URL as
                        // plain text.
                        var service = (Android.Content.ClipboardManager)_context.GetSystemService(Context.ClipboardService);
                        service.Text = _url;
                        break;
                    }
                    case LinkContextMenuItem.Share:
                    {
                        var intent = new Intent();
                        intent.SetAction(Intent.ActionSend);
                        intent.PutExtra(Intent.ExtraText, _url);
                        intent.SetType("text/plain");
                        _context.StartActivity(intent);
                        break;
                    }
                }
                // Returning true for every item marks the click as consumed.
                return true;
            }
        }
    }
}
