/*
 * Shows a horizontal strip of mention suggestions for a chat input box and inserts the one the
 * user taps. InitializeMentionsList replaces the container's contents with a new list and adapter
 * and subscribes to the room's suggestions, so it must run before any suggestion or click can be
 * handled. Each update refills the adapter and shows the strip only while it holds items. Destroy
 * disposes that subscription.
 */
using System;
using System.Collections.Generic;
using Android.Views;
using Android.Widget;
using IT.Sephiroth.Android.Library.Widget;
using Jalvotec.Core;

namespace Jalvotec.Droid
{
	public class MentionsController
	{
		ViewGroup _container;
		SelectableEditText _inputView;
		Chat _room;
		HListView _mentionsListView;
		StaticListAdapter<MentionSuggestionInfo> _mentionsAdapter;
		IDisposable _subscription;

		public MentionsController (ViewGroup container, SelectableEditText inputView, Chat room)
		{
			_room = room;
			_container = container;
			_inputView = inputView;
		}

		public void InitializeMentionsList()
		{
			// Because the container is cleared first, a repeated call leaves only the newest list
			// in it.
			_container.RemoveAllViews();

			var ctx = _inputView.Context;

			_mentionsListView = new HListView(ctx);
			var height = (int)ctx.Resources.GetDimension(Resource.Dimension.mention_list_height);
			var lp = new LinearLayout.LayoutParams(
				ViewGroup.LayoutParams.FillParent, height);

			_mentionsListView.SetBackgroundResource(Resource.Drawable.mentions_gradient);

			_container.AddView(_mentionsListView, lp);

			_mentionsAdapter = StaticListAdapter.Create<MentionSuggestionInfo>(
				Resource.Layout.MentionItem, 
				v => new MentionViewHolder(v));

			_mentionsListView.SetAdapter(_mentionsAdapter);
			_mentionsListView.ItemClick += HandleMentionItemClick;
			// Suggestions arrive on the UI thread; the list hides itself when the room offers
			// none. A subscription from an earlier call is released first.
			_subscription?.Dispose();
			_subscription = _room.MentionCompletions.SubscribeOnUIThread(SetVisibleMentions);
		}

		void HandleMentionItemClick (object sender, IT.Sephiroth.Android.Library.Widget.AdapterView.ItemClickEventArgs e)
		{
			// The adapter item at e.P2 goes to the room together with the current text and
			// selection start. The room does the insertion.
			var appendage = _mentionsAdapter[e.P2];
			_room.InsertMention(_inputView.Text, _inputView.SelectionStart, appendage);
		}

		void SetVisibleMentions(IReadOnlyList<MentionSuggestionInfo> mentions)
		{
			_mentionsAdapter.UpdateItems(mentions);
			_mentionsListView.SetVisibleOrGone(mentions.Count > 0);
		}

		public void Destroy()
		{
			_subscription.Dispose();
		}
	}

}
