/*
 * Account-level settings kept in the Profile key/value store: collapsed teams, per-chat noise
 * levels, per-device pinned rooms, and badge and push flags. When both a request factory and a
 * REST client are given, the constructor subscribes to the base Changed stream. Once changes made
 * on the client side have paused for 0.3 seconds, it PUTs the whole profile to the account's
 * profile resource. Loads through SyncWith raise ChangedBy.Server and are filtered out, so server
 * data is not echoed back.
 */
namespace Jalvotec.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive.Concurrency;
    using System.Reactive.Linq;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class AccountProfile : Profile
    {
        private const string AppIconBadgeDisabledKey = "app_icon_badge_disabled";
        private const string PushNotificationsDisabledKey = "push_notifications_disabled";
        private const string CollapsedTeamPrefix = "org_collapsed_";

        /// <summary>
        /// Sample: For Desktop => desktop_room_pinned_12345678-abcd-09ef-7676-123121, For Gtalk/GChat => gtalk_room_pinned_12345678-abcd-09ef-7676-123121
        /// </summary>
        private const string PinnedRoomsKeyPrefixTemplate = "{0}_room_pinned_";

        private readonly IRestRequestFactory _requestFactory;
        private readonly IRestClient _restClient;

        public AccountProfile(IRestRequestFactory requestFactory, IRestClient restClient, Account account, IDictionary<string, JToken> values)
        {
            // SyncWith runs before the subscription exists, so loading the initial values never
            // triggers an upload; a null dictionary leaves the profile empty.
            SyncWith(values);
            _requestFactory = requestFactory;
            _restClient = restClient;
            Account = account;
            if (_requestFactory != null && _restClient != null)
            {
                // Throttle waits for a 0.3 s quiet period, so a burst of Set calls, such as the
                // two writes made by SetNoiseLevel, ends in one PUT carrying the final state.
                Changed.Where(changeBy => changeBy == ChangedBy.Client).Throttle(TimeSpan.FromSeconds(0.3)).Subscribe(change => Send());
            }
        }

        public AccountProfile(IRestRequestFactory requestFactory, IRestClient restClient, Account account)
            : this(requestFactory, restClient, account, null)
        {
        }

        [JsonIgnore]
        public Account Account { get; private set; }

        [JsonIgnore]
        public ISet<string> CollapsedTeamIds
        {
            get
            {
                // A team counts as collapsed only while its key holds true; entries set to false
                // are left out. Example: "org_collapsed_42": true yields "42".
                return this.Where(p => p.Key.StartsWith(CollapsedTeamPrefix, StringComparison.Ordinal) && p.Value.Value<bool>())
                           .Select(p => p.Key.Substring(CollapsedTeamPrefix.Length))
                           .ToSet();
            }
        }

        internal void SetTeamCollapsed(string teamId, bool isCollapsed)
        {
            // Expanding a team stores false rather than removing the key, which CollapsedTeamIds
            // then skips.
            var key = CollapsedTeamPrefix + teamId;
            Set(key, isCollapsed);
        }

        internal void SetNoiseLevel(NoiseLevel noiseLevel, string chatId)
        {
            // The chat id becomes a suffix with an empty prefix, giving keys such as
            // "unread_disabled_" plus the chat id.
            var postfix = "_" + chatId;
            this.SetNoiseLevel(noiseLevel, postfix: postfix);
        }

        internal bool GetChatPinned(string chatId, string device)
        {
            // Key example: device "desktop" and chat "abc" give "desktop_room_pinned_abc"; a
            // missing key reads as false.
            var baseKey = string.Format(PinnedRoomsKeyPrefixTemplate, device);
            var key = baseKey + chatId;
            return Get<bool>(key);
        }

        internal void SetChatPinned(string chatId, bool pinned, string device)
        {
            var baseKey = string.Format(PinnedRoomsKeyPrefixTemplate, device);
            var key = baseKey + chatId;
            Set(key, pinned);
        }

        [JsonIgnore]
        public virtual bool IsAppIconBadgeDisabled
        {
            get { return Get<bool>(AppIconBadgeDisabledKey); }
            set { Set(AppIconBadgeDisabledKey, value); }
        }

        [JsonIgnore]
        public virtual bool IsPushNotificationsDisabled
        {
            get { return Get<bool>(PushNotificationsDisabledKey); }
            set { Set(PushNotificationsDisabledKey, value); }
        }

        private void Send()
        {
            var request = _requestFactory.Create();
            request.Resource = "accounts/{account_id}/profile";
            request.Method = Method.PUT;
            request.AddParameter("account_id", Account.Id, ParameterType.UrlSegment);
            request.JsonSerializer = JsonSerializer.SharedSerializer;
            request.RequestFormat = DataFormat.Json;
            // The body comes from GetCopySafe, which reads the dictionary under the profile lock
            // so a concurrent Set cannot change it mid-read.
            request.AddBody(GetCopySafe());
            // The returned value is not used, so Send neither waits for nor inspects the server's
            // reply.
            _restClient.ExecuteRequestAsyncWithTimeout<SessionData>(request);
        }
    }
}
