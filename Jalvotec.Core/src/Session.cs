/*
 * Coordinates sign-in, a server session kept as stored cookies, a websocket connection and the set
 * of opened chats. The constructor opens the SQLite file, wiping it when the stored version
 * differs but keeping one cookie. It then creates a table for every type marked with
 * SQLiteTupleAttribute and builds the managers and rosters that share one socket, REST client and
 * connection, and finally reconnects from any stored cookie. Login or LoginWithToken stores
 * response cookies, and TryOpenSocket confirms the session over REST before opening the socket. A
 * Ready socket completes login, Lost retries while active, and a finished team sync flushes
 * pending messages and sends a check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Jalvotec.Core.Migration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite.Net;
using SQLite.Net.Interop;

namespace Jalvotec.Core
{
	public class Session
	{
		/// <summary>
		/// Delay in milliseconds that Lost waits before calling TryOpenSocket again; 3000 gives one
		/// retry about every three seconds while IsActive stays true.
		/// </summary>
		private const int ReconnectInterval = 3000;
		public event Action<LoginError?> LoginFinished;
		public event Action LoggedOut;
		private readonly string _device;
		private readonly IRestSharp _restSharp;
		private readonly IRestClientFactory _restClientFactory;
		private readonly IRestRequestFactory _restRequestFactory;
		/// <summary>
		/// Attached to the REST client in the constructor, so cookies from a sign-in reply land
		/// here and are read back through _cookieUri by Login, FinishLogin and OpenSocket.
		/// </summary>
		private readonly CookieContainer _cookieContainer = new CookieContainer();
		private readonly Uri _cookieUri;
		private readonly IRestClient _jalvotecRestClient;
		private readonly IRestClient _keenRestClient;
		private readonly JsonSerializer _jsonSerializer = JsonSerializer.SharedSerializer;

		private readonly SQLiteConnection _sqlConnection;
		private int _maxOpenedChats;
		private Uploader _uploader;
		private IJalvotecPlatform _jalvotecPlatform;

		private ChatMessageReceiver _chatMessageReceiver;
		private UnreadManager _unreadManager;
		private TeamUpdater _teamUpdater;

		private Socket _socket;

		/// <summary>
		/// Replays only the latest list, so a late subscriber to OpenedChats gets the current chats
		/// at once but nothing before the first publish.
		/// </summary>
		private readonly ISubject<IReadOnlyList<Chat>> _openedChatsSubject =
			new ReplaySubject<IReadOnlyList<Chat>>(1);

		/// <summary>
		/// Replaced, never mutated: OpenChat and CloseChat build a new list and assign it, so
		/// GetChatById and the delegate given to RosterItemManager always see a whole snapshot;
		/// volatile makes the new reference visible across threads.
		/// </summary>
		private volatile IReadOnlyList<Chat> _openedChats = ReadOnlyCollections<Chat>.Empty;
		public IReadOnlyList<Chat> CurrentOpenedChats => _openedChats;

		private bool _isLoggedIn;
		public bool IsLoggedIn
		{
			get { return _isLoggedIn; }
			// True stops deferring so actions queued through DeferTillLoggedIn can run; false
			// makes later ones wait again.
			private set { _isLoggedIn = value; _loggedInActions.IsDeferring = !value; }
		}
		public bool IsLoggingIn { get; private set; }
		public Presence SelfPresence { get; private set; }

		private readonly ActionQueue _loggedInActions = new ActionQueue();

		private bool _isActive = true;
		public bool IsActive
		{
			get { return _isActive; }
			set
			{
				_isActive = value;
				// Turning off closes the socket, and because Lost and TryOpenSocket both check
				// IsActive, no reconnect follows until it is turned on again.
				if (value) TryLoadCookieAndConnect();
				else _socket.Close();
			}
		}

		private RosterItemManager _rosterItemManager;
		public RosterItemManager RosterItemManager => _rosterItemManager;
		public DialogsRoster DialogsRoster { get; private set; }
		public ForumsRoster ForumsRoster { get; private set; }
		public TeamsRoster TeamsRoster { get; private set; }
		public SettingsController SettingsController { get; private set; }

		public IObservable<UnreadCountInfo> UnreadCount => _unreadManager.UnreadCount;
		public IObservable<IReadOnlyList<Chat>> OpenedChats => _openedChatsSubject;

		public Chat GetChatById(string id)
			{ return _openedChats.FirstOrDefault(c => c.Id == id); }

		public int MaxOpenedChats { get { return _maxOpenedChats; } set { _maxOpenedChats = value; } }

		/// <summary>
		/// Null when no account is cached, such as before the first sign-in or after Logout clears
		/// the roster.
		/// </summary>
		public string SelfAccountId => _rosterItemManager.CurrentAccount != null ? _rosterItemManager.CurrentAccount.Id : null;

		public Session(IJalvotecPlatform jalvotecPlatform,
				 string restUrl, string wsUrl, string databasePath, int maxRooms)
		{
			_jalvotecPlatform = jalvotecPlatform;
			SelfPresence = Presence.Away;
			_maxOpenedChats = maxRooms;

			var version = jalvotecPlatform.ApplicationVersion;
			var userAgent = $"{jalvotecPlatform.UserAgent}/{version}";

			_restSharp = jalvotecPlatform.RestSharp;
			_restClientFactory = _restSharp.RestClientFactory;
			_restRequestFactory = _restSharp.RestRequestFactory;
			_device = jalvotecPlatform.DeviceType;
			_socket = new Socket(jalvotecPlatform.WsFactory, wsUrl);

			_jalvotecRestClient = _restClientFactory.Create();
			_keenRestClient = _restClientFactory.Create();
			_keenRestClient.BaseUrl = "https://api.keen.io/3.0";
			_keenRestClient.UserAgent = userAgent;
			_keenRestClient.AddHandler("application/json", _jsonSerializer);
			_jalvotecRestClient.BaseUrl = restUrl;
			_jalvotecRestClient.UserAgent = userAgent;
			_jalvotecRestClient.CookieContainer = _cookieContainer;
			_jalvotecRestClient.AddHandler("application/json", _jsonSerializer);

			// Same URL as the REST base; it is the key for storing and reading session cookies.
			_cookieUri = new Uri(restUrl);

			// Has to come before CreateTables and SetupManagers, which both use _sqlConnection.
			_sqlConnection = CreateConnectionToFile(jalvotecPlatform, databasePath);
			CreateTables(_sqlConnection);

			SetupManagers();
			SetupModels();

			// A cached account from an earlier run counts as signed in before the socket connects,
			// so IsLoggedIn is true and deferred actions can run.
			if (_rosterItemManager.CurrentAccount != null) SetLoginDone();
			TryLoadCookieAndConnect();
		}

		/// <summary>
		/// Found by reflection once per process; each type in this assembly carrying
		/// SQLiteTupleAttribute gets a table in CreateTables and is dropped in ClearDatabase.
		/// </summary>
		private static readonly IReadOnlyList<Type> SQLTupleTypes =
			typeof(Session).GetTypeInfo().Assembly.DefinedTypes
				.Where(t => t.GetCustomAttributes(typeof(SQLiteTupleAttribute), true).Any())
				.Select(t => t.AsType())
				.ToList()
				.AsReadOnly();

		private static readonly char[] AtSymbol = "@".ToCharArray();

		private void CreateTables(SQLiteConnection sqlConnection)
		{
			foreach (var type in SQLTupleTypes)
				sqlConnection.CreateTable(type);
		}

		private void SetupManagers()
		{
			var cacheRepository = new CacheRepository(_sqlConnection);
			// Ready and Lost transitions of the socket drive login completion, history reload and
			// reconnects.
			_socket.StateChanged.Subscribe(HandleSocketStateChanged);
			// Opened chats are passed as a delegate rather than a list, so the manager always
			// reads the latest _openedChats snapshot.
			_rosterItemManager = new RosterItemManager(() => CurrentOpenedChats, cacheRepository,
				_restRequestFactory, _jalvotecRestClient, _socket, _sqlConnection);
			_chatMessageReceiver = new ChatMessageReceiver(_socket.ReceivedMessage, _sqlConnection, _rosterItemManager, _jalvotecPlatform.ShouldInsertHrefsForInlineImages);
			_teamUpdater = new TeamUpdater(_restRequestFactory, _jalvotecRestClient);
			_unreadManager = new UnreadManager(_rosterItemManager.RosterItems);
			TeamsRoster = new TeamsRoster(_rosterItemManager.Teams, _rosterItemManager);

			_uploader = new Uploader(this, _restRequestFactory, _jalvotecRestClient, _jalvotecPlatform.RestSharp);

			// A server "check" naming a team is answered with presence for that team alone; a
			// check with an empty OrgId is ignored.
			_socket.ReceivedMessage.Subscribe(msg =>
			{
				if (msg.Type == "check" && !string.IsNullOrEmpty(msg.OrgId))
					SendPresenceSingle(msg.OrgId);
			});

			// After team data syncs, queued messages are flushed first and the check goes out
			// after them.
			_rosterItemManager.TeamsSyncFinishedObservable.Subscribe(_ => HandleTeamsSyncFinished());
		}

		private void SetupModels()
		{
			// Built after SetupManagers because these need TeamsRoster and the roster item stream
			// created there.
			DialogsRoster = new DialogsRoster(_teamUpdater, TeamsRoster, _rosterItemManager.RosterItems);
			ForumsRoster = new ForumsRoster(_teamUpdater, TeamsRoster, _rosterItemManager.RosterItems);
			SettingsController = new SettingsController(_rosterItemManager, _restRequestFactory, _jalvotecRestClient);
		}

		private void DeferTillLoggedIn(Action action)
		{
			// Runs now or later depending on ActionQueue.IsDeferring, which the IsLoggedIn setter
			// keeps in step.
			_loggedInActions.Add(action);
		}

		private void HandleSocketStateChanged(SocketState state)
		{
			switch (state)
			{
				// A ready socket means the stored session was accepted: login is marked done and
				// each open chat refetches history it may have missed while disconnected.
				case SocketState.Ready:
					SetLoginDone();
					foreach (var c in _openedChats)
						c.RequestHistoryFromServer();
					break;
				case SocketState.Lost:
					Lost();
					break;
			}
		}

		private void HandleTeamsSyncFinished()
		{
			SendPendingMessages();
			SendCheck();
		}

		public bool OpenChat(string chatId)
		{
			var stopwatch = new Stopwatch();
			stopwatch.Start();
			try
			{
				// do not do two chats with the same id
				if (_openedChats.FirstOrDefault(c => c.Id == chatId) != null)
					return false;

				// An id unknown to the roster returns false and opens nothing.
				var rosterItem = _rosterItemManager.GetItemById(chatId);
				if (rosterItem == null) return false;
				var isDialog = rosterItem is Dialog;
				var serverId = rosterItem.ServerId;

				var chat = new Chat(_socket, _sqlConnection, _chatMessageReceiver,
					_rosterItemManager, _uploader, new SearchManager(
						serverId,
						_restRequestFactory, _jalvotecRestClient, 
						_chatMessageReceiver), chatId, isDialog, _device);

				// With MaxOpenedChats 3 and three chats where only the first is pinned, the second
				// is closed; if all are pinned, the first is. notify is false because the final
				// list is published once below.
				if (_openedChats.Count >= MaxOpenedChats)
				{
					var chatToClose = _openedChats.FirstOrDefault(c => !c.IsPinned)
						?? _openedChats.First();
					CloseChat(chatToClose.Id, notify: false);
				}

				// Appending keeps the list in opening order, so the eviction above picks the
				// oldest unpinned chat.
				_openedChats = _openedChats.Append(chat).ToReadOnlyList();
				_openedChatsSubject.OnNext(_openedChats);
				foreach (var r in new Roster[] { DialogsRoster, ForumsRoster })
					r.ClearFilter();
			}
			finally
			{
				stopwatch.Stop();
				var elapsedMilliseconds = stopwatch.ElapsedMilliseconds;
			}

			return true;
		}

		public void CloseChat(string chatId, bool notify = true)
		{
			// FirstOrEmpty yields at most one chat, so the body runs once for a known id and not
			// at all for an unknown one.
			foreach (var c in _openedChats.FirstOrEmpty(c => c.Id == chatId))
			{
				c.Close();

				_openedChats = _openedChats.Where(x => x.Id != chatId).ToReadOnlyList();
				if (notify) _openedChatsSubject.OnNext(_openedChats);
			}
		}

		private void TryLoadCookieAndConnect()
		{
			// Only the first stored cookie record is loaded; with none, no socket is opened.
			_sqlConnection.RunInLockAndMeasure(() =>
			{
				foreach (var cookieRecord in _sqlConnection.Table<CookieRecord>().Take(1))
				{
					var cookie = _jsonSerializer.Deserialize<Cookie>(cookieRecord.CookieJson);
					_cookieContainer.Add(_cookieUri, cookie);
					// TryOpenSocket reads the record again and checks it with the server before
					// connecting.
					TryOpenSocket();
				}
			});
		}

		private void SetLoginDone(LoginError? error = null)
		{
			// No error means success; any LoginError leaves IsLoggedIn false, and LoginFinished is
			// raised either way.
			IsLoggedIn = (error == null);
			IsLoggingIn = false;
			LoginFinished.Fire(error);
		}

		private void LoggedIn()
		{
			_loggedInActions.IsDeferring = false;
		}

		public async void Login(string email, string password)
		{
			// A call during an in-flight request is dropped; when already signed in, listeners
			// just get LoginFinished again with no error.
			if (IsLoggingIn) return;

			if (IsLoggedIn)
			{
				SetLoginDone();
				return;
			}

			IsLoggingIn = true;
			// Yields so the caller returns before the request is built; IsLoggingIn is already
			// set, so repeat calls return early.
			await Task.Yield();

			// A fresh random GUID names the new session; the server's own session id from
			// SessionData is what gets persisted.
			var request = _restRequestFactory.Create("sessions/{session_id}", Method.PUT)
				.AddParameter("session_id", Guid.NewGuid().ToString(), ParameterType.UrlSegment);
			request.JsonSerializer = _jsonSerializer;
			request.RequestFormat = DataFormat.Json;

			var credentialsData = new CredentialsData
			{
				Password = password,
				Email = email,
				DeviceType = _device
			};
			// Push fields are sent only after RegisterPushToken has stored a token.
			if (!string.IsNullOrEmpty(_pushToken))
			{
				credentialsData.PushType = _device;
				credentialsData.PushToken = _pushToken;
			}
			request.AddBody(credentialsData);

			try
			{
				var response = await _jalvotecRestClient.ExecuteRequestAsyncWithTimeout<SessionData>(request);
				if (response.StatusCode == HttpStatusCode.OK ||
					response.StatusCode == HttpStatusCode.Created)
				{
					var data = response.Data;
					// Read after the reply, so cookies it set are included; expired ones are
					// dropped.
					var cookies = _cookieContainer.GetCookies(_cookieUri)
						.Cast<Cookie>()
						.Where(c => !c.Expired)
						.ToList();
					FinishLogin(data, cookies);
				}
				else
				{
					// 403 maps to BadCredentials, any other non-success status to ServerError, and
					// a thrown exception to NetworkError.
					var error = response.StatusCode == HttpStatusCode.Forbidden
						? LoginError.BadCredentials
						: LoginError.ServerError;
					SetLoginDone(error);
				}
			}
			catch (Exception)
			{
				SetLoginDone(LoginError.NetworkError);
			}
		}

		private void FinishLogin(SessionData data, List<Cookie> cookies)
		{
			_sqlConnection.RunInLockAndMeasure(() =>
			{
				// One record per cookie, each tagged with the session and account ids from the
				// reply; later readers use only the first record.
				_sqlConnection.InsertOrReplaceAllTyped(cookies.Select(c => new CookieRecord {
					AccountId = data.AccountId,
					Id = data.Id,
					CookieJson = _jsonSerializer.Serialize(c)
				}));
			});
			// Login is not marked done here; that follows when the socket reaches Ready.
			TryOpenSocket();
		}

		private static double TzOffset {
			get {
				var localNow = DateTime.Now;
				var utcNow = localNow.ToUniversalTime();
				// Hours to add to local time to reach UTC; at UTC+2 the result is -2.
				return (utcNow - localNow).TotalHours;
			}
		}

		private void SendPresenceSingle(string teamId)
		{
			// Runs on the thread pool, so the socket message handler returns without waiting on
			// Send.
			Task.Run(() => {
				var m = new UnicastMessageData();
				m.OrgId = teamId;
				SendPresence(m);
			});
		}

		private void SendPresence(MessageData m)
		{
			var presence = SelfPresence;

			m.Type = "presence";
			m.Params = new JObject();
			m.Params["status"] = PresenceTools.AsString(presence);
			m.Params["device_type"] = _device;
			m.Params["tz_offset"] = TzOffset;
			// Timestamp taken in UTC at send time.
			m.Params["ts"] = DateTime.UtcNow.ToTimestamp();

			_socket.Send(m);
		}

		private void SendCheck()
		{
			var acc = _rosterItemManager.CurrentAccount;
			// With no cached account there are no teams to check.
			if (acc == null) return;
			var m = new MulticastMessageData
			{
				Type = "check",
				Params = new JObject()
				{
				},
			};

			// Memberships still pending acceptance are left out of the check.
			var teamIds = _rosterItemManager.CurrentAccount.Memberships
				.Where(x => !x.AcceptPending)
				.Select(x => x.TeamId)
				.ToList();

			m.OrgIds = teamIds;

			_socket.Send(m);
		}

		public void Logout()
		{
			// The socket closes before data is cleared, and IsLoggedIn false turns deferral of
			// queued actions back on.
			_socket.Close();
			ClearDatabase();
			_rosterItemManager.Clear();
			IsLoggedIn = false;

			LoggedOut.Fire();
		}

		public void ClearDatabase()
		{
			_sqlConnection.RunInLockAndMeasure(() =>
			{
				// Drops and recreation share one transaction, so a failure partway rolls back
				// every drop already made.
				_sqlConnection.RunInTransaction(() =>
				{
					foreach (var type in SQLTupleTypes)
					{
						var dropCommand = "drop table if exists ?".InsertValues(type.Name);
						_sqlConnection.Execute(dropCommand);
					}

					CreateTables(_sqlConnection);
				});
			});
		}

		private static SQLiteConnection CreateConnectionToFile(IJalvotecPlatform platform, string databasePath)
		{
			var directory = platform.Directory;
			var directoryPath = Path.GetDirectoryName(databasePath);
			directory.CreateDirectory(directoryPath);
			// Checked after CreateDirectory, so a new folder reads as empty; a fresh install only
			// gets the version stamp.
			var empty = directory.IsDirectoryEmpty(directoryPath);
			var sc = new SQLiteConnection(platform.SqlitePlatform, databasePath);
			if (!empty)
			{
				var currentVersion = Configuration.VERSION;
				var savedVersion = GetSavedVersion(sc);
				// Any mismatch, including a missing VersionRecord read as null, wipes the folder;
				// a stored cookie is carried over so the user stays signed in.
				if (currentVersion != savedVersion)
				{
					sc = ResetDatabase(platform, databasePath, sc);
					WriteVersion(sc);
				}
			}
			else WriteVersion(sc);
			return sc;
		}

		private static SQLiteConnection ResetDatabase(IJalvotecPlatform platform, string databasePath, SQLiteConnection sc)
		{
			var directory = platform.Directory;
			var directoryPath = Path.GetDirectoryName(databasePath);
			// Read before Close, since ClearDirectory removes the database file.
			var cookie = TryGetCookieRecord(sc);
			sc.Close();
			directory.ClearDirectory(directoryPath);

			sc = new SQLiteConnection(platform.SqlitePlatform, databasePath);
			if (cookie != null)
			{
				sc.CreateTable<CookieRecord>();
				sc.InsertOrReplaceTyped(cookie);
			}
			return sc;
		}

		private static void WriteVersion(SQLiteConnection sc)
		{
			sc.CreateTable<VersionRecord>();
			sc.InsertOrReplaceTyped(new VersionRecord { Version = Configuration.VERSION});
		}

		private static CookieRecord TryGetCookieRecord(SQLiteConnection sc)
		{
			try
			{
				// First throws when the table is missing or empty, which sends the lookup to the
				// older Setting layout.
				return sc.Table<CookieRecord>().First();
			}
			catch (Exception)
			{
				return TryGetCookieRecordFromOlderVersions(sc);
			}
		}

		private static CookieRecord TryGetCookieRecordFromOlderVersions(SQLiteConnection sc)
		{
			var json = JsonSerializer.SharedSerializer;
			try
			{
				// Older layout: the "session" setting holds JSON with id and account_id, and
				// "cookies" holds a JSON array of which only the first element is kept; a missing
				// key or bad JSON gives null.
				var mapping = sc.Table<Setting>().ToDictionary(x => x.Name, x => x.Json);
				var sessionString = mapping["session"];
				var cookiesString = mapping["cookies"];
				var sessionData = json.Deserialize<JObject>(sessionString);
				var id = sessionData["id"].Value<string>();
				var accountId = sessionData["account_id"].Value<string>();
				var cookies = json.Deserialize<JArray>(cookiesString);
				var jsonCookie = json.Serialize(cookies[0]);
				return new CookieRecord
				{
					AccountId = accountId,
					Id = id,
					CookieJson = jsonCookie
				};
			}
			catch (Exception)
			{
				return null;
			}
		}

		private static string GetSavedVersion(SQLiteConnection sc)
		{
			try
			{
				// Null when the table is missing or empty, which CreateConnectionToFile treats as
				// a version mismatch.
				return sc.Table<VersionRecord>().First().Version;
			}
			catch (Exception)
			{
				return null;
			}
		}

		private void OpenSocket()
		{
			// Header built from the container that TryLoadCookieAndConnect or Login filled.
			var cookieData = _cookieContainer.GetCookieHeader(_cookieUri);
			_socket.Open(cookieData);
		}

		private async void TryOpenSocket()
		{
			if (!IsActive) return;
			var cookieRecord = _sqlConnection.RunInLockAndMeasure(() => _sqlConnection.Table<CookieRecord>().FirstOrDefault());
			// With no cookie record, e.g. when a sign-in set none or a sign-out cleared the
			// database before this reconnect, there is no session to open.
			if (cookieRecord == null) return;
			var sessionId = cookieRecord.Id;
			var request = _restRequestFactory.Create("sessions/{session_id}", Method.GET)
				.AddParameter("session_id", sessionId, ParameterType.UrlSegment);
			try
			{
				var response = await _jalvotecRestClient.ExecuteRequestAsyncWithTimeout<SessionData>(request);
				// 200 opens the socket; 404 or 403 means the server no longer has the session, so
				// Logout clears local data; any other status, or an exception, schedules a retry
				// through Lost.
				if (response.StatusCode == HttpStatusCode.OK)
					OpenSocket();
				else if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Forbidden)
					Logout();
				else Lost();
			}
			catch
			{
				Lost();
			}
		}

		private async void Lost()
		{
			if (IsActive)
			{
				// IsActive is checked only before the wait; TryOpenSocket checks it again
				// afterwards.
				await Task.Delay(ReconnectInterval);
				TryOpenSocket();
			}
		}

		private IOption<string> GetSessionId()
		{
			return _sqlConnection.RunInLockAndMeasure<IOption<string>>(() =>
			{
				// Empty when no cookie is stored, in which case UpdatePushToken sends nothing.
				foreach (var cookieRecord in _sqlConnection.Table<CookieRecord>().FirstOrEmpty())
					return Option.FromValue(cookieRecord.Id);
				return Option<string>.Empty;
			});
		}

		private string _pushToken;

		private async void UpdatePushToken()
		{
			foreach (var sessionId in GetSessionId())
			{
				var request = _restRequestFactory.Create("sessions/{session_id}", Method.PUT)
					.AddParameter("session_id", sessionId, ParameterType.UrlSegment);
				request.JsonSerializer = _jsonSerializer;
				request.RequestFormat = DataFormat.Json;
				// Snake_case member names so the body carries push_type and push_token as written.
				var pushData = new { push_type = _device, push_token = _pushToken };
				request.AddBody(pushData);
				try
				{
					var response = await _jalvotecRestClient.ExecuteRequestAsyncWithTimeout<SessionData>(request);
					if (response.StatusCode != HttpStatusCode.OK)
					{
						UpdatePushTokenFailed(null);
					}
				}
				catch (Exception)
				{
					UpdatePushTokenFailed(null);
				}
			}
		}

		private void UpdatePushTokenFailed(string cause)
		{
		}

		public void RegisterPushToken(string token)
		{
			_pushToken = token;
			// Otherwise the token is only stored and travels in the next Login or LoginWithToken
			// body; while signed in or signing in, the update waits until deferral is off.
			if (IsLoggedIn || IsLoggingIn)
				DeferTillLoggedIn(UpdatePushToken);
		}

		private void SendPendingMessages()
		{
			_sqlConnection.RunInLockAndMeasure(() =>
			{
				// Sorted by Order so messages go out in queueing sequence; read messages follow
				// all chat messages.
				var pendingMessages = _sqlConnection.Table<PendingMessageRecord>().ToList()
					.OrderBy(x => x.Order)
					.Select(x => x.Content);
				var pendingReadMessages = _sqlConnection.Table<PendingReadMessageRecord>().ToList()
					.OrderBy(x => x.Order)
					.Select(x => x.Content);
				foreach (var message in pendingMessages.Concat(pendingReadMessages))
					_socket.Send(message);
				// Only pending read records are deleted here; PendingMessageRecord rows remain.
				_sqlConnection.DeleteAll<PendingReadMessageRecord>();
			});
		}

		/// <summary>
		/// Opens the next chat with unread messages and returns its id, or null when all are read.
		/// </summary>
		public string FastForward()
		{
			// The id is returned even when OpenChat returns false, such as when that chat is
			// already open.
			var nextId = _unreadManager.NextUnreadRosterItemId;
			if (nextId != null) OpenChat(nextId);
			return nextId;
		}

		private readonly ISubject<IReadOnlyList<LoginMethod>> _loginMethodsSubject =
			new BehaviorSubject<IReadOnlyList<LoginMethod>>(
				ReadOnlyCollections<LoginMethod>.Empty);
		public IObservable<IReadOnlyList<LoginMethod>> LoginMethodsObservable => _loginMethodsSubject;

		private CancellationTokenSource _checkLoginMethodsCTS = new CancellationTokenSource();
		public void CheckLoginMethods(string email)
		{
			// Each call cancels the previous timer, so only an email left unchanged for 666
			// milliseconds is sent; a cancelled delay ends as Canceled and is skipped.
			_checkLoginMethodsCTS.Cancel();
			_checkLoginMethodsCTS = new CancellationTokenSource();
			Task.Delay(TimeSpan.FromMilliseconds(666), _checkLoginMethodsCTS.Token)
				.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) CheckLoginMethodsInAsync(email); });
		}

		private async void CheckLoginMethodsInAsync(string email)
		{
			// Any failure, such as an email without "@", leaves the last published list unchanged.
			try
			{
				var loginDomains = await CheckLoginMethodsImpl(email);
				var enterprises = loginDomains.Enterprises;
				// A null entry stands for regular sign-in; any other entry becomes an enterprise
				// method whose id is the entry and whose display name adds a fixed domain suffix.
				var loginMethods = enterprises.Select(ent => ent == null
					? new LoginMethod(isEnterprise: false, displayName: "Jalvotec Teams", id: null)
					: new LoginMethod(isEnterprise: true, displayName: ent + ".app.teamchat.example", id: ent)).ToList();
				_loginMethodsSubject.OnNext(loginMethods);
			}
			catch (Exception) {}
		}

		private async Task<LoginDomains> CheckLoginMethodsImpl(string email)
		{
			// Splits at the first "@" only, so "ann@corp@x" gives suffix "corp@x"; with no "@",
			// index 1 throws.
			var employerArray = email.Split(AtSymbol, 2);
			var employer = employerArray[1];
			// The server receives a hash of the full address along with its domain part.
			var md5 = _jalvotecPlatform.GetMD5(email);
			var request = _restRequestFactory.Create("is_email_available/{md5}@{suffix}/reg", Method.GET)
				.AddParameter("md5", md5, ParameterType.UrlSegment)
				.AddParameter("suffix", employer, ParameterType.UrlSegment);
			var response = await _jalvotecRestClient.ExecuteRequestAsyncWithTimeout<LoginDomains>(request);
			return response.Data;
		}

		public string GetEnterpriseLoginUrl(string email, string enterpriseId)
		{
			var baseUrl = _jalvotecRestClient.BaseUrl;
			// The state ends with "token=", the query key HandleUrl reads when the redirect
			// returns.
			return $"{baseUrl}/saml/v2/{enterpriseId}/auth?state=jalvotec://app?token=";
		}

		private static bool CheckUrl(Uri url)
		{
			return url.Scheme == "jalvotec"
				&& url.Host == "app";
		}

		public void HandleUrl(string urlString)
		{
			Uri uri;
			if (Uri.TryCreate(urlString, UriKind.Absolute, out uri) &&
				CheckUrl(uri) &&
				!string.IsNullOrEmpty(uri.Query))
			{
				var pairs = _restSharp.ParseQueryString(uri.Query);
				// Only the first "token" pair is used.
				var firstOption = pairs.FirstOrEmpty(t => t.Item1 == "token").Select(t => t.Item2);
				foreach (var token in firstOption)
				{
					// A token must be one of the letters e, v, p, i or s, then a dot, then at
					// least one character, as in "s.x"; anything else is ignored.
					if (Regex.IsMatch(token, "^[evpis]\\..+$"))
						LoginWithToken(token);
				}
			}
		}

		private async void LoginWithToken(string token)
		{
			var jsonSerializer = JsonSerializer.SharedSerializer;

			// IsLoggingIn is neither checked nor set here, and an already signed-in session
			// ignores the token without raising LoginFinished.
			if (IsLoggedIn) return;
			await Task.Yield();

			var request = _restRequestFactory.Create();
			request.Resource = "sessions/{session_id}";
			request.Method = Method.PUT;
			request.AddParameter("session_id", Guid.NewGuid().ToString(), ParameterType.UrlSegment);
			request.JsonSerializer = jsonSerializer;
			request.RequestFormat = DataFormat.Json;

			var credentialsData = new CredentialsData
			{
				Token = token,
				DeviceType = _jalvotecPlatform.DeviceType
			};
			if (!string.IsNullOrEmpty(_pushToken))
			{
				credentialsData.PushType = _jalvotecPlatform.DeviceType;
				credentialsData.PushToken = _pushToken;
			}
			request.AddBody(credentialsData);
			try
			{
				var response = await _jalvotecRestClient.ExecuteRequestAsyncWithTimeout<SessionData>(request);
				if (response.StatusCode == HttpStatusCode.OK ||
					response.StatusCode == HttpStatusCode.Created)
				{
					var data = response.Data;
					// Cookies are read with a Uri built from the current BaseUrl, which matches
					// _cookieUri while BaseUrl is unchanged.
					var cookies = _cookieContainer.GetCookies(new Uri(_jalvotecRestClient.BaseUrl))
						.Cast<Cookie>()
						.Where(c => !c.Expired)
						.ToList();
					FinishLogin(data, cookies);
				}
				else
				{
					var error = response.StatusCode == HttpStatusCode.Forbidden
						? LoginError.BadCredentials
						: LoginError.ServerError;
					SetLoginDone(error);
				}
			}
			catch (Exception)
			{
				SetLoginDone(LoginError.NetworkError);
			}
		}
	}
}
