/*
 * Screen that searches one open chat's messages and shows the hits in a web view. OnCreate finds
 * the chat from the intent, subscribes ShowResults to the chat's search results and wires the
 * input box. Each text change aborts the running search and clears the page, then either starts a
 * new search with a progress bar or renders the empty state. Results arriving through the
 * subscription are serialized to JSON and passed to the page's script model, followed by the
 * empty-state script.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Jalvotec.Core;
using Android.Webkit;

namespace Jalvotec.Droid
{
    [Activity (Theme = "@style/JalvotecTheme", WindowSoftInputMode = SoftInput.AdjustResize, ScreenOrientation = ScreenOrientation.Portrait)]
    public class ChatSearchActivity : BaseActivity
    {
        private Chat _chat;
        const string WebViewBaseHtml = "file:///android_asset/res/web/room.html";
        static Session Session {  get { return JalvotecApp.Instance.Session; } }
        WebViewContainer _searchResults;
        TextView _inputView;

        const string ClearScript = "window.model.clear();";

        protected override void OnCreate (Bundle savedInstanceState)
        {
            base.OnCreate (savedInstanceState);

            // The chat id travels under the extra key "0"; if no currently opened chat has it, the
            // activity closes at once.
            var chatId = Intent.GetStringExtra("0");
            _chat = Session.CurrentOpenedChats.FirstOrDefault(c => c.Id == chatId);
            if (_chat == null) {
                Finish ();
                return;
            }

            SetContentView (Resource.Layout.LayoutChatSearch);
            ActionBar.SetDisplayHomeAsUpEnabled (true);
            Title = "Search " + _chat.RosterItem.Name;

            _searchResults = FindViewById<WebViewContainer>(Resource.Id.chat_searchWebView);
            _searchResults.SetProgressBarVisible(false);
            // Queued by the container until the page has loaded, then the web view is made
            // visible.
            _searchResults.RunWithInitializedWebView(w =>
            {
                w.Visibility = ViewStates.Visible;
            });
            // The screen starts in the empty state with no search term.
            RenderEmpty(true, false);
            // Each result list published by the chat's search goes to ShowResults.
            KeepUntilDestroy (_chat.SearchResult.SubscribeOnUIThread (ShowResults));

            _inputView = FindViewById<TextView>(Resource.Id.chat_searchInput);
            _inputView.TextChanged += HandleSearchTextChanged;
        }

        private void ShowResults(IReadOnlyList<DecodedMessage> messages)
        {
            // Results can arrive after the screen has begun to close, and are dropped then.
            if (IsDestroyedSafe || IsFinishing) return;
            var messagesJson = JsonSerializer.SharedSerializer.Serialize(messages);
            var loadScript = string.Format("window.model.{0}({1});", "loadPage", messagesJson);
            // The scripts run in order: clear the page, load the hits, scroll to the end, then the
            // empty-state script, told whether the list is empty and whether the box holds a
            // non-blank term.
            _searchResults.RunJavascript(ClearScript, loadScript, "window.model.scrollToBottom();", GetEmptyScript(messages.Count == 0, !String.IsNullOrWhiteSpace(_inputView.Text)));
            _searchResults.SetProgressBarVisible(false);
        }

        void HandleSearchTextChanged (object sender, global::Android.Text.TextChangedEventArgs e)
        {
            // Every keystroke aborts the current search before the new text is looked at.
            _chat.AbortSearch();
            var text = _inputView.Text;
            Clear();
            var hasSearchTerm = !string.IsNullOrWhiteSpace(text);
            if (hasSearchTerm) {
                _chat.Search(text);
                // The second argument centers the bar, which also hides the web view until results
                // arrive.
                _searchResults.SetProgressBarVisible(true, true);
            } else {
                // hasSearchTerm is always false in this branch, so blank or whitespace-only text
                // shows the empty state with no term.
                RenderEmpty(true, hasSearchTerm);
            }
        }

        void Clear()
        {
            _searchResults.SetProgressBarVisible(false);
            _searchResults.RunJavascript(ClearScript);
        }

        void RenderEmpty(bool isEmpty, bool hasSearchTerm)
        {
            _searchResults.RunJavascript(GetEmptyScript(isEmpty, hasSearchTerm));
        }

        string GetEmptyScript(bool isEmpty, bool hasSearchTerm)
        {
            return WebViewContainer.GetRenderEmptyChatScript(new EmptyChatInfo {
                IsSearch = true,
                IsEmpty = isEmpty,
                HasSearchTerm = hasSearchTerm,
            });
        }
    } 
}
