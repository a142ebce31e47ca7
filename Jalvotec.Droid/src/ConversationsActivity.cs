/*
 * Hosts the rooms, people and chat fragments in one layout and shows exactly one of them at a
 * time. It tracks which page is on screen and which list page Back returns to. The open chat's id
 * is published through a subject that the fragments observe. Room ids from the launch or a new
 * intent wait in a pending field until the roster holds them, and each roster update retries.
 * Session events send the user to login after sign-out and register push notifications after a
 * successful sign-in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Jalvotec.Core;

namespace Jalvotec.Droid
{
	/// <summary>
	/// The main screen and launcher. It shows one page at a time: the rooms, the people or the
	/// open chat; a list tap opens the chat, Back returns to the list. A user who is neither
	/// signed in nor signing in is sent to the login screen.
	/// </summary>
	[Activity(Label = "Jalvotec", MainLauncher = true, Icon = "@drawable/ic_launcher", Theme = "@style/JalvotecTheme",
		LaunchMode = LaunchMode.SingleTop, WindowSoftInputMode = SoftInput.AdjustResize)]
	public class ConversationsActivity : BaseActivity, IChatsHost, IRosterListener, ICancelListener
	{
		const string RoomIdExtra = "room_id";
		/// <summary>
		/// Starts at null, meaning no chat is open; HandleLoggedOut resets it to null.
		/// </summary>
		readonly BehaviorSubject<string> _chatId = new BehaviorSubject<string>(null);
		TitleWrapper _title;
		RoomsFragment _rooms;
		DialogsFragment _people;
		ChatFragment _chatFragment;
		int _page;
		/// <summary>
		/// The last list page shown, so Back from the chat returns to rooms or people, whichever
		/// the user left.
		/// </summary>
		int _listPage = Resource.Id.roomsPage;
		string _pendingRoomId;

		static Session Session => JalvotecApp.Instance.Session;

		public IObservable<string> ChatIdObservable => _chatId;

		public event Action<bool> KeyboardVisibleChanged;

		public bool IsKeyboardVisible => KeyboardVisible.Value;

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.ConversationsActivity);
			_title = new TitleWrapper(this);
			_rooms = new RoomsFragment();
			_people = new DialogsFragment();
			_chatFragment = new ChatFragment();
			// All three fragments are added once. ShowPage shows and hides their containers
			// instead of replacing them, so each fragment keeps its state.
			SupportFragmentManager.BeginTransaction()
				.Add(Resource.Id.roomsPage, _rooms)
				.Add(Resource.Id.peoplePage, _people)
				.Add(Resource.Id.chatPage, _chatFragment)
				.Commit();
			KeyboardVisible.Changed += HandleKeyboardVisible;
			Session.LoggedOut += HandleLoggedOut;
			Session.LoginFinished += HandleLoginFinished;
			// A room named by a notification may arrive before the roster knows it, so each roster
			// update tries the pending room again.
			KeepUntilDestroy(Session.RosterItemManager.RosterItems.SubscribeOnUIThread(_ => OpenPendingRoom()));
			ShowPage(Resource.Id.roomsPage);
			if (!Session.IsLoggedIn && !Session.IsLoggingIn)
				StartActivity(typeof(LoginActivity));
			OpenRoom(Intent);
		}

		protected override void OnDestroy()
		{
			Session.LoggedOut -= HandleLoggedOut;
			Session.LoginFinished -= HandleLoginFinished;
			KeyboardVisible.Changed -= HandleKeyboardVisible;
			base.OnDestroy();
		}

		protected override void OnNewIntent(Intent intent)
		{
			base.OnNewIntent(intent);
			OpenRoom(intent);
		}

		/// <summary>
		/// A notification names its room in the "room_id" extra; it opens once the roster holds it.
		/// </summary>
		void OpenRoom(Intent intent)
		{
			// An intent without the extra keeps any room that is still pending from before.
			_pendingRoomId = intent?.GetStringExtra(RoomIdExtra) ?? _pendingRoomId;
			OpenPendingRoom();
		}

		void OpenPendingRoom()
		{
			if (_pendingRoomId != null && ShowChat(_pendingRoomId))
				_pendingRoomId = null;
		}

		bool ShowChat(string chatId)
		{
			Session.OpenChat(chatId);
			// When the session has no chat for the id, the page does not change and
			// OpenPendingRoom keeps the id pending.
			if (Session.GetChatById(chatId) == null)
				return false;
			_chatId.OnNext(chatId);
			ShowPage(Resource.Id.chatPage);
			return true;
		}

		/// <summary>
		/// Only the page on screen shows its menu and counts as visible to the user.
		/// </summary>
		void ShowPage(int page)
		{
			_page = page;
			if (page != Resource.Id.chatPage)
				_listPage = page;
			var pages = new Dictionary<int, Android.Support.V4.App.Fragment>
			{
				{ Resource.Id.roomsPage, _rooms }, { Resource.Id.peoplePage, _people }, { Resource.Id.chatPage, _chatFragment }
			};
			foreach (var p in pages)
			{
				FindViewById(p.Key).SetVisibleOrGone(p.Key == page);
				p.Value.SetMenuVisibility(p.Key == page);
				p.Value.UserVisibleHint = p.Key == page;
			}
			var chat = Session.GetChatById(_chatId.Value);
			// On the chat page the title is the chat's roster item. In every other case, including
			// a chat without a roster item, the title is the rooms title on the rooms page and the
			// people title otherwise.
			if (page == Resource.Id.chatPage && chat?.RosterItem != null)
				_title.SetTitle(chat.RosterItem);
			else
				_title.SetTitle(GetString(page == Resource.Id.roomsPage ? Resource.String.rooms_title : Resource.String.people_title));
			_title.HomeButtonEnabled = page == Resource.Id.chatPage;
			// The fragments' menu visibility has just changed, so the options menu is rebuilt.
			InvalidateOptionsMenu();
		}

		public void RosterItemSelected(RosterItem it)
		{
			ShowChat(it.Id);
		}

		public override void OnBackPressed()
		{
			if (_page == Resource.Id.chatPage)
				ShowPage(_listPage);
			else
				base.OnBackPressed();
		}

		public override bool OnCreateOptionsMenu(IMenu menu)
		{
			MenuInflater.Inflate(Resource.Menu.conversations, menu);
			return base.OnCreateOptionsMenu(menu);
		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			switch (item.ItemId)
			{
				case Android.Resource.Id.Home:
					OnBackPressed();
					return true;
				case Resource.Id.showRooms:
					ShowPage(Resource.Id.roomsPage);
					return true;
				case Resource.Id.showPeople:
					ShowPage(Resource.Id.peoplePage);
					return true;
				case Resource.Id.nextUnread:
					// Null means there is no chat to move to, and the page stays as it is.
					var nextId = Session.FastForward();
					if (nextId != null)
						ShowChat(nextId);
					return true;
				case Resource.Id.openTeams:
					StartActivity(typeof(TeamsRosterActivity));
					return true;
				case Resource.Id.openSettings:
					StartActivity(typeof(SettingsActivity));
					return true;
			}
			return base.OnOptionsItemSelected(item);
		}

		void HandleKeyboardVisible(bool visible)
		{
			KeyboardVisibleChanged?.Invoke(visible);
		}

		void HandleLoggedOut()
		{
			RunOnUiThread(() =>
			{
				_chatId.OnNext(null);
				ShowPage(Resource.Id.roomsPage);
				StartActivity(typeof(LoginActivity));
			});
		}

		void HandleLoginFinished(LoginError? error)
		{
			if (error == null)
				RunOnUiThread(() => JalvotecApp.Instance.RegisterPushNotifications(this));
		}

		public void ShowTyping(Chat chat, IList<string> names)
		{
			// Names are joined with commas, giving "x, y" for two names; an empty list turns the
			// typing line off.
			_title.SetTyping(names.Count > 0, string.Join(", ", names));
		}

		public string RenderMessage(DecodedMessage rawMessage)
		{
			return rawMessage.Plain;
		}

		public void OnCancel()
		{
			_chatFragment.OnCancel();
		}
	}
}
