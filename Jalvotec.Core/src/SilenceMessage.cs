/*
 * Two decoded messages of type "silence": one whose timestamp is a fixed offset after a given
 * time, and one shared instance at timestamp zero.
 */
using Newtonsoft.Json;

namespace Jalvotec.Core
{
    public class SilenceMessage : DecodedMessage
    {
        /// <summary>
        /// 5 * 60 * 1000 = 300000. The message timestamp is ts plus this value, so ts 1000 gives
        /// 301000, while SinceTs stays 1000.
        /// </summary>
        public const long TimeBeforeSilence = 5 * 60 * 1000L;

        public SilenceMessage(long ts) : base("silence", ts + TimeBeforeSilence) {
            SinceTs = ts;
        }

        [JsonProperty("since_ts")]
        public long SinceTs { get; private set; }
    }

    public class JustNowMessage : DecodedMessage
    {
        private JustNowMessage() : base("silence", 0L) { }

        [JsonProperty("since_ts")]
        public long SinceTs { get { return 0L; } }

        public static readonly JustNowMessage Instance = new JustNowMessage();
    }
}
