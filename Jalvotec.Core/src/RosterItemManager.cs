using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite.Net;

namespace Jalvotec.Core
{
    /// <summary>
    /// Holds the account, its teams and the roster (dialogs and forums). It answers the socket's
    /// AwaitingAccount with the account sync, syncs each team once the socket is Ready, and routes
    /// per-item messages. Account, Teams and RosterItems replay their latest value.
    /// </summary>
    public class RosterItemManager
    {
        private const string AccountCacheKey = "account";
        private readonly Func<IReadOnlyList<Chat>> _openedChats;
        private readonly CacheRepository _cache;
        private readonly IRestRequestFactory _requestFactory;
        private readonly IRestClient _restClient;
        private readonly Socket _socket;
        private readonly SQLiteConnection _sqlConnection;
        private readonly TeamSyncReceiver _teamSyncReceiver;
        private readonly object _sync = new object();
        /// <summary>
        /// Replace makes Populate swap collections for the incoming ones instead of adding to the
        /// lists an item already holds.
        /// </summary>
        private readonly Newtonsoft.Json.JsonSerializer _populator = Newtonsoft.Json.JsonSerializer.Create(
            new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        /// <summary>
        /// The three replay subjects hand a late subscriber the latest value at once.
        /// </summary>
        private readonly ISubject<Account> _account = new ReplaySubject<Account>(1);
        private readonly ISubject<IReadOnlyList<Team>> _teamsSubject = new ReplaySubject<IReadOnlyList<Team>>(1);
        private readonly ISubject<IReadOnlyList<RosterItem>> _rosterItems = new ReplaySubject<IReadOnlyList<RosterItem>>(1);
        /// <summary>
        /// Not replayed: a subscriber that arrives after the sync finished does not see it.
        /// </summary>
        private readonly ISubject<Unit> _teamsSyncFinished = new Subject<Unit>();
        private Dictionary<string, Team> _teams = new Dictionary<string, Team>();
        private Dictionary<string, RosterItem> _items = new Dictionary<string, RosterItem>();
        /// <summary>
        /// Ids of teams whose sync reply is still outstanding; an empty set means none.
        /// </summary>
        private readonly HashSet<string> _teamsAwaitingSync = new HashSet<string>();
        private SocketState _socketState = SocketState.Closed;
        private IDisposable _profileSubscription;

        internal RosterItemManager(Func<IReadOnlyList<Chat>> openedChats, CacheRepository cache,
            IRestRequestFactory requestFactory, IRestClient restClient, Socket socket, SQLiteConnection sqlConnection)
        {
            _openedChats = openedChats;
            _cache = cache;
            _requestFactory = requestFactory;
            _restClient = restClient;
            _socket = socket;
            _sqlConnection = sqlConnection;
            _teamSyncReceiver = new TeamSyncReceiver(sqlConnection);
            _teamSyncReceiver.MessageObservable.Subscribe(ReceiveTeamSync);

            // The account cached by an earlier session is restored before any socket traffic.
            var cached = _cache.Load<Account>(AccountCacheKey, new AccountJsonConverter(requestFactory, restClient));
            if (cached != null) SetAccount(cached);
            // Published even with no cached account, so subscribers get initial empty lists.
            Publish();

            // Socket handlers are attached only after the cached account is set, so the first
            // AwaitingAccount reply carries it.
            _socket.StateChanged.Subscribe(HandleSocketStateChanged);
            _socket.ReceivedMessage.Subscribe(Receive);
        }

        public Account CurrentAccount { get; private set; }

        public IObservable<Account> Account => _account;

        public IObservable<IReadOnlyList<Team>> Teams => _teamsSubject;

        public IObservable<IReadOnlyList<RosterItem>> RosterItems => _rosterItems;

        /// <summary>
        /// Fires once every team requested after the socket became Ready has answered.
        /// </summary>
        public IObservable<Unit> TeamsSyncFinishedObservable => _teamsSyncFinished;

        public RosterItem GetItemById(string id)
        {
            lock (_sync)
            {
                RosterItem item;
                // A null id gives null instead of the exception a dictionary throws for a null
                // key.
                return id != null && _items.TryGetValue(id, out item) ? item : null;
            }
        }

        /// <summary>
        /// The read mark goes out at once while the socket is Ready; otherwise it is stored and
        /// sent after the next team sync.
        /// </summary>
        public void MarkChatAsRead(string rawChatId, long seq)
        {
            var m = new UnicastMessageData { Type = "read", RoomId = rawChatId, Seq = seq };
            if (_socketState == SocketState.Ready)
            {
                _socket.Send(m);
                return;
            }
            _sqlConnection.RunInLockAndMeasure(() =>
            {
                _sqlConnection.InsertOrReplaceTyped(new PendingReadMessageRecord
                {
                    Order = DateTime.UtcNow.Ticks,
                    Content = JsonSerializer.SharedSerializer.Serialize(m)
                });
            });
        }

        public void Clear()
        {
            lock (_sync)
            {
                _profileSubscription.Unsubscribe();
                CurrentAccount = null;
                _teams = new Dictionary<string, Team>();
                _items = new Dictionary<string, RosterItem>();
                _teamsAwaitingSync.Clear();
            }
            // A null account tells subscribers the account is gone.
            _account.OnNext(null);
            Publish();
        }

        private void HandleSocketStateChanged(SocketState state)
        {
            _socketState = state;
            if (state == SocketState.AwaitingAccount)
                _socket.Send(new SyncMessage(CurrentAccount));
        }

        private void Receive(UnicastMessageData msg)
        {
            switch (msg.Type)
            {
                case "sync":
                    // Sync messages that the team receiver does not claim are taken as the account
                    // sync.
                    if (!_teamSyncReceiver.ReceiveMessage(msg))
                        ReceiveAccount(msg);
                    break;
                case "announce":
                    CurrentAccount?.Receive(msg);
                    break;
                case "presence":
                    ReceiveForItem(msg.From?.Id, msg);
                    break;
                case "text":
                case "read":
                    // Both need an account, as the item id is derived from the room id through it;
                    // before login they are dropped.
                    if (msg.RoomId != null && CurrentAccount != null)
                        ReceiveForItem(CurrentAccount.RemoveSelfId(msg.RoomId), msg);
                    break;
            }
        }

        private void ReceiveForItem(string id, UnicastMessageData msg)
        {
            var item = GetItemById(id);
            // Messages for items not in the roster are dropped without publishing.
            if (item == null) return;
            item.Receive(msg);
            Publish();
        }

        /// <summary>
        /// The first account sync of a connection moves the socket to Ready and syncs every team;
        /// a later one syncs only teams that were not known before.
        /// </summary>
        private void ReceiveAccount(UnicastMessageData msg)
        {
            var account = CurrentAccount ?? new Account(_requestFactory, _restClient);
            // A sync the account does not accept changes nothing and syncs no team.
            if (!account.Receive(msg)) return;
            if (account != CurrentAccount) SetAccount(account);
            List<Team> toSync;
            lock (_sync)
            {
                var oldTeams = _teams;
                // Known teams are reused by id so their synced data and outside references
                // survive; teams without a membership are dropped.
                _teams = account.Memberships.ToDictionary(m => m.TeamId, m =>
                {
                    Team team;
                    return oldTeams.TryGetValue(m.TeamId, out team) ? team : new Team { Id = m.TeamId };
                });
                // Read before AccountReceived below, while the first sync of a connection still
                // finds AwaitingAccount.
                var initial = _socketState == SocketState.AwaitingAccount;
                toSync = _teams.Values.Where(t => initial || !oldTeams.ContainsKey(t.Id)).ToList();
                // Ids are registered before any sync is sent, so a fast reply finds its team
                // awaited.
                foreach (var team in toSync) _teamsAwaitingSync.Add(team.Id);
            }
            // Runs before the sync requests, so new teams already carry owner, pending and
            // collapsed flags.
            HandleAccountChanged();
            _socket.AccountReceived();
            foreach (var team in toSync)
                _socket.Send(new SyncMessage(team));
        }

        private void SetAccount(Account account)
        {
            CurrentAccount = account;
            // Later profile changes rerun HandleAccountChanged.
            _profileSubscription = account.Profile.Changed.Subscribe(_ => HandleAccountChanged());
        }

        /// <summary>
        /// Team flags follow the account's memberships and profile; the account is cached and
        /// published again, and so are the teams and the roster, whose visibility may change.
        /// </summary>
        private void HandleAccountChanged()
        {
            var account = CurrentAccount;
            if (account == null) return;
            var collapsed = account.Profile.CollapsedTeamIds;
            lock (_sync)
            {
                foreach (var membership in account.Memberships)
                {
                    Team team;
                    // A membership whose team is not held yet is skipped.
                    if (!_teams.TryGetValue(membership.TeamId, out team)) continue;
                    team.IsOwner = membership.IsOwner;
                    team.AcceptPending = membership.AcceptPending;
                    team.IsCollapsed = collapsed.Contains(team.Id);
                }
            }
            // The cache is rewritten on every account or profile change.
            _cache.Save(AccountCacheKey, account);
            _account.OnNext(account);
            Publish();
        }

        private void ReceiveTeamSync(TeamSyncData data)
        {
            bool finished;
            lock (_sync)
            {
                Team team;
                // Replies for unknown teams or with no account are dropped and do not count toward
                // the finished signal.
                if (CurrentAccount == null || !_teams.TryGetValue(data.TeamId, out team)) return;
                if (data.Organization != null)
                {
                    _populator.Populate(data.Organization.CreateReader(), team);
                    var profile = data.Organization["profile"] as JObject;
                    // The profile is rebuilt from the raw "profile" object; when it is missing,
                    // TeamProfile gets null.
                    team.Profile = new TeamProfile(profile?.ToObject<Dictionary<string, JToken>>());
                    team.Etag = data.OrganizationEtag;
                }
                if (data.Accounts != null)
                {
                    // A dialog can belong to several teams, so dropping only removes this team
                    // from it.
                    UpdateItems<Dialog>(data.Accounts, team, d => d.RemoveFromTeam(team), d => d.AddToTeam(team));
                    team.DialogsEtag = data.AccountsEtag;
                }
                if (data.Forums != null)
                {
                    // A forum leaves the roster only while it still belongs to this team.
                    UpdateItems<Forum>(data.Forums, team, f => { if (f.TeamId == team.Id) _items.Remove(f.Id); }, f => f.Team = team);
                    team.ForumsEtag = data.ForumsEtag;
                }
                // True only when this reply cleared the last awaited id: with A and B awaited, A's
                // reply gives false and B's gives true. Replies not awaited never fire it.
                finished = _teamsAwaitingSync.Remove(team.Id) && _teamsAwaitingSync.Count == 0;
            }
            Publish();
            // Raised outside the lock so subscribers may call back in.
            if (finished) _teamsSyncFinished.OnNext(Unit.Default);
        }

        /// <summary>
        /// Items listed are updated in place, or created; items of the team that are no longer
        /// listed are dropped from it.
        /// </summary>
        private void UpdateItems<T>(JArray values, Team team, Action<T> drop, Action<T> attach) where T : RosterItem, new()
        {
            var listed = new List<T>();
            foreach (var value in values.OfType<JObject>())
            {
                var id = value.Value<string>("id");
                // The own account is never listed as a dialog.
                if (id == null || id == CurrentAccount.Id) continue;
                // An item held under the same id but of another type is replaced by a new one.
                var item = GetItemById(id) as T ?? new T();
                _populator.Populate(value.CreateReader(), item);
                item.Account = CurrentAccount;
                attach(item);
                _items[id] = item;
                listed.Add(item);
            }
            var ids = listed.Select(i => i.Id).ToSet();
            // ToList first, because drop may remove entries from _items during the loop.
            foreach (var old in _items.Values.OfType<T>().Where(i => !ids.Contains(i.Id) && BelongsTo(i, team)).ToList())
                drop(old);
        }

        private static bool BelongsTo(RosterItem item, Team team)
        {
            var forum = item as Forum;
            // Every item that is not a Forum must be a Dialog, or the cast throws.
            return forum != null ? forum.TeamId == team.Id : ((Dialog)item).Memberships.Any(m => m.TeamId == team.Id);
        }

        /// <summary>
        /// A team's unread figures add up its visible forums and dialogs; its colour is the
        /// strongest among them.
        /// </summary>
        private void Publish()
        {
            IReadOnlyList<RosterItem> items;
            IReadOnlyList<Team> teams;
            lock (_sync)
            {
                items = _items.Values.ToReadOnlyList();
                teams = _teams.Values.ToReadOnlyList();
                foreach (var team in teams)
                {
                    // Items showing White are left out. A forum at Ignore with 5 unread and a
                    // Green dialog with 2 give the team 2, Green.
                    var teamItems = items.Where(i => i.UnreadCountColor != NotificationColor.White && BelongsTo(i, team)).ToList();
                    team.UnreadCount = teamItems.Sum(i => i.UnreadCount);
                    // Max takes the highest NotificationColor value; a team with nothing counted
                    // gets None.
                    team.UnreadCountColor = teamItems.Select(i => i.UnreadCountColor).DefaultIfEmpty(NotificationColor.None).Max();
                }
            }
            // Emitted outside the lock; subscribers get snapshots, not the live dictionaries.
            _teamsSubject.OnNext(teams);
            _rosterItems.OnNext(items);
        }

        internal class TeamSyncData
        {
            internal string TeamId;
            internal JObject Organization;
            internal string OrganizationEtag;
            internal JArray Accounts;
            internal string AccountsEtag;
            internal JArray Forums;
            internal string ForumsEtag;
        }

        /// <summary>
        /// Reads a team's sync reply; a section that carries only its etag is unchanged and stays
        /// null.
        /// </summary>
        private class TeamSyncReceiver : BaseMessageReceiver<TeamSyncData>
        {
            internal TeamSyncReceiver(SQLiteConnection sqlConnection) : base(sqlConnection)
            {
            }

            protected override IOption<TeamSyncData> ParseMessage(UnicastMessageData message)
            {
                // Only sync messages naming a team and carrying params are team syncs.
                if (message.Type != "sync" || string.IsNullOrEmpty(message.OrgId) || message.Params == null)
                    return Option<TeamSyncData>.Empty;
                var data = new TeamSyncData { TeamId = message.OrgId };
                var any = ExtractSyncValue<JObject>(message.Params, "organization", (v, e) => { data.Organization = v; data.OrganizationEtag = e; });
                any |= ExtractSyncValue<JArray>(message.Params, "accounts", (v, e) => { data.Accounts = v; data.AccountsEtag = e; });
                any |= ExtractSyncValue<JArray>(message.Params, "forums", (v, e) => { data.Forums = v; data.ForumsEtag = e; });
                // A reply with none of the three sections yields no data.
                return any ? Option.FromValue(data) : Option<TeamSyncData>.Empty;
            }
        }
    }
}
