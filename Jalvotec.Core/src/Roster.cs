using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace Jalvotec.Core
{
    public abstract class Roster
    {
        public abstract void ClearFilter();
    }

    /// <summary>
    /// The visible roster items of one kind, sorted, and narrowed by a text filter on the name.
    /// </summary>
    public abstract class Roster<T> : Roster where T : RosterItem
    {
        private readonly BehaviorSubject<string> _filter = new BehaviorSubject<string>(string.Empty);
        private protected readonly TeamUpdater _teamUpdater;
        private readonly TeamsRoster _teamsRoster;

        internal Roster(TeamUpdater teamUpdater, TeamsRoster teamsRoster, IObservable<IReadOnlyList<RosterItem>> rosterItems)
        {
            _teamUpdater = teamUpdater;
            _teamsRoster = teamsRoster;
            var items = rosterItems.CombineLatest(_filter, (all, filter) =>
                Sort(all.OfType<T>().Where(i => i.IsVisible &&
                    (i.Name ?? string.Empty).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)).ToReadOnlyList()).Replay(1);
            items.Connect();
            Items = items;
        }

        public IObservable<IReadOnlyList<T>> Items { get; }

        public string Filter
        {
            get { return _filter.Value; }
            set { _filter.OnNext(value ?? string.Empty); }
        }

        public override void ClearFilter()
        {
            Filter = string.Empty;
        }

        protected abstract IEnumerable<T> Sort(IEnumerable<T> items);

        /// <summary>
        /// The accepted teams the account owns, or whose non-admins are not kept from the change
        /// that nonAdminsDisabled names.
        /// </summary>
        private protected IObservable<IReadOnlyList<Team>> TeamsAllowing(Func<TeamProfile, bool> nonAdminsDisabled)
        {
            return _teamsRoster.Teams.Select(teams =>
                teams.Where(t => !t.AcceptPending && (t.IsOwner || !nonAdminsDisabled(t.Profile))).ToReadOnlyList());
        }
    }

    public class DialogsRoster : Roster<Dialog>
    {
        internal DialogsRoster(TeamUpdater teamUpdater, TeamsRoster teamsRoster, IObservable<IReadOnlyList<RosterItem>> rosterItems)
            : base(teamUpdater, teamsRoster, rosterItems)
        {
        }

        protected override IEnumerable<Dialog> Sort(IEnumerable<Dialog> items)
        {
            return items.OrderBy(d => d.CreateKey());
        }

        /// <summary>
        /// The teams the account may invite people to: accepted ones it owns or whose non-admins
        /// may invite.
        /// </summary>
        public IObservable<IReadOnlyList<Team>> InvitableTeams => TeamsAllowing(p => p.NonAdminsInviteDisabled);

        /// <summary>
        /// True when an invitation failed.
        /// </summary>
        public Task<bool> InvitePeople(Team team, IList<string> emails, IList<string> forumIds)
        {
            return _teamUpdater.InvitePeople(team.Id, emails, forumIds);
        }
    }

    public class ForumsRoster : Roster<Forum>
    {
        internal ForumsRoster(TeamUpdater teamUpdater, TeamsRoster teamsRoster, IObservable<IReadOnlyList<RosterItem>> rosterItems)
            : base(teamUpdater, teamsRoster, rosterItems)
        {
        }

        protected override IEnumerable<Forum> Sort(IEnumerable<Forum> items)
        {
            return items.OrderBy(f => f.CreateKey());
        }

        /// <summary>
        /// The teams the account may add rooms to: accepted ones it owns or whose non-admins may
        /// add rooms.
        /// </summary>
        public IObservable<IReadOnlyList<Team>> TeamsAllowingNewForums => TeamsAllowing(p => p.NonAdminsAddForumDisabled);

        /// <summary>
        /// True when the room could not be created.
        /// </summary>
        public Task<bool> CreateForum(Team team, string name, IList<string> memberIds)
        {
            return _teamUpdater.CreateForum(team, name, memberIds);
        }
    }

    /// <summary>
    /// The account's teams by name; collapsing one hides its rooms and people from the other
    /// rosters.
    /// </summary>
    public class TeamsRoster
    {
        private readonly RosterItemManager _rosterItemManager;

        internal TeamsRoster(IObservable<IReadOnlyList<Team>> teams, RosterItemManager rosterItemManager)
        {
            _rosterItemManager = rosterItemManager;
            Teams = teams.Select(t => t.OrderBy(team => team.Name, StringComparer.OrdinalIgnoreCase).ToReadOnlyList());
        }

        public IObservable<IReadOnlyList<Team>> Teams { get; }

        /// <summary>
        /// Only the profile is changed here; the list refreshes when the Teams stream publishes
        /// again.
        /// </summary>
        public void ToggleTeamCollapsed(Team team)
        {
            _rosterItemManager.CurrentAccount.Profile.SetTeamCollapsed(team.Id, !team.IsCollapsed);
        }
    }
}
