/*
 * A locked string-to-JSON settings dictionary with typed accessors and a change stream. Set and
 * Remove change entries under a private lock and then publish ChangedBy.Client. SyncWith replaces
 * the whole content and publishes ChangedBy.Server, which lets subclasses tell local edits from
 * server loads. A noise level is stored as two boolean keys, "unread_disabled" and
 * "notifications_disabled", with an optional prefix and suffix, and converted by GetNoiseLevel and
 * SetNoiseLevel; the other properties wrap single keys.
 */
namespace Jalvotec.Core
{
    using System;
    using System.Collections.Generic;
    using System.Reactive.Subjects;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class Profile : Dictionary<string, JToken>
    {
        private const string UnreadDisabledKey = "unread_disabled";
        private const string NotificationsDisabledKey = "notifications_disabled";
        /// <summary>
        /// The category prefixes are glued onto the noise keys: "restricted_unread_disabled" for
        /// restricted, and plain "unread_disabled" for the empty unrestricted prefix.
        /// </summary>
        private const string Restricted = "restricted_";
        private const string Unrestricted = "";
        private const string Support = "support_";
        private const string Public = "public_";
        private const string MarkdownKey = "markdown_default";
        private const string SupportDisabledKey = "support_disabled";
        private const string EmailWeeklyReportDisabledKey = "weekly_report_disabled";
        private const string PhotoTypeKey = "profile_photo_type";
        private const string GravatarEmailKey = "gravatar_email";
        private readonly object _sync = new object();
        /// <summary>
        /// Notifications are raised after the lock is released, so subscribers never run while
        /// holding it.
        /// </summary>
        private readonly ISubject<ChangedBy> _changed = new Subject<ChangedBy>();

        public Profile()
        {
        }

        [JsonIgnore]
        public IObservable<ChangedBy> Changed
        {
            get { return _changed; }
        }

        public new JToken this[string key]
        {
            // This read-only indexer hides the base one; a missing key returns null instead of
            // throwing. Writes must go through Set so that Changed fires.
            get { lock (_sync) return !base.ContainsKey(key) ? null : base[key]; }
        }

        public T Get<T>(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                // An empty key is rejected with the same exception as a null one.
                throw new ArgumentNullException("key");
            }

            JToken value;
            bool found;
            // Read under the lock that SyncWith and Set write under.
            lock (_sync) found = this.TryGetValue(key, out value);
            if (!found)
            {
                return default(T);
            }

            try
            {
                // Conversion runs outside the lock. A token that cannot convert yields the
                // default, so the string "yes" read as bool gives false.
                return value.ToObject<T>();
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        public JToken Get(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("key");
            }

            JToken value;
            bool found;
            lock (_sync) found = this.TryGetValue(key, out value);
            if (found)
            {
                // A stored JSON null is treated like a missing key, which lets GetNoiseLevel
                // report Auto for it.
                if (value.Type == JTokenType.Null)
                {
                    return null;
                }

                return value;
            }

            return null;
        }

        public void Set<T>(string key, T value)
        {
            lock (_sync)
            {
                if (string.IsNullOrEmpty(key))
                {
                    throw new ArgumentNullException("key");
                }

                // The old entry is removed first because Add throws on an existing key.
                if (base.ContainsKey(key))
                {
                    base.Remove(key);
                }

                this.Add(key, JToken.FromObject(value));
            }

            // This fires even when the new value equals the old one.
            _changed.OnNext(ChangedBy.Client);
        }

        public new void Remove(string key)
        {
            lock (_sync)
            {
                if (!base.ContainsKey(key))
                {
                    // Removing a missing key does nothing and raises no change event.
                    return;
                }

                base.Remove(key);
            }

            _changed.OnNext(ChangedBy.Client);
        }

        public virtual void SyncWith(IDictionary<string, JToken> source)
        {
            lock (_sync)
            {
                // Clearing first drops keys that are absent from source. With a null source, the
                // early return also skips the Server notification below.
                this.Clear();
                if (source == null)
                {
                    return;
                }

                foreach (var key in source.Keys)
                {
                    this.Add(key, source[key]);
                }
            }

            _changed.OnNext(ChangedBy.Server);
        }

        internal NoiseLevel GetNoiseLevel(string prefix = "", string postfix = "")
        {
            var unreadDisabled = this.Get(prefix + UnreadDisabledKey + postfix);
            var notificationDisabled = this.Get(prefix + NotificationsDisabledKey + postfix);
            // Mapping: neither key gives Auto, unread true gives Ignore, otherwise notifications
            // true gives Watch, else Follow. Example: only notifications_disabled=false present
            // gives Follow.
            if (unreadDisabled == null && notificationDisabled == null)
            {
                return NoiseLevel.Auto;
            }

            if (unreadDisabled != null && unreadDisabled.Value<bool>())
            {
                return NoiseLevel.Ignore;
            }
            else if (notificationDisabled != null && notificationDisabled.Value<bool>())
            {
                return NoiseLevel.Watch;
            }

            return NoiseLevel.Follow;
        }

        internal void SetNoiseLevel(NoiseLevel noiseLevel, string prefix = "", string postfix = "")
        {
            var unreadDisabledKey = prefix + UnreadDisabledKey + postfix;
            var notificationDisabledKey = prefix + NotificationsDisabledKey + postfix;
            switch (noiseLevel)
            {
                case NoiseLevel.Auto:
                    // Auto removes both keys; each Remove and each Set below raises its own Client
                    // change, so one call can produce two events.
                    Remove(unreadDisabledKey);
                    Remove(notificationDisabledKey);
                    break;

                case NoiseLevel.Ignore:
                    // Each pair of writes matches GetNoiseLevel, so reading back returns the level
                    // just set.
                    this.Set(unreadDisabledKey, true);
                    this.Set(notificationDisabledKey, true);
                    break;
            
                case NoiseLevel.Watch:
                    this.Set(unreadDisabledKey, false);
                    this.Set(notificationDisabledKey, true);
                    break;
            
                case NoiseLevel.Follow:
                    this.Set(unreadDisabledKey, false);
                    this.Set(notificationDisabledKey, false);
                    break;
                
                default:
                    throw new NotImplementedException();
            }
        }

        [JsonIgnore]
        public virtual NoiseLevel UnrestrictedNoiseLevel
        {
            get
            {
                // The empty prefix reads the bare keys, which the per-chat overload in
                // AccountProfile shares with a chat suffix added.
                return this.GetNoiseLevel(prefix: Unrestricted);
            }

            set
            {
                this.SetNoiseLevel(value, prefix: Unrestricted);
            }
        }

        [JsonIgnore]
        public virtual NoiseLevel RestrictedNoiseLevel
        {
            get
            {
                return this.GetNoiseLevel(prefix: Restricted);
            }

            set
            {
                this.SetNoiseLevel(value, prefix: Restricted);
            }
        }

        [JsonIgnore]
        public virtual NoiseLevel SupportNoiseLevel
        {
            get
            {
                return this.GetNoiseLevel(prefix: Support);
            }

            set
            {
                this.SetNoiseLevel(value, prefix: Support);
            }
        }

        [JsonIgnore]
        public virtual NoiseLevel PublicNoiseLevel
        {
            get
            {
                return this.GetNoiseLevel(prefix: Public);
            }

            set
            {
                this.SetNoiseLevel(value, prefix: Public);
            }
        }

        [JsonIgnore]
        public virtual bool Markdown
        {
            get
            {
                // A missing or non-boolean entry reads as false.
                return this.Get<bool>(MarkdownKey);
            }

            set
            {
                this.Set(MarkdownKey, value);
            }
        }

        [JsonIgnore]
        public virtual bool SupportDisabled
        {
            get
            {
                return this.Get<bool>(SupportDisabledKey);
            }

            set
            {
                this.Set(SupportDisabledKey, value);
            }
        }

        [JsonIgnore]
        public virtual bool EmailWeeklyReportDisabled
        {
            get
            {
                return this.Get<bool>(EmailWeeklyReportDisabledKey);
            }

            set
            {
                this.Set(EmailWeeklyReportDisabledKey, value);
            }
        }

        [JsonIgnore]
        public virtual string PhotoType
        {
            get
            {
                // A missing entry reads as null.
                return this.Get<string>(PhotoTypeKey);
            }

            set
            {
                this.Set(PhotoTypeKey, value);
            }
        }

        [JsonIgnore]
        public virtual string GravatarEmail
        {
            get
            {
                return this.Get<string>(GravatarEmailKey);
            }

            set
            {
                this.Set(GravatarEmailKey, value);
            }
        }

        protected IDictionary<string, JToken> GetCopySafe()
        {
            lock (_sync)
            {
                // Reading under the lock keeps concurrent Set, Remove or SyncWith calls from
                // changing the dictionary while it is read.
                return this.GetCopyUnordered();
            }
        }
    }
}
