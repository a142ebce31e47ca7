/*
 * Shows one chat in an Android fragment: the host activity publishes the current chat id, and
 * UpdateChatId detaches the previous chat and attaches the one the session returns. Attaching
 * wires a FileUploader, a MentionsController, input and button events, and reactive subscriptions
 * gathered in _chatSubscriptions. History changes are turned into JavaScript calls on
 * window.model, run in the WebViewContainer, and sending waits until ReloadHistory's page load
 * sets _historyLoaded. Markdown and code mode are two Observable<bool> flags kept mutually
 * exclusive, and together they define CurrentMessageType for Send and for editing the last
 * message. View-bound subscriptions start in OnViewCreated and end in OnDestroyView, and work that
 * needs a view before one exists is queued through RunWithView.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Jalvotec.Core;
using System.Reactive.Subjects;
using System.Reactive.Linq;

namespace Jalvotec.Droid
{
	public class ChatFragment : StaticViewFragment, ICancelListener, ISingleChoiceListener, IMenuItemOnActionExpandListener
	{
		/// <summary>
		/// Codes passed to StartActivityForResult; OnActivityResult checks PickFile only after the
		/// Photographer has declined the result.
		/// </summary>
		public static class RequestCodes
		{
			public const int PickFile = 1000;
			public const int TakePhoto = 1001;
		}

		/// <summary>
		/// Created in OnCreate; it gets the first look at every activity result, and its PhotoReady
		/// event passes the captured file to the uploader.
		/// </summary>
		Photographer _photographer;

		private void HandlePhotoReady(Java.IO.File photoFile)
		{
			_uploader.UploadRealFile(photoFile);
		}

		/// <summary>
		/// Recreated for each chat in AttachChat and bound to that chat; DetachChat unhooks its
		/// events, destroys it and sets it to null.
		/// </summary>
		FileUploader _uploader;

		View _inputContainer;
		SelectableEditText _inputView;
		Button _sendButton;
		WebViewContainer _historyContainer;
		/// <summary>
		/// The message being edited; non-null means edit mode, and Send passes it to SendMessage
		/// and then clears it.
		/// </summary>
		DecodedMessage _lastMessage;
		/// <summary>
		/// Kept even when the session has no chat for it; OnResume uses it to clear unread counts.
		/// </summary>
		string _chatId;

	    Chat _chat;
		private Session Session { get { return JalvotecApp.Instance.Session; } }

		TextView _messageTypeIndicator;
		View _actionsButton;
		ViewGroup _messagingMenu;
		ViewGroup _messagingMenuContainer;

	    /// <summary>
	    /// Builds a new array on every read, so it only holds buttons once InitializeMessagingMenu
	    /// has filled the fields; the extras view is not in it.
	    /// </summary>
	    IList<View> AllChatMenuButtons { get { return new[]
	            {
	                _uploadButton,
	                _takePhotoButton,
	                _editLastMessageButton,
	                _markdownButton,
	                _codeButton,
	                _otrButton,
	            }; }
	    }

		View _uploadButton;
		View _takePhotoButton;
		View _editLastMessageButton;
		View _editLastMessageButtonExtras;
		TextView _markdownButton;
		TextView _codeButton;
		TextView _otrButton;

		/// <summary>
		/// Actions that RunWithView deferred because View was null; OnViewCreated runs them once
		/// _inputView is found and then empties the list.
		/// </summary>
		IList<Action> _runWithViewQueue = new List<Action>();
		MentionsController _mentionsController;
		IChatsHost _chatsHost;
        
        string SelfAccountId { get { return Session.SelfAccountId; } }

		/// <summary>
		/// The markdown and code flags are kept so that at most one is true, by
		/// HandleMarkdownChanged and HandleCodeChanged.
		/// </summary>
		readonly Observable<bool> _markdownEnabled = new Observable<bool>(false);
		readonly Observable<bool> _codeEnabled = new Observable<bool>(false);
		/// <summary>
		/// False until EnableInput runs after a history page load; while false, the input and send
		/// button stay disabled.
		/// </summary>
		readonly Observable<bool> _historyLoaded = new Observable<bool>(false);

		/// <summary>
		/// Holds the subscriptions of the attached chat; DetachChat disposes them all at once.
		/// </summary>
		List<IDisposable> _chatSubscriptions = new List<IDisposable>();
		/// <summary>
		/// Follows visibility as well as the chat, so it is rebuilt in HandleUserVisibleHintChanged
		/// rather than kept in _chatSubscriptions.
		/// </summary>
		IDisposable _typingSubscription;
	    protected override int LayoutId { get { return Resource.Layout.fragment_chat; } }

	    public override void OnAttach(Activity activity)
	    {
	        base.OnAttach(activity);
	        _chatsHost = activity as IChatsHost;
	    }

        public override void OnDetach()
        {
            base.OnDetach();
            _chatsHost = null;
        }

	    /// <summary>
	    /// Switching chats always detaches the old one first; a null id, or an id the session does
	    /// not know, leaves no chat attached. The typing subscription and the visible mark move
	    /// with the chat.
	    /// </summary>
	    void UpdateChatId(string chatId)
		{
			// Passing false while the old _chat is still set marks that chat as not visible before
			// its handlers are removed.
			HandleUserVisibleHintChanged(false);
			DetachChat();

			_chatId = chatId;
			_chat = chatId == null ? null : Session.GetChatById(_chatId);

			if (_chat != null)
			{
				AttachChat();
			}
			HandleUserVisibleHintChanged(UserVisibleHint);
		}

		void DetachChat()
		{
			// With no chat attached, none of the handlers below were added.
			if (_chat == null)
				return;

			_chatSubscriptions.UnsubscribeAll();

			if (_uploader != null)
			{
				_uploader.UploadStarted -= HandleUploadStarted;
				_uploader.UploadFinished -= HandleUploadFinished;
				_uploader.UploadProgressChanged -= HandleUploadProgressChanged;
				_uploader.Destroy();
				_uploader = null;
			}

		    if (_historyContainer != null)
		    {
                // Empties the rendered history so the next chat does not show the previous chat's
                // messages.
                _historyContainer.Clear();
            }

			if (_mentionsController != null)
			{
				_mentionsController.Destroy();
				_mentionsController = null;
			}

			if (_sendButton != null)
			{
				_sendButton.Click -= Send;
			}

			if (_inputView != null)
			{
				_inputView.HideKeyboard();
				_inputView.TextChanged -= HandleInputTextChanged;
				_inputView.SelectionChanged -= HandleInputSelectionChanged;
				_inputView.FocusChange -= HandleMessageFieldFocusChange;
			}

			_historyLoaded.Changed -= UpdateInputControlsEnabled;
			_chatsHost.KeyboardVisibleChanged -= HandleKeyboardVisibleChanged;

			if (_messagingMenuContainer != null)
			{
				_messagingMenuContainer.Touch -= HandleMessagingMenuTouch;
			}

			_actionsButton.Click -= HandleActionsClick;

			// Runs after TextChanged was unhooked above, so clearing the field does not reach
			// UpdateInputText and overwrite the old chat's stored input text.
			_inputView.Text = string.Empty;
		}


		void AttachChat()
		{
			_uploader = new FileUploader(this, _chat);
			_uploader.UploadStarted += HandleUploadStarted;
			_uploader.UploadFinished += HandleUploadFinished;
			_uploader.UploadProgressChanged += HandleUploadProgressChanged;

			// The chat's stored draft text and caret flow back into the field through
			// HandleTextInputChanged.
			_chatSubscriptions.Add(_chat.InputText.SubscribeOnUIThread(HandleTextInputChanged));

		    var mentionsListHost = View.FindViewById<ViewGroup>(Resource.Id.mentionsListHost);
			// Needs _inputView, which OnViewCreated sets before it subscribes to the chat id that
			// leads here.
			_mentionsController = new MentionsController(mentionsListHost, _inputView, _chat);
			_mentionsController.InitializeMentionsList();
			_sendButton = View.FindViewById<Button>(Resource.Id.send);
			_sendButton.Click += Send;
			_actionsButton = View.FindViewById(Resource.Id.messageMenu);

			_inputView.TextChanged += HandleInputTextChanged;
			_inputView.SelectionChanged += HandleInputSelectionChanged;
			_inputView.FocusChange += HandleMessageFieldFocusChange;

			
			// Reset before the handler is added, so the new chat's controls are only enabled by
			// its own EnableInput call.
			_historyLoaded.Value = false;
			_historyLoaded.Changed += UpdateInputControlsEnabled;

			_chatsHost.KeyboardVisibleChanged += HandleKeyboardVisibleChanged;

			_messagingMenu = View.FindViewById<ViewGroup>(Resource.Id.messagingMenu);
			_messagingMenuContainer = View.FindViewById<ViewGroup>(Resource.Id.messagingMenuContainer);
			_messagingMenuContainer.Touch += HandleMessagingMenuTouch;

			// When this is true, HandleMarkdownChanged also switches code mode off.
			_markdownEnabled.Value = _chat.HasMarkdownByDefault;

			View.SetAllTypefacesFromTags();

			// A chat with access denied gets no actions menu, no history or OTR subscriptions and
			// no history request.
			if (!_chat.IsAccessDenied)
			{
				_actionsButton.Click += HandleActionsClick;

			    // CombineLatest emits only after both sources have produced a value; OTR takes
			    // priority over editing, so editing=true with OTR=true gives the OTR background.
			    var subtypeObservable = _isEditing.CombineLatest(_chat.OffTheRecordChanged, (isEditing, isOTR) =>
			    {
			        if (isOTR) return Resource.Drawable.background_chat_input_otr;
			        if (isEditing) return Resource.Drawable.background_chat_input_editing;
			        return Resource.Drawable.background_chat_input_normal;
			    });

			    _chatSubscriptions.AddRange(new[] {
					_chat.History.Changes.SubscribeOnUIThread(HandleHistoryChanged),
					_chat.IsLoading.SubscribeOnUIThread(LoadingChanged),
                    _chat.CanEnableOTRObservable.SubscribeOnUIThread(SetOTRButtonVisibility),
                    _chat.OffTheRecordChanged.SubscribeOnUIThread(HandleRoomOffTheRecordChanged),
                    subtypeObservable.SubscribeOnUIThread(UpdateInputContainerBackground)
				});

				// Made after the History.Changes subscription above, so the changes it produces
				// reach HandleHistoryChanged.
				_chat.RequestHistory();

			}
			else
			{
				ShowAccessDeniedIfNeeded();
			}

			View.SetAllTypefacesFromTags();
		}

		private void UpdateInputContainerBackground(int backgroundId)
		{
			if (_inputContainer == null) return;
			_inputContainer.SetBackgroundResourceAndPreservePadding(backgroundId);
		}

        private void HandleInputSelectionChanged(object sender, SelectableEditText.SelectionChangedEventArgs e)
        {
            UpdateInputText();
        }

		private void HandleInputTextChanged(object sender, Android.Text.TextChangedEventArgs e)
		{
			UpdateInputText();
		}
	
		/// <summary>
		/// Any touch on the overlay closes the menu, and Handled=false leaves the touch unconsumed.
		/// </summary>
		void HandleMessagingMenuTouch(object sender, View.TouchEventArgs e)
		{
			HideMessagingMenu();
			e.Handled = false;
		}

		public override void OnCreate(Bundle savedInstanceState)
		{

			base.OnCreate(savedInstanceState);
			HasOptionsMenu = true;
			
			// Created before RestoreState so that saved state is loaded into this instance; with
			// no saved bundle there is nothing to restore.
			_photographer = new Photographer(this);
		    _photographer.PhotoReady += HandlePhotoReady;

			if (savedInstanceState == null) return;
			_photographer.RestoreState(savedInstanceState);
		}

	    void HideMessagingMenu()
	    {
	        _messagingMenuContainer.Visibility = ViewStates.Gone;
	    }

		/// <summary>
		/// Reached through _historyLoaded.Changed; sending also needs non-blank text, so with
		/// history loaded and text "  " the field is enabled but the send button is not.
		/// </summary>
		private void UpdateInputControlsEnabled(bool historyLoaded)
		{
			bool accessAllowed = !_chat.IsAccessDenied;

			if (_inputView == null || _sendButton == null) return;
			_inputView.Enabled = historyLoaded && accessAllowed;
			_sendButton.Enabled = historyLoaded && accessAllowed && 
				!String.IsNullOrWhiteSpace(_inputView.Text);
		}

		public override void OnViewCreated(View view, Bundle savedInstanceState)
		{
			base.OnViewCreated(view, savedInstanceState);

		    // The order matters: views are found first, saved input state is restored into
		    // _inputView, queued actions run, and the menu is initialised before any chat is
		    // attached.
		    _inputContainer = view.FindViewById(Resource.Id.input_container);
			_inputView = view.FindViewById<SelectableEditText>(Resource.Id.messageField);

			if (savedInstanceState != null)
			{
				ReflectionTools.RestoreView(this, () => _inputView, savedInstanceState);
			}

			foreach (var action in _runWithViewQueue)
			{
				action();
			}
			_runWithViewQueue.Clear();

		    InitializeMessagingMenu();

            View.SetAllTypefacesFromTags();

		    // Each chat id the host pushes goes to UpdateChatId; KeepUntilViewDestroy is given the
		    // subscription.
		    KeepUntilViewDestroy(_chatsHost.ChatIdObservable.Subscribe(UpdateChatId));

		    _historyContainer = View.FindViewById<WebViewContainer>(Resource.Id.conversation_history);
            _historyContainer.ScrolledToTop += HandleScrolledToTop;
            // The bottom-scroll state is stored on the chat as IsScrolledToBottom.
            KeepUntilViewDestroy(_historyContainer.ScrolledToBottom.Subscribe(HandleScrolledToBottomChanged));

		    // The visibility hint drives the typing subscription and the chat's IsVisible flag.
		    KeepUntilViewDestroy(UserVisibleHintObservable.Subscribe(HandleUserVisibleHintChanged));
        }

		public override void OnDestroyView()
		{
			base.OnDestroyView();
			DetachChat();
			// ScrolledToTop was added in OnViewCreated rather than AttachChat, so it is removed
			// here.
			_historyContainer.ScrolledToTop -= HandleScrolledToTop;
			_chatsHost.KeyboardVisibleChanged -= HandleKeyboardVisibleChanged;
			// Views are cleared only after every handler that touches them has been removed.
			SetAllViewsToNull();

			_typingSubscription?.Dispose();
			_typingSubscription = null;
		}

		/// <summary>
		/// Writes the chat's stored text and caret into the field.
		/// </summary>
		void HandleTextInputChanged(Tuple<string, int> textAndCaretPosition)
		{
			if (View == null || _inputView == null) { return; }
			var text = textAndCaretPosition.Item1;

			// Stops a loop: typing calls UpdateInputText, which calls SetInputText; the chat then
			// emits the same text, and this returns without resetting the text and the caret.
			if (_inputView.Text == text) { return; }

			_inputView.Text = text;
			_inputView.SetSelection(textAndCaretPosition.Item2);
		}

		/// <summary>
		/// Passes whether the history is empty along with the loading state to the progress bar.
		/// </summary>
		private void LoadingChanged(bool isLoading)
		{
			bool isChatEmpty = _chat.History.Count == 0;
			_historyContainer.SetProgressBarVisible(isLoading, isChatEmpty);
		}

		/// <summary>
		/// Change types other than these three are ignored.
		/// </summary>
		void HandleHistoryChanged(HistoryChange<DecodedMessage> change)
		{
			if (View == null || _historyContainer == null) { return; }

			switch (change.HistoryChangeType)
			{
			case HistoryChangeType.NewChat:
				ReloadHistory();
				break;
			// NewItems carries newer messages, NewPage an older page fetched on scrolling to
			// the top.
			case HistoryChangeType.NewItems:
				{
					var count = change.NewItems.Count;
					// One new message uses insert; several, say 3, go to loadNewItems in a single
					// call with the whole array; both paths then push previews.
					if (count == 1)
					{
						InsertMessage(change.NewItems[0]);
					}
					else 
					{
						LoadNewItems(change.NewItems);
					}
					RenderChatHints();
				}
				break;
			case  HistoryChangeType.NewPage:
				{
					InsertOlderPage(change.NewItems);
					RenderChatHints();

				}
				break;

			default:
				break;
			}


		}

		/// <summary>
		/// Forum fields are filled only when the roster item is a Forum; IsRestricted is true when
		/// it has any restricted member id.
		/// </summary>
		private void RenderEmptyChat(bool isEmpty)
		{
			var emptyChatInfo = new EmptyChatInfo()
			{
				IsEmpty = isEmpty,
				AccessDenied = _chat.IsAccessDenied,
				ChatName = _chat.RosterItem.Name,
			};

			var forum = _chat.RosterItem as Forum;
			if (forum != null)
			{
				emptyChatInfo.IsForum = true;
				emptyChatInfo.TeamName = forum.Team.Name;
				emptyChatInfo.IsRestricted = forum.RestrictedMemberIds.Any();
			}

			_historyContainer.RenderEmptyChat(emptyChatInfo);

		}

	    /// <summary>
	    /// Flattens the previews of every message into one list.
	    /// </summary>
	    void InsertPreviews(IEnumerable<DecodedMessage> messages)
	    {
	        InsertPreviews(messages.SelectMany(m => m.Previews));
	    }

	    void InsertPreviews(IEnumerable<PreviewData> previews)
	    {
	        // One previewsReady call is built for each preview, and all of them run in a single
	        // RunJavascript batch.
	        var commands = previews.Select(p => string.Format("window.model.previewsReady({0});",
	            JsonSerializer.SharedSerializer.Serialize(p)));
	        _historyContainer.RunJavascript(commands.ToArray());
	    }

		void ReloadHistory()
		{
			// Load our history list
		    ReadOnlyCollection<DecodedMessage> history;
		    // Copies the history under its SyncRoot so that serialisation works on a stable
		    // snapshot.
		    lock (_chat.History.SyncRoot)
		    {
		        history = _chat.History.ToReadOnlyCollection();
		    }
            
			var jsonHistory = string.Format("window.model.loadPage({0});",
				JsonSerializer.SharedSerializer.Serialize(history));
			// clear runs before loadPage in the same batch, so the page starts empty.
			_historyContainer.RunJavascript(new[] { "window.model.clear();", jsonHistory });
			// Enable sending after page is loaded
			_historyContainer.RunWithInitializedWebView(EnableInput);
			// The emptiness comes from the snapshot, so RenderChatHints does not need to lock
			// again.
			RenderChatHints(isChatEmpty: history.Count == 0);
            InsertPreviews(history);
		}

		/// <summary>
		/// When the caller gives no emptiness, it is read from the live history under the lock.
		/// </summary>
		void RenderChatHints(bool? isChatEmpty = null)
		{
			if (isChatEmpty == null) { lock(_chat.History.SyncRoot) { isChatEmpty = _chat.History.Count == 0; } }
			RenderEmptyChat(isChatEmpty.Value);
		}

		/// <summary>
		/// Older messages go to progressiveLoadPage, and their previews follow.
		/// </summary>
		void InsertOlderPage(IList<DecodedMessage> messages)
		{
			var data = JsonSerializer.SharedSerializer.Serialize(messages);
			var jsOlderPageCall = string.Format("window.model.progressiveLoadPage({0});", data);
			_historyContainer.RunJavascript(new[] { jsOlderPageCall });
			InsertPreviews(messages);
		}

        /// <summary>
        /// Newer messages go to loadNewItems, and their previews follow.
        /// </summary>
        void LoadNewItems(IList<DecodedMessage> messages)
        {
            var data = JsonSerializer.SharedSerializer.Serialize(messages);
            var jsNewItemsCall = string.Format("window.model.loadNewItems({0});", data);
            _historyContainer.RunJavascript(new[] { jsNewItemsCall });
            InsertPreviews(messages);
        }

		void InsertMessage(DecodedMessage message)
		{
			var jsInsertMessageCall = string.Format("window.model.insert({0});",
				JsonSerializer.SharedSerializer.Serialize(message));
			_historyContainer.RunJavascript(new[] { jsInsertMessageCall });
		    InsertPreviews(message.Previews);
		}

		/// <summary>
		/// Ignored while no chat is attached.
		/// </summary>
		void HandleScrolledToBottomChanged(bool isScrolledToBottom)
		{
			if (_chat == null) { return; }
			_chat.IsScrolledToBottom = isScrolledToBottom;
		}

		void HandleUserVisibleHintChanged(bool visible)
		{
			// Always disposed first, so at most one typing subscription exists; a new one is made
			// only while visible with a chat attached.
			_typingSubscription?.Dispose();
			_typingSubscription = null;

			if (visible && _chat != null) { _typingSubscription = _chat.TypingUsers.SubscribeOnUIThread(UpdateTyping); }
			if (_chat != null)
			{
				_chat.IsVisible = visible;
			}
		}


		/// <summary>
		/// Called from OnViewCreated for each new view; it finds the menu views and wires their
		/// clicks.
		/// </summary>
		private void InitializeMessagingMenu()
		{
			_uploadButton = View.FindViewById(Resource.Id.messageMenuUpload);
			_takePhotoButton = View.FindViewById(Resource.Id.messageMenuTakePhoto);
			_editLastMessageButton = View.FindViewById(Resource.Id.messageMenuEditMessage);
			_editLastMessageButtonExtras = View.FindViewById(Resource.Id.messageMenuEditMessageExtras);
			_markdownButton = View.FindViewById<TextView>(Resource.Id.messageMenuMarkdown);
			_codeButton = View.FindViewById<TextView>(Resource.Id.messageMenuCode);
			_otrButton = View.FindViewById<TextView>(Resource.Id.messageMenuOTR);
			_messageTypeIndicator = View.FindViewById<TextView>(Resource.Id.messageType);

			_uploadButton.Click += (sender, e) => SelectFileForUploading();
			_takePhotoButton.Click += (sender, e) => _photographer.TakePhoto();
			_editLastMessageButton.Click += (sender, e) => ToggleEditLastMessage();
			// One shared handler is added to each of the six buttons, so upload, take-photo and
			// edit also close the menu after their own action.
			EventHandler handler = (sender, e) => HideMessagingMenu();
			foreach (var button in AllChatMenuButtons)
			{
				button.Click += handler;
			}
			_markdownButton.Click += ToggleOnClick(_markdownEnabled);
			_codeButton.Click += ToggleOnClick(_codeEnabled);
			_otrButton.Click += HandleOTRClick;

			_markdownEnabled.Changed += HandleMarkdownChanged;
			_codeEnabled.Changed += HandleCodeChanged;
		}

		private void SetOTRButtonVisibility(bool isVisible)
		{
            if (_otrButton != null)
            {
                _otrButton.SetVisibleOrGone(isVisible);
            }
		}

		/// <summary>
		/// The new state comes back through OffTheRecordChanged, and HandleRoomOffTheRecordChanged
		/// then updates the icon and the label.
		/// </summary>
		void HandleOTRClick(object sender, EventArgs e)
		{
			// If it's enabled, disable it. If it's disabled, enable it.
			_chat.IsOffTheRecord = !_chat.IsOffTheRecord;
		}

        void HandleRoomOffTheRecordChanged(bool enabled)
        {
            if (View == null) return;
            // true gives "Go on record", false gives "Go off record".
            var onOrOff = string.Format("Go {0} record", enabled ? "on" : "off");
            _otrButton.SetDrawableLeft(enabled ? Resource.Drawable.ic_action_otr : Resource.Drawable.ic_action_dont_otr);
            _otrButton.Text = onOrOff;
        }

		/// <summary>
		/// Turning markdown on forces code off; HandleCodeChanged(false) then leaves markdown
		/// alone, so the two handlers do not keep calling each other.
		/// </summary>
		private void HandleMarkdownChanged(bool enabled)
		{
			_markdownButton.SetDrawableLeft(enabled ? Resource.Drawable.ic_action_md : Resource.Drawable.ic_action_no_md);
			if (enabled)
			{
				_codeEnabled.Value = false;
			}
			UpdateMessageTypeIndicator();
		}

		private void HandleCodeChanged(bool enabled)
		{
			_codeButton.SetDrawableLeft(enabled ? Resource.Drawable.ic_action_code : Resource.Drawable.ic_action_no_code);
			if (enabled)
			{
				_markdownEnabled.Value = false;
			}
			UpdateMessageTypeIndicator();
		}

		/// <summary>
		/// Markdown is checked first; with both flags off the text is null and the indicator is
		/// hidden.
		/// </summary>
		private void UpdateMessageTypeIndicator()
		{
			_messageTypeIndicator.Text =
				_markdownEnabled.Value ? "Markdown is on" :
				_codeEnabled.Value ? "Code is on" : 
				null;

			_messageTypeIndicator.SetVisibleOrGone(!string.IsNullOrEmpty(_messageTypeIndicator.Text));
		}

		/// <summary>
		/// Each click flips the captured flag, and its Changed handlers react to the new value.
		/// </summary>
		private EventHandler ToggleOnClick(Observable<bool> property)
		{
			return (sender, e) => property.Value = !property.Value;
		}

		/// <summary>
		/// The keyboard opening closes the messaging menu.
		/// </summary>
		void HandleKeyboardVisibleChanged(bool visible)
		{
			if (visible && View != null)
			{
				HideMessagingMenu();
			}
		}

		/// <summary>
		/// Stores text and caret on the chat on every edit or selection change; the send button
		/// also needs _historyLoaded.
		/// </summary>
		private void UpdateInputText()
		{
			var text = _inputView.Text;
			_chat.SetInputText(text, _inputView.SelectionStart);
			_sendButton.Enabled = !String.IsNullOrWhiteSpace(text) && _historyLoaded.Value;
		}

	    public override void OnPause()
	    {
	        base.OnPause();
            if (View == null) return;
            // Moving focus to focus_eater takes it from the message field, whose FocusChange
            // handler then hides the keyboard.
            var focusTaker = View.FindViewById(Resource.Id.focus_eater);
            if (focusTaker == null) return;
            focusTaker.RequestFocus();
        }

		public override void OnResume()
		{
			base.OnResume();

			// The notification is refreshed only when ClearRoom reports that it cleared something.
			if (UnreadMessageCollection.ClearRoom(_chatId))
			{
                NotificationCreator.UpdateNotification(Activity);
			}
		}

		void ShowAccessDeniedIfNeeded()
		{
		}

		void HandleActionsClick(object sender, EventArgs e)
		{
            // If there's an existing editable message, we can show 
            // the rarely-used Edit Last Message button
            var lastEditableMessageExists = _chat.LastEditableMessage != null;
            _editLastMessageButton.SetVisibleOrGone(lastEditableMessageExists);
            _editLastMessageButtonExtras.SetVisibleOrGone(lastEditableMessageExists);

            // Showing the menu requires hiding the keyboard
		    RunWithoutKeyboard(() =>
		    {
                // Change LayoutParams of the menu to be positioned above 
                // our input container's height
                _messagingMenuContainer.Visibility = ViewStates.Visible;
                var layoutParameters = (FrameLayout.LayoutParams)_messagingMenu.LayoutParameters;
                // Sets the menu's bottom margin to the current height of the input container.
                layoutParameters.BottomMargin = View.FindViewById(Resource.Id.input_container).Height;
                _messagingMenu.LayoutParameters = layoutParameters;

                // Then show and animate it
                var scale = new ScaleAnimation(0, 1, 0, 1,
                    Dimension.RelativeToSelf, 0,
                    Dimension.RelativeToSelf, 1.0f);
                scale.Duration = 150;
                scale.FillAfter = true;
                _messagingMenu.Animation = scale;
            });
		}

		/// <summary>
		/// If the keyboard is up, a handler removes itself on the next visibility change and calls
		/// this again, so the action runs once the host reports the keyboard hidden, and the hide
		/// is repeated if it is still shown.
		/// </summary>
		void RunWithoutKeyboard(Action a)
		{
            if (_chatsHost.IsKeyboardVisible)
            {
                Action<bool> handler = null;
                handler = (bool keyboardVisible) =>
                {
                    _chatsHost.KeyboardVisibleChanged -= handler;
                    RunWithoutKeyboard(a);
                };

                _chatsHost.KeyboardVisibleChanged += handler;
                _chatsHost.HideKeyboard();
            }
            else
            {
                a();
            }
		}

        /// <summary>
        /// Static because it only uses the sender: losing focus hides the keyboard.
        /// </summary>
        static void HandleMessageFieldFocusChange(object sender, View.FocusChangeEventArgs e)
        {
            if (!e.HasFocus) { ((View)sender).HideKeyboard(); }
        }

		/// <summary>
		/// The typing names are shown through the host, and only while a view and a host exist.
		/// </summary>
		void UpdateTyping(IList<string> typingNames)
		{
			if (View == null || _chatsHost == null) { return; }
			_chatsHost.ShowTyping(_chat, typingNames);
		}

		/// <summary>
		/// Paging is driven by the web view: reaching the top asks the chat for more history.
		/// </summary>
		void HandleScrolledToTop()
		{
			_chat.RequestMoreHistory();
		}

        /// <summary>
        /// A BehaviorSubject so that the CombineLatest in AttachChat gets the current value at
        /// once; it starts false.
        /// </summary>
        readonly ISubject<bool> _isEditing = new BehaviorSubject<bool>(false);

		/// <summary>
		/// Toggles edit mode: if editing, it restores the chat's default type, clears the field and
		/// leaves edit mode; otherwise it loads LastEditableMessage, and does nothing if there is
		/// none.
		/// </summary>
		void ToggleEditLastMessage()
		{

			if (_lastMessage != null)
			{
			    CurrentMessageType = _chat.HasMarkdownByDefault ? MessageType.Markdown : MessageType.Text;
				_inputView.Text = string.Empty;
				_lastMessage = null;
			    _isEditing.OnNext(false);
				return;
			}

			_lastMessage = _chat.LastEditableMessage;
			if (_lastMessage != null)
			{
				var text = _lastMessage.Plain;
				_inputView.Text = text;
				// Places the caret after the last character.
				_inputView.SetSelection(text.Length);
				CurrentMessageType = _lastMessage.MessageType;

				_inputView.ShowKeyboard();

			    _isEditing.OnNext(true);
			}
		}

		/// <summary>
		/// The getter prefers markdown; the setter writes both flags, so Text clears both and Code
		/// sets only code, which turns markdown off through HandleCodeChanged.
		/// </summary>
		MessageType CurrentMessageType
		{
			get
			{
				return _markdownEnabled.Value ? MessageType.Markdown :
				_codeEnabled.Value? MessageType.Code : MessageType.Text;
			}
			set
			{
				_markdownEnabled.Value = MessageType.Markdown == value;
				_codeEnabled.Value = MessageType.Code == value;
			}
		}

		/// <summary>
		/// Trailing whitespace is trimmed and whitespace-only text is not sent, but edit state is
		/// reset anyway; code mode is switched off after each send while markdown stays.
		/// </summary>
		void Send(object sender, EventArgs e)
		{
				if (!String.IsNullOrWhiteSpace(_inputView.Text))
				{
                    _chat.SendMessage(_inputView.Text.TrimEnd(), CurrentMessageType, _lastMessage);
					_inputView.Text = string.Empty;
				}
				_lastMessage = null;
				_codeEnabled.Value = false;
			    _isEditing.OnNext(false);
		}

		public override void OnSaveInstanceState(Bundle outState)
		{
			base.OnSaveInstanceState(outState);
			// The Photographer state comes back in OnCreate and the input view in OnViewCreated.
			if (_photographer != null) { _photographer.SaveState(outState); }

			if (View != null && _inputView != null)
			{
				ReflectionTools.SaveView(this, () => _inputView, outState);
			}
		}

		/// <summary>
		/// The WebView argument is unused; 500 ms after the web view has initialised, setting
		/// _historyLoaded enables input through its Changed handler.
		/// </summary>
		async void EnableInput(Android.Webkit.WebView dummy)
		{
			await System.Threading.Tasks.Task.Delay(500);
			_historyLoaded.Value = true;
		}

		void HandleUploadProgressChanged(double progress)
		{
			var progressFragment = _chatsHost.GetProgressFragment();
			// Does nothing when the host has no progress fragment.
			progressFragment?.SetProgress(progress);
		}

		/// <summary>
		/// Runs at once if a view exists; otherwise OnViewCreated runs it later.
		/// </summary>
		void RunWithView(Action a)
		{
			if (View != null)
			{
				a();
			}
			else
			{
				_runWithViewQueue.Add(a);
			}
		}

		void HandleUploadFinished(string url)
		{
			_chatsHost.HideProgressDialog();
			// A null url only closes the dialog.
			if (url == null) { return; }
			RunWithView(() => InsertFileLink(url));
		}

		/// <summary>
		/// Inserts the url at the caret with single spaces around it: for "see more" with the caret
		/// at 4, pre is "see" and post "more", giving "see url more", and the caret goes to
		/// 3+url.Length+2, just after the space that follows the url.
		/// </summary>
		void InsertFileLink(string url)
		{
			var messageField = View.FindViewById<EditText>(Resource.Id.messageField);
			var text = messageField.Text;
			int selectionStart = messageField.SelectionStart;

			var preInsert = text.Substring(0, selectionStart).Trim();
			var postInsert = text.Substring(selectionStart, text.Length - selectionStart).TrimStart();

			var newText = new System.Text.StringBuilder();
			if (preInsert.Length > 0)
			{
				newText.Append(preInsert).Append(' ');
			}
			newText.Append(url);
			newText.Append(' ').Append(postInsert);

			messageField.Text = newText.ToString();
			messageField.SetSelection(preInsert.Length + url.Length + ((preInsert.Length > 0) ? 2 : 1));
			messageField.RequestFocus();
		}

		void HandleUploadStarted()
		{
			// Cancelable; the fragment's OnCancel, from ICancelListener, cancels the upload.
			_chatsHost.ShowProgressDialog(cancelable: true, indeterminate: false);
		}

		public override void OnActivityResult(int requestCode, int resultCode, Intent data)
		{
			// The Photographer handles its own requests; only an Ok PickFile result with data
			// uploads the returned content URI.
			if (_photographer.OnActivityResult(requestCode, resultCode, data))
			{
				return;
			}
			if (resultCode == (int)Android.App.Result.Ok)
			{
				if (requestCode == RequestCodes.PickFile)
				{
					if (data != null)
					{
						_uploader.UploadFile(data.Data);
					}
				}
			}
		}
			
		void SelectFileForUploading()
		{
			// Lets the user pick any MIME type among openable content, through a chooser.
			Intent intent = new Intent(Intent.ActionGetContent)
					.SetType("*/*")
					.AddCategory(Intent.CategoryOpenable);

			StartActivityForResult(
					Intent.CreateChooser(intent, "Select File"),
					RequestCodes.PickFile);
		}

		static class FragmentTags
		{
			public const string NoiseLevel = "NoiseLevel";
		}

		override
		public bool OnOptionsItemSelected(IMenuItem item)
		{
			switch (item.ItemId)
			{
			case Resource.Id.noiseLevel:
				ShowNoiseLevelSelectionDialog();
				return true;
			case Resource.Id.chatSearch:
				// The search activity gets the chat id under the key "0".
				StartActivity(new Intent(Activity, typeof(ChatSearchActivity)).AddString("0", _chat.Id));
				return true;
			default:
				return base.OnOptionsItemSelected(item);
			}
		}

		public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
		{
			base.OnCreateOptionsMenu(menu, inflater);

			// No menu is inflated until a chat is attached.
			if (_chat == null)
			{
				return;
			}

			bool accessDenied = _chat.IsAccessDenied;

			inflater.Inflate(Resource.Menu.chat_menu, menu);
			var noiseMenuItem = menu.FindItem(Resource.Id.noiseLevel);

			var forum = _chat.RosterItem as Forum;
			// The noise level item shows only for forums the user can access, and then with the
			// forum's current icon.
			if (forum == null || accessDenied)
			{
				// AdHoc and one-on-one chats can't change noise level
				noiseMenuItem.SetVisible(false);
			}
			else
			{
				var noiseIconId = forum.GetNoiseIconId();
				noiseMenuItem.SetIcon(noiseIconId);
			}

			if (accessDenied)
			{
				// Can't search if there's no history
				menu.FindItem(Resource.Id.chatSearch).SetVisible(false);
			}
		}

		void ShowNoiseLevelSelectionDialog()
		{
			if (_chat == null)
			{
				return;
			}
			// The menu item is visible only for accessible forums, and the direct cast relies on
			// this.
			var forum = (Forum)_chat.RosterItem;
			NoiseSelectionFragment.Show(ChildFragmentManager, forum, FragmentTags.NoiseLevel);
		}


		void ISingleChoiceListener.ItemSelected(int index, String tag)
		{
			switch (tag)
			{
			case FragmentTags.NoiseLevel:
				// Index 0 maps to Follow, 1 to Auto, 2 to Watch and any other index to Ignore; an
				// unknown tag throws.
				var noiseLevel = index == 0 ? NoiseLevel.Follow :
					index == 1 ? NoiseLevel.Auto : 
					index == 2 ? NoiseLevel.Watch :
					NoiseLevel.Ignore;
				_chat.SetNoiseLevel(noiseLevel);
				break;
			default:
				throw new ArgumentOutOfRangeException("tag");
			}
		}


        #region ICancelListener

        /// <summary>
        /// Called when the cancelable upload dialog is cancelled.
        /// </summary>
        public void OnCancel()
        {
            _uploader.CancelUpload();
        }

        #endregion
    }
}
