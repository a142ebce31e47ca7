/*
 * Presents one conversation to the UI, keeping its message list in History in sync with a local
 * SQLite cache and with the server over a socket. History is filled from cached pages first, then
 * from server pages and live messages, and timestamp gaps get silence markers plus a trailing
 * "just now" marker that a timer later turns into a silence marker. The class also tracks
 * off-the-record state, typing users, drafts, @mention completions, read markers, link previews,
 * pinning and uploads. The constructor wires events and subscriptions that Close undoes. Handlers
 * run on socket and thread-pool callbacks, so History is touched only under its SyncRoot lock or
 * RunWithLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using SQLite.Net;
using SQLite.Net.Attributes;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Jalvotec.Core
{
    public class Chat
    {
        /// <summary>
        /// Page size for both cached history queries and the "limit" sent to the server, so a page
        /// has the same size from either source.
        /// </summary>
        private const int HistoryPageSize = 25;
        /// <summary>
        /// Timestamp gap above which a silence marker goes between two messages; it is also the
        /// timer delay in milliseconds (300000 ms, five minutes).
        /// </summary>
        private const long MaxSilenceSpan = 300000;
        private SQLiteConnection _sqlConnection;
        private Socket _socket;
        private readonly ChatMessageReceiver _chatMessageReceiver;
        private readonly SearchManager _searchManager;
        private readonly RosterItemManager _rosterItemManager;
        private readonly string _device;
        /// <summary>
        /// Changed only by SetOTRFromServer; the public setter just asks the server to switch.
        /// </summary>
        private bool _isOffTheRecord = false;
        public readonly IObservable<bool> CanEnableOTRObservable;
        /// <summary>
        /// Mirrors the latest CanEnableOTRObservable value and gates the IsOffTheRecord setter.
        /// </summary>
        private bool _canChangeOffTheRecord;
		public readonly IObservable<bool> IsLoading;
		public readonly string Id;
		public readonly string RawId;
		/// <summary>
		/// Latest roster snapshot, read by GetAllowedMentions to build the mention list.
		/// </summary>
		private IReadOnlyList<RosterItem> _allRosterItems = ReadOnlyCollections<RosterItem>.Empty;
		/// <summary>
		/// Together with _isScrolledToBottom this decides AutoMarkAsRead: messages count as read
		/// only while the chat is visible and scrolled to the bottom.
		/// </summary>
		private bool _isVisible = true;
		private bool _isScrolledToBottom = true;
		private bool _autoMarkAsRead = true;
		/// <summary>
		/// ReplaySubject of size one, so a view that subscribes to IsLoading late still gets the
		/// current state.
		/// </summary>
		private readonly ISubject<bool> _isLoading = new ReplaySubject<bool>(1);
		private readonly ISubject<bool> _otrSubject = new BehaviorSubject<bool>(false);
		/// <summary>
		/// Replays the last text and caret, so a view that attaches after LoadDraft or
		/// InsertMention still receives them.
		/// </summary>
		private ISubject<Tuple<string, int>> _inputText = new ReplaySubject<Tuple<string, int>>(1);
		private readonly ISubject<RosterItem> _rosterItemSubject = new ReplaySubject<RosterItem>(1);
		/// <summary>
		/// Built once on a background task in InitializeMentionsAndDraft; until then mention
		/// completions and encoding see an empty list.
		/// </summary>
		private IReadOnlyList<Mention> _allowedMentions = ReadOnlyCollections<Mention>.Empty;
		/// <summary>
		/// Disposed together by Close.
		/// </summary>
		private readonly IList<IDisposable> _subscriptions = new List<IDisposable>();
        /// <summary>
        /// Fires MaxSilenceSpan after the newest message, and HandleSilenceTimerCompleted then
        /// swaps the trailing "just now" marker for a silence marker.
        /// </summary>
        private readonly Timer _silenceTimer = new Timer();
        /// <summary>
        /// Anchor seq of the last RequestMoreHistory call, kept so the same older page is not
        /// requested twice before History grows.
        /// </summary>
        private long? _requestedHistorySeq;
		public readonly HistoryCollection<DecodedMessage> History = new HistoryCollection<DecodedMessage>();
		public readonly bool IsDialog;
        private readonly Uploader _uploader;

		/// <summary>
		/// Order matters here: RawId needs CurrentAccount, and the roster subscription is made
		/// before InitializeMentionsAndDraft starts, so RosterItem and _allRosterItems are already
		/// set when the roster emits on subscription. The OTR flag is loaded without saving back,
		/// because it came from the database.
		/// </summary>
		internal Chat(Socket socket, SQLiteConnection sqlConnection, ChatMessageReceiver chatMessageReceiver, RosterItemManager rosterItemManager, Uploader uploader, SearchManager searchManager, string chatId, bool isDialog, string device)
		{
            _socket = socket;
            // DistinctUntilChanged drops repeated states, since several paths push true or false
            // more than once per load.
            IsLoading = _isLoading.AsObservable().DistinctUntilChanged();
            _device = device;
			_rosterItemManager = rosterItemManager;
			IsDialog = isDialog;
            _uploader = uploader;
            _searchManager = searchManager;
            _sqlConnection = sqlConnection;
			_chatMessageReceiver = chatMessageReceiver;
			_chatMessageReceiver.HistoryPageReceived += HandleHistoryPageReceived;
			_chatMessageReceiver.MessageReceived += HandleMessageReceived;
			Id = chatId;
			// Dialogs go on the wire under a combined id of the peer and the current account (see
			// GetDialogId); rooms use their own id.
			RawId = IsDialog ? GetDialogId(Id, _rosterItemManager.CurrentAccount.Id) : Id;
			_subscriptions.Add(_rosterItemManager.RosterItems.Subscribe(UpdateRosterItem));
			InitializeMentionsAndDraft();
            _silenceTimer.Completed += HandleSilenceTimerCompleted;
            // Re-evaluated on each Teams emission and reads the current RosterItem, so it follows
            // both team and roster changes.
            CanEnableOTRObservable = _rosterItemManager.Teams.Select(t => RosterItem != null && RosterItem.OtrEnabled);
			_subscriptions.Add(CanEnableOTRObservable.Subscribe(x =>
			{
				_canChangeOffTheRecord = x;
			}));
            _subscriptions.Add(_socket.ReceivedMessage.Subscribe(ReceiveMessage));
            SetupTyping();

            // Get the local OTR setting first, if it exists assume that we're in that.
            SetOTRFromServer(LoadOTR(), false);
		}


		/// <summary>
		/// Write-only, and each write recomputes AutoMarkAsRead from both flags.
		/// </summary>
		public bool IsVisible { 
			set { 
				_isVisible = value;
                AutoMarkAsRead = _isVisible && _isScrolledToBottom;
			} 
		}

		public bool IsScrolledToBottom {
			set {
				_isScrolledToBottom = value;
                AutoMarkAsRead = _isVisible && _isScrolledToBottom;
			}
		}

		/// <summary>
		/// Only a change from false to true triggers UpdateRead, so messages that came in while
		/// hidden or scrolled up are marked read as soon as the user sees them.
		/// </summary>
		internal bool AutoMarkAsRead {
			get { return _autoMarkAsRead; }
			set {
				if (value != _autoMarkAsRead) {
					_autoMarkAsRead = value;
					if (value) {
						UpdateRead ();
					}
				}
			}
		}

		public IObservable<bool> OffTheRecordChanged {
			get { return _otrSubject; }
		}

        /// <summary>
        /// The setter does not change the state itself. It sends an on/off request, and the state
        /// changes later when an "on_record"/"off_record" message or a history page reaches
        /// SetOTRFromServer. The request is ignored if the team does not allow OTR or the value is
        /// unchanged.
        /// </summary>
        public bool IsOffTheRecord
        {
			get { return _isOffTheRecord; }
			set { 
                if (_canChangeOffTheRecord && value != _isOffTheRecord)
                {
                    SendOTR(value);
                }
			}
		}
        public IObservable<bool> IsPinnedChanged
        {
            // Re-reads IsPinned on each non-null account emission. Pinning is stored in the
            // account profile per chat Id and device.
            get { return _rosterItemManager.Account.NotNull().Select(_ => IsPinned); }
        }

        public void TogglePinned()
        {
            IsPinned = !IsPinned;
        }

        public bool IsPinned
        {
            get { return _rosterItemManager.CurrentAccount.Profile.GetChatPinned(Id, _device); }
            set { _rosterItemManager.CurrentAccount.Profile.SetChatPinned(Id, value, _device); }
        }

        /// <summary>
        /// Acts only on a change: it notifies OffTheRecordChanged and, unless doSave is false,
        /// writes the flag to the database.
        /// </summary>
        private void SetOTRFromServer(bool isOTR, bool doSave = true)
        {
            if (isOTR != _isOffTheRecord)
            {
                _isOffTheRecord = isOTR;
                _otrSubject.OnNext(isOTR);
                if (doSave)
                {
                    SaveOTR(_isOffTheRecord);
                }
            }
        }

        /// <summary>
        /// The flag is stored as the presence of a row keyed by chat Id: it is inserted when off
        /// the record and deleted otherwise.
        /// </summary>
        private void SaveOTR(bool isOffTheRecord)
        {
            var record = new OTRChatRecord() { OTRChatId = Id };
            if (isOffTheRecord)
            {
                _sqlConnection.RunInLockAndMeasure(() =>
                {
                    _sqlConnection.InsertOrReplaceTyped(record);
                });
            }
            else
            {
                _sqlConnection.RunInLockAndMeasure(() =>
                {
                    _sqlConnection.Delete(record);
                });
            }
        }

        private bool LoadOTR()
        {
            return _sqlConnection.RunInLockAndMeasure(() =>
            {
                return _sqlConnection.Table<OTRChatRecord>().Any(c => c.OTRChatId == Id);
            });
        }

        /// <summary>
        /// Does nothing when no account is signed in; the chat's state changes only when the
        /// server's reply comes back.
        /// </summary>
        private void SendOTR(bool isOTR)
        {
            var account = _rosterItemManager.CurrentAccount;
            if (account == null) return;

            var m = new UnicastMessageData()
            {
                Type = isOTR ? "off_record" : "on_record",
                RoomId = RawId,
                From = new AccountData { Id = account.Id }
            };

            _socket.Send(m);
        }

        public IObservable<Tuple<string, int>> InputText { get { return _inputText.AsObservable(); } }

        public bool IsAccessDenied { get { return false; } }
        public IObservable<RosterItem> RosterItemObservable { get { return _rosterItemSubject; } }
        public RosterItem RosterItem { get; private set; }

        /// <summary>
        /// Newest message the user sent that can still be edited, or null; SendMessage turns it
        /// into an edit by copying its seq.
        /// </summary>
        public DecodedMessage LastEditableMessage
        {
            get { return History.RunWithLock(h => h.LastOrDefault(m => m.IsFromSelf && m.IsEditable)); }
        }

        public bool HasMarkdownByDefault
        {
            get
            {
                var account = _rosterItemManager.CurrentAccount;
                return account != null && account.Profile.Markdown;
            }
        }

        /// <summary>
        /// Other socket message types are ignored here. Room filtering happens in
        /// ReceiveTypingMessage, and previews match by message seq.
        /// </summary>
        private void ReceiveMessage(UnicastMessageData m)
        {
            switch (m.Type)
            {
                case "typing":
                case "reset_typing":
                    ReceiveTypingMessage(m);
                    break;
                case "sync":
                    TryExtractPreviews(m);
                    break;
            }
        }


		/// <summary>
		/// Reads params.preview.value for a URL (thumbnail_url first, then url) and a type, and
		/// accepts only "photo". The target message is then found from message_seq, href and
		/// href_index, and all three are needed. A missing "type" or a failed conversion throws and
		/// is swallowed, so a bad preview reply only skips that preview.
		/// </summary>
		private void TryExtractPreviews(UnicastMessageData m)
		{
			var data = m.Params;
			if (data == null) {
				return;
			}
			var preview = data ["preview"];
			if (preview == null) {
				return;
			}
			var value = preview ["value"];
			if (value == null) {
				return;
			}
			try {
				// If neither key is present the left side is null, the Value call throws, and the
				// catch below ends handling.
				var url = (value ["thumbnail_url"] ?? value ["url"]).Value<string> ();
				if (string.IsNullOrWhiteSpace (url)) {
					return;
				}
				var type = value ["type"].Value<string> ();
				if (type != "photo") {
					// we don't as yet know what to do with other preview types
					return;
				}
				var previewData = new PreviewData () {
					Url = url,
					Type = type
				};
				var messageSeq = preview ["message_seq"];
				var href = preview ["href"];
				var hrefIndex = preview ["href_index"];
				if (messageSeq != null && href != null && hrefIndex != null) {
					previewData.MessageSeq = messageSeq.Value<long> ();
					previewData.Href = href.Value<string> ();
					previewData.HrefIndex = hrefIndex.Value<long> ();
					NotifyPreviewData (previewData);
				}
			} catch (Exception) {
				// it's ok for message handling to fail
			}
		}

		/// <summary>
		/// Matches the message by seq and by the href at href_index. For example, a preview with
		/// seq 42 and index 1 updates the message with seq 42 whose Hrefs[1] equals the href. The
		/// Count check keeps the index in range. AddPreview returning false means nothing changed,
		/// so nothing is written. The database write happens after the History lock is released.
		/// </summary>
		private void NotifyPreviewData(PreviewData previewData)
		{
			DecodedMessage updatedMessage = null;
			History.RunWithLock (h =>
				{
					var idx = h.FindIndex(m => m.Seq == previewData.MessageSeq
					    && m.Seq != null && m.Hrefs.Count > previewData.HrefIndex
					    && m.Hrefs[(int)previewData.HrefIndex] == previewData.Href, 0);
					if (idx >= 0)
					{
						var message = h[idx];
						if (message.AddPreview(previewData))
						{
							h.UpdateAt(idx, message);
							updatedMessage = message;
						}
					}
				});
			if (updatedMessage != null)
			{
                _sqlConnection.RunInLockAndMeasure(() =>
                {
					_sqlConnection.RunInTransaction(() =>
						{
							// just update DB, don't notify anybody
							_chatMessageReceiver.UpdateMessageInDB(updatedMessage);
						});
                });
			}
		}

        /// <summary>
        /// async void on the thread pool, so the constructor returns before mentions and the draft
        /// exist. Mentions are computed before InitializeMentions subscribes to text changes, and
        /// LoadDraft pushes the saved draft last.
        /// </summary>
        private async void InitializeMentionsAndDraft()
        {
            await Task.Run(() =>
            {
                _allowedMentions = GetAllowedMentions();
                InitializeMentions();
                LoadDraft();
            });
        }

        /// <summary>
        /// Runs only if the "just now" marker is still last. The marker is replaced by a silence
        /// marker stamped with the preceding message's time, and a seq-less message with no
        /// timestamp is skipped.
        /// </summary>
        private void HandleSilenceTimerCompleted()
        {
            History.RunWithLock(h =>
                {
                    if (DeleteJustNow())
                    {
                        var lastMessage = h[h.Count - 1];
                        if (lastMessage.Ts == null)
                        {
                            // timestamp is lost, ignore
                            return;
                        }
                        h.Add(new SilenceMessage(lastMessage.Ts.Value));
                    }
                });
        }

        /// <summary>
        /// Looks the item up again by Id on every roster emission and pushes it even when
        /// unchanged; allItems is stored for mention building.
        /// </summary>
        private void UpdateRosterItem(IReadOnlyList<RosterItem> allItems)
        {
            RosterItem = GetMatchingRosterItem();
            _rosterItemSubject.OnNext(RosterItem);
            _allRosterItems = allItems;
        }


        private RosterItem GetMatchingRosterItem()
        {
            return _rosterItemManager.GetItemById(Id);
        }

		/// <summary>
		/// In a dialog only the peer can be mentioned. In a room, the list holds dialogs of members
		/// of the same team, limited to the room's member list when the room is restricted,
		/// followed by that team's unrestricted, non-support rooms plus this room. Each group is
		/// sorted by CreateKey, and dialogs come first.
		/// </summary>
		private IReadOnlyList<Mention> GetAllowedMentions()
		{
			if (IsDialog) {
				return ListTools.AsReadOnlyCollection (new Mention (Id, RosterItem.Name, RosterItem.NameColor, true, RosterItem.Icon, RosterItem.IconColor));
			}
            var roomRosterItem = (Forum)RosterItem;
            string roomTeamId = roomRosterItem.TeamId;
            bool isRestricted = roomRosterItem.IsRestricted;

			return _sqlConnection.RunInLockAndMeasure(() => {
				var dialogs = _allRosterItems.OfType<Dialog>().Where(d => d.Memberships.Any(m => m.TeamId == roomTeamId));
				if (isRestricted) {
					var restrictedMemberIds = roomRosterItem.RestrictedMemberIds.ToSet();
					dialogs = dialogs.Where(d => restrictedMemberIds.Contains(d.Id));
				}
				var rooms = _allRosterItems.OfType<Forum>().Where(r => r.TeamId == roomTeamId && (r.IsRestricted == false && r.IsSupport == false || r.Id == Id));
				var sortedItems = dialogs.OrderBy(a => a.CreateKey()).Concat<RosterItem>(rooms.OrderBy(a => a.CreateKey()));
				var mentions = sortedItems.Select(d => new Mention(d.Id, d.Name, d.NameColor,d is Dialog, d.Icon, d.IconColor ));
				return mentions.ToReadOnlyList();
			});
		}

		/// <summary>
		/// Sorts the two ids so both sides build the same id whatever the argument order: ("b",
		/// "a") gives "a-b".
		/// </summary>
		internal static string GetDialogId(string id0, string id1)
		{
			var ids = new[] {id0, id1}.OrderBy(id => id).ToArray();
			return ids[0] + '-' + ids[1];
		}

		/// <summary>
		/// Feeds the throttled pipeline set up in InitializeMentions. It does not push to
		/// _inputText, so the view's own typing is not echoed back.
		/// </summary>
		public void SetInputText(string text, int caretPosition)
		{
			var update = Tuple.Create (text, caretPosition);
			_textUpdates.OnNext (update);
		}

        public void InsertMention(string text, int caretPosition, MentionSuggestionInfo selectedMention)
        {
            int caretIndex = caretPosition - 1;


            var atIndex = text.LastIndexOf('@', caretIndex);
            var prefix = text.Substring(0, atIndex);
            var suffix = text.Substring(caretPosition, text.Length - caretPosition);

            var mentionName = selectedMention.Mention.Name;

            var newText = prefix + "@" + mentionName + " " + suffix;
            var newCaret = prefix.Length + mentionName.Length + 2;

			_inputText.OnNext (Tuple.Create(newText, newCaret));
		}

		/// <summary>
		/// A plain Subject with no replay, so updates pushed before InitializeMentions subscribes
		/// are not seen.
		/// </summary>
		private readonly ISubject<Tuple<string, int>> _textUpdates = new Subject<Tuple<string, int>> ();
		private readonly ISubject<IReadOnlyList<MentionSuggestionInfo>> _mentionCompletions = new ReplaySubject<IReadOnlyList<MentionSuggestionInfo>> (1);

		/// <summary>
		/// Seeds an empty completion list. DistinctUntilChanged drops repeated (text, caret)
		/// tuples, since tuples compare by value, and Throttle waits for 10 ms of quiet before
		/// passing on the last update.
		/// </summary>
		private void InitializeMentions()
		{
			_mentionCompletions.OnNext (ReadOnlyCollections<MentionSuggestionInfo>.Empty);
			_textUpdates.DistinctUntilChanged ().Throttle (TimeSpan.FromMilliseconds (10)).Subscribe (HandleInputTextChanged);
		}

        public IObservable<IReadOnlyList<MentionSuggestionInfo>> MentionCompletions { get { return _mentionCompletions.AsObservable(); } }

		/// <summary>
		/// The typing signal goes out on the caller's thread; saving the draft and computing
		/// completions run on the thread pool.
		/// </summary>
		private async void HandleInputTextChanged(Tuple<string, int> textUpdateInfo)
		{
            var text = textUpdateInfo.Item1;
            var caretIndex = textUpdateInfo.Item2;
            SendTyping(text);

            await Task.Run(() =>
                {
                    SaveDraft(text, caretIndex);
					var completions = GetMentionCompletions(text, caretIndex);
					_mentionCompletions.OnNext (completions);      
                });
		}

        /// <summary>
        /// Returns nothing when the caret is not inside a mention. Otherwise it keeps names
        /// containing the typed part anywhere, with prefix matches first (false sorts before true,
        /// and OrderBy is stable). For example, part "an" with names "Anna", "Dan" and "an" gives
        /// Anna, then Dan; the exact "an" is dropped by CheckMention.
        /// </summary>
        private IReadOnlyList<MentionSuggestionInfo> GetMentionCompletions(string text, int caretPosition)
        {
            var mentionPart = GetMentionPart(text, caretPosition);
            if (mentionPart == null)
            {
                return ReadOnlyCollections<MentionSuggestionInfo>.Empty;
            }
            mentionPart = mentionPart.ToLowerInvariant();

            var mentions = _allowedMentions.Select(m => CheckMention(m, mentionPart)).NotNull();
            var sortedMentions = mentions.OrderBy(m => !m.Mention.Name.StartsWith(mentionPart, StringComparison.OrdinalIgnoreCase));
            return ListTools.ToReadOnlyList(sortedMentions);
        }

        private static string GetMentionPart(string text, int cursorPosition)
        {
            for (int i = cursorPosition - 1; i >= 0; i--)
            {
                var c = text[i];
                if (c == '@')
                {
                    if (i == 0 || char.IsWhiteSpace(text[i - 1]))
                    {
                        return text.Substring(i + 1, cursorPosition - i - 1);
                    }
                }
                if (c == '\n')
                {
                    // end of paragraph
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// An exact match returns null so the name is not offered again. Otherwise the match range
        /// is [index, index+length): "Dan" with "an" gives 1 to 3.
        /// </summary>
        private static MentionSuggestionInfo CheckMention(Mention m, string part)
        {
            var name = m.Name;
            if (name.Equals(part, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var index = name.IndexOf(part, StringComparison.OrdinalIgnoreCase);
            return index < 0 ? null : new MentionSuggestionInfo(m, index, index + part.Length);
        }

        /// <summary>
        /// Shows cached messages first, then always asks the server for the newest page with the
        /// stored etag. The reply arrives through HandleHistoryPageReceived. Because of
        /// ConfigureAwait(false) the server request may be sent from a pool thread.
        /// </summary>
        public async void RequestHistory()
        {
			_isLoading.OnNext (true);
            await Task.Run(() => RequestHistoryFromDatabase()).ConfigureAwait(false);
            RequestHistoryFromServer(null);
        }

        /// <summary>
        /// Undoes the constructor's event and subscription wiring, stops the silence timer, and
        /// unpins the chat, writing the profile only if it was pinned.
        /// </summary>
        public void Close()
		{
			_chatMessageReceiver.HistoryPageReceived -= HandleHistoryPageReceived;
			_chatMessageReceiver.MessageReceived -= HandleMessageReceived;
			_subscriptions.UnsubscribeAll();
            _silenceTimer.Completed -= HandleSilenceTimerCompleted;
            _silenceTimer.Cancel();
            if (IsPinned)
            {
                IsPinned = false;
            }
		}

        /// <summary>
        /// With no beforeSeq this loads the newest page; otherwise it loads the page just older
        /// than beforeSeq. Rows are ordered by seq descending, skipped while seq is at least
        /// beforeSeq, cut to the page size, then reversed back to ascending order. Messages above
        /// the roster's ReadSeq are flagged new. When nothing is found, loading stays true and the
        /// caller is expected to go to the server.
        /// </summary>
        private bool RequestHistoryFromDatabase(long? beforeSeq = null)
        {
            if (beforeSeq == null)
                _isLoading.OnNext(true);

            var readSeq = RosterItem.ReadSeq;
            var messagesPage = _sqlConnection.RunInLockAndMeasure(() =>
                {
                    var query = _sqlConnection.Table<DecodedMessageRecord>().Where(m => m.ChatId == Id).OrderBy(m => m.Seq).Reverse();
                    if (beforeSeq != null)
                    {
                        // With beforeSeq 100 and stored seqs 120 down to 1, seqs 120 to 100 are
                        // skipped and 99 to 75 are returned.
                        query = query.SkipWhile(m => m.Seq >= beforeSeq.Value);
                    }
                    return query.Take(HistoryPageSize).Reverse().Select(m =>
                        {
                            var isNew = m.Seq > readSeq;
                            return new DecodedMessage(m, isNew);
                        }).ToList();
                });
            var anyMessages = messagesPage.Count > 0;
            if (anyMessages)
            {
                History.RunWithLock(
                    history =>
                    {
                        // The off-the-record notice is added only when this page starts an empty
                        // history.
                        if (history.Count == 0 && IsOffTheRecord)
                        {
                            messagesPage.Add(CreateOTRMessage());
                        }
                        // Passing the current history as "newer" checks the gap between this
                        // page's last message and the first shown message. With an empty history
                        // the page instead ends with a "just now" or silence marker from
                        // GetLastSilence.
                        var silencedPage = ListTools.ToReadOnlyCollection(InsertSilence(messagesPage, newer: history));
                        if (history.Count == 0)
                        {
                            history.ResetAll(silencedPage);
                        }
                        else
                        {
                            history.PrependRange(silencedPage);
                        }
                    });
                _isLoading.OnNext(false);
                // Only the initial load marks the chat as read; older pages do not.
                if (beforeSeq==null)
                {
                    UpdateRead();
                }
            }
            return anyMessages;
        }

        /// <summary>
        /// With a seq the request asks for the page before it; without one it sends the etag stored
        /// for this chat, which is null if none is stored. The reply is handled by
        /// HandleHistoryPageReceived through _chatMessageReceiver.
        /// </summary>
        internal void RequestHistoryFromServer(long? seq = null)
        {
            var m = new UnicastMessageData()
            {
                RoomId = RawId,
                Type = "sync",
                Params = new JObject()
            };
			JObject historyParams;
			m.Params ["history"] = historyParams = new JObject ();
			historyParams ["limit"] = HistoryPageSize;
            if (seq != null) historyParams["seq"] = seq.Value;
            else historyParams["etag"] = GetHistoryEtag(RawId);


            _socket.Send(m);
        }

        private string GetHistoryEtag(string chatId)
        {
            return _sqlConnection.RunInLockAndMeasure(() =>
                {
                    var etagRecord = _sqlConnection.Table<HistoryEtagRecord>().Where(x => x.ChatId == chatId).FirstOrDefault();
                    return etagRecord == null ? null : etagRecord.Etag;
                });
        }

        /// <summary>
        /// Uses the seq of the first message in History as the anchor. Repeated calls with the same
        /// anchor return early until the older page has been prepended. Cached rows are tried
        /// first, and the server is asked only when the cache has nothing older.
        /// </summary>
        public async void RequestMoreHistory()
        {
            long? firstMessageSeq;
            lock (History.SyncRoot)
            {
                if (History.Count == 0) return;
                if (_requestedHistorySeq == History[0].Seq) return;
                // give it a chance to finish loading from cache.
                firstMessageSeq = _requestedHistorySeq = History[0].Seq;
            }
            _isLoading.OnNext(true);
            var isSuccess = await Task.Run(() => RequestHistoryFromDatabase(firstMessageSeq)).ConfigureAwait(false);
            if (isSuccess)
            {
                _isLoading.OnNext(false);
            }
            else
            {
                // not found in cache, ask from the server
                RequestHistoryFromServer(firstMessageSeq);
            }
        }

        /// <summary>
        /// Compares the page with the messages in History that have a seq. An older page is
        /// prepended. A page that overlaps the tail replaces History from the overlap onward. Any
        /// other page reaching at least the current last seq replaces History completely. For
        /// example, with current seqs 50 to 74: page 40–49 is prepended, 60–90 overlaps, 80–100
        /// resets, and 30–60 fits no branch and is not inserted, though reads and previews are
        /// still processed. An empty page only matters when History is empty, where it ends loading
        /// with an empty list.
        /// </summary>
        private void HandleHistoryPageReceived(string chatId, IList<DecodedMessage> page, bool isOTR)
        {
            if (chatId != Id)
                return;
            _isLoading.OnNext(false);
            lock (History.SyncRoot)
            {
                if (page.Count == 0)
                {
                    if (History.Count == 0)
                    {
                        History.ResetAll(ReadOnlyCollections<DecodedMessage>.Empty);
                        SetOTRFromServer(isOTR);
                    }
                    return;
                }

                var currentMessagesWithSequence =
                    History.Where(m => m.Seq != null).ToList();
                bool noCurrentMessages = currentMessagesWithSequence.Count == 0;
                var lastCurrentSeq =
                    noCurrentMessages ? int.MinValue : currentMessagesWithSequence.Last().Seq.Value;
                var firstCurrentSeq =
                    noCurrentMessages ? int.MaxValue : currentMessagesWithSequence.First().Seq.Value;

                var oldHistory = History;

                var newLastSeq = page.Last(m => m.Seq != null).Seq.Value;
                var newFirstSeq = page.First(m => m.Seq != null).Seq.Value;

                if (newLastSeq < firstCurrentSeq)
                {
                    // old message page, e.g. restoring history after memory clean-up
                    var insertedPage = ListTools.ToReadOnlyCollection(InsertSilence(page, currentMessagesWithSequence));
                    if (noCurrentMessages)
                    {
                        History.ResetAll(insertedPage);
                        SetOTRFromServer(isOTR);
                    }
                    else
                    {
                        History.PrependRange(insertedPage);
                    }
                }
                else if (newFirstSeq <= lastCurrentSeq && newFirstSeq >= firstCurrentSeq && newLastSeq >= lastCurrentSeq)
                {
                    // overlapping page, e.g. offline mode
                    DeleteJustNow();
                    // Truncation starts at the first message with a seq at or after the page's
                    // first seq, stepping back one more if a silence marker sits just before it so
                    // the marker is rebuilt.
                    var insertStartIndex = oldHistory.FindIndex(m => m.Seq != null && m.Seq.Value >= newFirstSeq, 0);
                    if (insertStartIndex > 0 && oldHistory[insertStartIndex - 1] is SilenceMessage)
                    {
                        insertStartIndex--;
                    }
                    History.DeleteToEnd(insertStartIndex);
                    // The truncated History is the "older" neighbour; no newer neighbour is given,
                    // so the page ends with a fresh "just now" or silence marker.
                    History.AppendRange(ListTools.ToReadOnlyCollection(InsertSilence(page, older: History)));
                    SetOTRFromServer(isOTR);
                }
                else if (newLastSeq >= lastCurrentSeq)
                {
                    History.ResetAll(ListTools.ToReadOnlyCollection(InsertSilence(page)));
                    SetOTRFromServer(isOTR);
                }
            }
            UpdateRead();
            RetrievePreviews(page);
        }

        /// <summary>
        /// If the last message is older than the span, a silence marker is returned. Otherwise the
        /// "just now" marker is returned and the timer is started for the remaining time. For
        /// example, a message 100000 ms old starts a 200000 ms timer. With no timestamp the
        /// difference is null, so "just now" is returned and no timer starts.
        /// </summary>
        private DecodedMessage GetLastSilence(DecodedMessage lastMessage)
        {
            if (ShouldInsertSilenceBetween(lastMessage.Ts, DateTimeExtension.ToTimestamp(DateTime.UtcNow)))
            {
                return new SilenceMessage(lastMessage.Ts.Value);
            }
            long? diff = MaxSilenceSpan - (DateTimeExtension.ToTimestamp(DateTime.UtcNow) - lastMessage.Ts);
            if (diff != null)
            {
                _silenceTimer.Start(TimeSpan.FromMilliseconds(diff.Value));
            }
            return JustNowMessage.Instance;
        }


        /// <summary>
        /// Null timestamps never produce silence, and the gap must strictly exceed the span.
        /// </summary>
        private static bool ShouldInsertSilenceBetween(long? previousTs, long? currentTs)
        {
            var diff = currentTs - previousTs;
            return (diff != null && diff.Value > MaxSilenceSpan);
        }

        /// <summary>
        /// Never places a marker next to an existing silence marker, which avoids doubled markers.
        /// </summary>
        private static bool ShouldInsertSilenceBetween(DecodedMessage previous, DecodedMessage current)
        {
            if (previous == null || current == null || previous.Type == "silence" || current.Type == "silence")
            {
                return false;
            }
            return ShouldInsertSilenceBetween(previous.Ts, current.Ts);
        }

        /// <summary>
        /// A local "off_record" notice stamped with the current time; it is shown in History but
        /// never stored.
        /// </summary>
        private DecodedMessage CreateOTRMessage()
        {
            var ts = DateTimeExtension.ToTimestamp(DateTime.UtcNow);
            return new DecodedMessage(Id, null, null, "off_record", false, null, ts, "text");
        }

        private static void SetToNullIfSilence(ref DecodedMessage message)
        {
            if (message != null && message.Type == "silence")
            {
                message = null;
            }
        }

        /// <summary>
        /// A lazy iterator that yields the page with silence markers before the first message
        /// (checked against older's last), between messages, and after the last message (checked
        /// against newer's first). Silence-marker neighbours are ignored. With no newer neighbour
        /// it ends with GetLastSilence, which may start the timer when enumerated, so callers make
        /// a collection from it. For example, timestamps 0, 100000 and 500000 give m0, m1,
        /// Silence(100000), m2.
        /// </summary>
        private IEnumerable<DecodedMessage> InsertSilence(IList<DecodedMessage> messagesPage,
                                                          IEnumerable<DecodedMessage> newer = null,
                                                          IEnumerable<DecodedMessage> older = null)
        {
            if (messagesPage.Count == 0)
            {
                yield break;
            }
            newer = newer ?? Enumerable.Empty<DecodedMessage>();
            older = older ?? Enumerable.Empty<DecodedMessage>();
            var messageBefore = older.LastOrDefault();
            var messageAfter = newer.FirstOrDefault();
            SetToNullIfSilence(ref messageBefore);
            SetToNullIfSilence(ref messageAfter);
            var firstMessage = messagesPage[0];
            var lastMessage = messagesPage.Last();
            if (messageBefore != null && ShouldInsertSilenceBetween(messageBefore, firstMessage))
            {
                yield return new SilenceMessage(messageBefore.Ts.Value);
            }
            yield return firstMessage;
            for (var i = 1; i < messagesPage.Count; i++)
            {
                var previous = messagesPage[i - 1];
                var current = messagesPage[i];
                if (ShouldInsertSilenceBetween(previous, current))
                {
                    yield return new SilenceMessage(previous.Ts.Value);
                }
                yield return current;
            }
            if (messageAfter != null)
            {
                if (ShouldInsertSilenceBetween(lastMessage, messageAfter))
                {
                    yield return new SilenceMessage(lastMessage.Ts.Value);
                }
            }
            else
            {
                var lastSilence = GetLastSilence(lastMessage);
                if (lastSilence != null)
                {
                    yield return lastSilence;
                }
            }

        }

        /// <summary>
        /// Removes the marker only if it is last, comparing by reference to the single instance;
        /// the result tells callers whether it was there.
        /// </summary>
        private bool DeleteJustNow()
        {
            lock (History.SyncRoot)
            {
                if (History.Count == 0) return false;

                var lastIndex = History.Count - 1;

                if (History[lastIndex] == JustNowMessage.Instance)
                {
                    // delete it
                    History.RemoveAt(lastIndex);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Handles a live message for this chat. An existing copy is dropped by matching seq or,
        /// failing that, by Id, so a resent or confirmed message is not duplicated. The message is
        /// then appended with a fresh "just now" marker. It counts as new unless auto-read is on or
        /// the user sent it. "on_record" and "off_record" messages switch the OTR state, and the
        /// silence timer restarts for a full span.
        /// </summary>
        private void HandleMessageReceived(DecodedMessage message)
        {
            if (message.ChatId != Id) return;

            ClearTyping(message.FromId);

            lock (History.SyncRoot)
            {
                var matchingSeq = false;
                var seq = message.Seq;
                if (seq != null)
                {
                    // Since seq is non-null here, the second clause requires a stored message to
                    // have a seq too, so seq-less entries never match a default value of zero.
                    matchingSeq = History.RemoveWhereFirst(m => m.Seq.GetValueOrDefault() == seq.GetValueOrDefault() &&
                                          m.Seq != null == (seq != null));
                }
                if (!matchingSeq && !string.IsNullOrWhiteSpace(message.Id))
                {
                    History.RemoveWhereFirst(m => m.Id == message.Id);
                }

                DeleteJustNow();

                message.IsNew = !AutoMarkAsRead && !message.IsFromSelf;
                History.AppendRange(ListTools.ToReadOnlyCollection(
                    new[]
                    {
                        message,
                        JustNowMessage.Instance
                    }));
            }

            UpdateRead();
            RetrievePreviews(message);
            switch (message.Type)
            {
                case "on_record":
                    SetOTRFromServer(false);
                    break;
                case "off_record":
                    SetOTRFromServer(true);
                    break;
            }
            _silenceTimer.Start(TimeSpan.FromMilliseconds(MaxSilenceSpan));
        }

        private void RetrievePreviews(IEnumerable<DecodedMessage> messages)
        {
            foreach (var message in messages)
            {
                RetrievePreviews(message);
            }
        }

        /// <summary>
        /// Only text messages from a user, not a robot, with a seq and links qualify. One "sync"
        /// request is sent per link, carrying message_seq, href and href_index, the fields
        /// TryExtractPreviews reads back.
        /// </summary>
        private void RetrievePreviews(DecodedMessage message)
        {
            if (message.Type == "text" && message.FromId != null && !message.IsFromRobot && message.Seq != null && message.Hrefs.Count != 0)
            {
                for(int i=0;i < message.Hrefs.Count; i++)
                {
                    var href = message.Hrefs[i];
		            var m = new UnicastMessageData()
		            {
                        Type = "sync",
			            Params = new JObject
                        {
                            { "preview", new JObject() }
                        }
		            };
					var data = m.Params;
					var preview = data ["preview"];
					preview["url"] = href;
					preview["maxwidth"] = 640;
					preview["maxheight"] = 480;
					preview ["message_seq"] = message.Seq.Value;
					preview ["href"] = href;
					preview ["href_index"] = i;
                    _socket.Send(m);
                }
            }
        }

		/// <summary>
		/// A fresh Guid goes into data.id. The message is saved as pending before it is sent, then
		/// decoded and passed to the receiver's FakeReceive for local display. An editable
		/// lastMessage turns this into an edit of it.
		/// </summary>
		public void SendMessage(string text, MessageType messageType, DecodedMessage lastMessage)
		{
            var id = Guid.NewGuid().ToString();

            var m = CreateMessage(text, RawId, id, lastMessage, messageType);

            SavePendingMessage(id, m);

            _socket.Send(m);

            var decoded = _chatMessageReceiver.DecodeMessage(Id, m, withParams: false);

            _chatMessageReceiver.FakeReceive(decoded);
		}

		/// <summary>
		/// Empty text schedules the reset after 500 ms, other text after 3000 ms.
		/// </summary>
		public void SendTyping(string text)
		{
			var resetMillisecondsDelay = string.IsNullOrEmpty (text) ? 500 : 3000;
			SendTyping (resetMillisecondsDelay);
		}

		/// <summary>
		/// Each call increments _typingClock, and the delayed reset goes out only if no later call
		/// or cancel changed the clock. For example, typing at 0 s (clock 1) and at 1 s (clock 2)
		/// skips the reset due at 3 s and sends only the one due at 4 s.
		/// </summary>
		private void SendTyping(int resetMillisecondsDelay)
		{
			var m = new UnicastMessageData
			{
				Type = "typing",
				RoomId = RawId
			};

			_socket.Send(m);

			DelayedSendResetTyping(resetMillisecondsDelay, System.Threading.Interlocked.Increment(ref _typingClock));
		}

		/// <summary>
		/// Increments the clock so any pending delayed reset is skipped.
		/// </summary>
		private void CancelDelayedTyping()
		{
			System.Threading.Interlocked.Increment(ref _typingClock);
		}

		private void SendResetTyping()
		{
			var m = new UnicastMessageData
			{
				Type = "reset_typing",
				RoomId = RawId
			};

			_socket.Send(m);
		}

		private long _typingClock = 0;
		private void DelayedSendResetTyping(int millisecondsDelay, long typingClock)
		{
			Task.Delay(millisecondsDelay).ContinueWith((_) => {
				if(typingClock==_typingClock) SendResetTyping();
			});
		}

		/// <summary>
		/// Stores the whole serialized outgoing message under its id and replaces any record with
		/// the same id.
		/// </summary>
		private void SavePendingMessage(string messageId, UnicastMessageData m)
		{
			var record = new PendingMessageRecord()
			{
				Id = messageId,
				Content = JsonSerializer.SharedSerializer.Serialize(m)
			};

            _sqlConnection.RunInLockAndMeasure(() =>
            {
                _sqlConnection.InsertOrReplaceTyped(record);
            });
		}

		/// <summary>
		/// Builds a "text" message carrying the client id in data.id. It adds the edited seq, a
		/// renderer for non-text types, notify_ids for a dialog whose peer is in stealth, encoded
		/// mentions, and the sender from the current account.
		/// </summary>
		private UnicastMessageData CreateMessage(string text, string currentId, string id,
			DecodedMessage editedMessage, MessageType messageType = MessageType.Text)
		{
			var m = new UnicastMessageData
			{
				Type = "text",
				RoomId = currentId,
				Params = new JObject
				{
					{ "text", text },
					{ "data", new JObject
					    {
						    { "id", id }
					    }
					}
				}
			};
			var jsonData = (JObject)m.Params["data"];
			if (editedMessage != null && editedMessage.IsEditable)
			{
				m.Seq = editedMessage.Seq; // edited message
			}

			if (messageType != MessageType.Text)
			{
				jsonData["renderer"] = messageType.AsRenderer();
			}

			var dialog = RosterItem as Dialog;
			if (dialog != null && dialog.Presence == Presence.Stealth)
			{
				jsonData ["notify_ids"] = new JArray(ListTools.AsArray(dialog.Id));
			}

            m = EncodeMentions(m);

            var account = _rosterItemManager.CurrentAccount;
            m.From = new AccountData { Id = account.Id, Name = account.Name };

            return m;
		}

        private UnicastMessageData EncodeMentions(UnicastMessageData message)
        {
            JToken messageParams = message.Params;
            var textValue = messageParams["text"].Value<string>();

            JObject mentionedNames = null;
            List<string> mentionedDialogIds = null;
            List<string> mentionedRoomIds = null;
            if (textValue.IndexOf('@') < 0) return message;

			// Longest mentions first, so that the longer name is inserted.
			// Though, this algorithm would be broken anyway in case of a mention being also a part of other mention, e.g.
			// "Name" and "Name Surname"
            var sortedMentions = _allowedMentions.OrderByDescending(a => a.Name.Length);

            var textBuilder = new StringBuilder(textValue);
            for (int i = 1; i < textBuilder.Length; i++)
            {
                if (textBuilder[i - 1] != '@') continue;

                foreach (var mention in sortedMentions)
                {
                    if (i + mention.Name.Length > textBuilder.Length || mention.Name != textBuilder.ToString(i, mention.Name.Length))
                        continue;

                    textBuilder.Replace(mention.Name, mention.Id, i, mention.Name.Length);
                    i += mention.Id.Length;

                    if (mentionedNames == null) mentionedNames = new JObject();
                    mentionedNames[mention.Id] = mention.Name;

                    if (!mention.IsDialog)
                    {
                        if (mentionedRoomIds == null) mentionedRoomIds = new List<string>();
                        mentionedRoomIds.Add(mention.Id);
                    }
                    else
                    {
                        if (mentionedDialogIds == null) mentionedDialogIds = new List<string>();
                        mentionedDialogIds.Add(mention.Id);
                    }
                }
            }

            messageParams["text"] = textBuilder.ToString();
            if (mentionedNames != null)
            {
                messageParams["data"]["mention_names"] = mentionedNames;
            }
            if (mentionedDialogIds != null)
            {
                messageParams["data"]["mention_ids"] = new JArray(mentionedDialogIds.Distinct().ToList());
            }
            if (mentionedRoomIds != null)
            {
                messageParams["data"]["mention_forum_ids"] = new JArray(mentionedRoomIds.Distinct().ToList());
            }
            return message;
        }

        /// <summary>
        /// Noise level is stored in the profile keyed by RawId, the wire id.
        /// </summary>
        public void SetNoiseLevel(NoiseLevel noiseLevel)
        {
            _rosterItemManager.CurrentAccount.Profile.SetNoiseLevel(noiseLevel, RawId);
        }

        /// <summary>
        /// With no saved draft the view gets empty text and caret 0.
        /// </summary>
        private void LoadDraft()
        {
            var record = _sqlConnection.RunInLockAndMeasure(() => _sqlConnection.Table<DraftRecord>().Where(r => r.ChatId == Id).FirstOrDefault());
            var input = record == null
                            ? Tuple.Create(string.Empty, 0)
                            : Tuple.Create(record.Text, record.CaretPosition);
            _inputText.OnNext(input);
        }

        /// <summary>
        /// Called on every throttled text change and replaces the previous draft for this chat.
        /// </summary>
        private void SaveDraft(string text, int caretPosition)
        {
            _sqlConnection.RunInLockAndMeasure(() =>
                {
                    _sqlConnection.InsertOrReplaceTyped(
                        new DraftRecord() {ChatId = Id, Text = text, CaretPosition = caretPosition});
                });
        }

        /// <summary>
        /// Only with auto-read on, it finds the newest message whose seq is above the last one
        /// reported and marks up to it. For example, with _lastSeq 40 and seqs up to 45 it sends
        /// 45; a later call with nothing newer returns.
        /// </summary>
        private void UpdateRead()
		{
            if (History==null || !AutoMarkAsRead)
			{
				// either hasn't been read at all, or not marked as read
				return;
			}
			var lastDownloaded = History.RunWithLock(h => h.LastOrDefault(m => m.Seq != null && m.Seq.Value > _lastSeq));
			if (lastDownloaded == null)
			{
				// all seqless incoming messages, e.g. in dialogs, ignore
				return;
			}
            var seq = lastDownloaded.Seq.Value;
            UpdateReadForSeq(seq);
		}

        private void SendRead(long seq)
        {
            _rosterItemManager.MarkChatAsRead(RawId, seq);
        }

        private void UpdateReadForSeq(long seq)
        {
            _lastSeq = seq;
            SendRead(seq);
        }

        /// <summary>
        /// Starts at -1 so the first sequenced message counts as newer.
        /// </summary>
        private long _lastSeq = -1;

        #region File Uploads

        /// <summary>
        /// The uploader is shared, so only status updates whose context is this chat are passed on.
        /// </summary>
        public IObservable<UploadStatusArgs> UploadStatusChanged {get { return _uploader.UploadStatusChanged.Where(s => s.Context == this); }}

        public void Upload(string fileName, Stream fileContent, long fileLength, string contentType)
        {
            _uploader.Upload(this, fileName, fileContent, fileLength, contentType);
        }

        public void CancelUpload()
        {
            _uploader.CancelUploads(this);
        }

        #endregion // File Uploads

        #region Equals (and GetHashCode)
		/// <summary>
		/// Two chats are equal only if both are exactly Chat, not a subclass, and have the same Id;
		/// GetHashCode uses the same Id.
		/// </summary>
		public override bool Equals(object obj)
		{
		    if (ReferenceEquals(null, obj)) return false;
		    if (ReferenceEquals(this, obj)) return true;
		    if (obj.GetType() != typeof (Chat)) return false;
		    var other = (Chat) obj;
		    return Id == other.Id;
		}

		public override int GetHashCode()
		{
			return Id == null ? 0 : Id.GetHashCode();
		}
        #endregion // Equals (and GetHashCode)

        #region Search
        /// <summary>
        /// Delegated to the shared search manager; results are not filtered by chat here.
        /// </summary>
        public void Search(string query)
        {
            _searchManager.Search(query);
        }

		public void AbortSearch()
		{
			_searchManager.Abort();
		}

		public IObservable<IReadOnlyList<DecodedMessage>> SearchResult { get { return _searchManager.Results; } }

        #endregion
		#region Typing

		/// <summary>
		/// Emits only when set membership changes. Ids are mapped to dialog names, unknown ids are
		/// dropped, and names are sorted.
		/// </summary>
		public IObservable<IList<string>> TypingUsers {get { return _typingSubject.DistinctUntilChanged(Singleton<SetComparer<string>>.Instance).Select(GetTypingUserNames); } }
		private readonly object _sync = new object();
		private ISet<string> _typingUsers = new HashSet<string>();
		private ISubject<ISet<string>> _typingSubject;

        private void SetupTyping()
        {
			_typingSubject = new BehaviorSubject<ISet<string>>(_typingUsers);
            _subscriptions.Add(_socket.StateChanged.Subscribe(HandleSocketStateChanged));
        }

        private void HandleSocketStateChanged(SocketState state)
        {
            if (state == SocketState.Lost)
            {
                ClearAllTyping();
            }
        }

        /// <summary>
        /// Copy on write: every emitted set stays unchanged afterwards, so DistinctUntilChanged can
        /// compare successive snapshots, and the lock keeps updates in order.
        /// </summary>
        private void UpdateTyping(Action<HashSet<string>> updateAction)
		{
			lock (_sync)
			{
				var newTypingUsers = new HashSet<string>(_typingUsers);
				updateAction(newTypingUsers);
				_typingUsers = newTypingUsers;
				_typingSubject.OnNext(_typingUsers);
			}
		}

		/// <summary>
		/// A "typing" message adds the sender and "reset_typing" removes them; messages for other
		/// rooms are ignored.
		/// </summary>
		private void ReceiveTypingMessage(UnicastMessageData m)
        {
			if (m.RoomId != RawId)
            {
                return;
            }
			var isTyping = m.Type == "typing";
			var typingUserId = m.From.Id;
			UpdateTyping(s => s.SetItemPresence(typingUserId, isTyping));
        }

		/// <summary>
		/// Runs when the socket is lost, since no reset messages will arrive to clear indicators
		/// left on.
		/// </summary>
		private void ClearAllTyping()
		{
			lock (_sync)
			{
				_typingUsers = new HashSet<string>();
				_typingSubject.OnNext(_typingUsers);
			}
		}

		/// <summary>
		/// Called when that user's message arrives, so their indicator stops at once.
		/// </summary>
		internal void ClearTyping(string accountId)
		{
			UpdateTyping(s => s.Remove(accountId));
		}

		private IList<string> GetTypingUserNames(IEnumerable<string> typingUsers)
		{
			return typingUsers
				.Select(userId =>
				{
					var item = _rosterItemManager.GetItemById(userId) as Dialog;
					return item == null ? null : item.Name;
				})
				.NotNull()
				.OrderBy(name => name)
				.ToList();
		}
        #endregion // Typing

	}
}
