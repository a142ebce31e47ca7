/*
 * Plain data object whose six flags and two names are read from and written to JSON under the
 * camelCase keys given by the JsonProperty attributes.
 */
using Newtonsoft.Json;

namespace Jalvotec.Core
{
    public class EmptyChatInfo
    {
        [JsonProperty("accessDenied")]
        public bool AccessDenied { get; set; }
        [JsonProperty("isEmpty")]
        public bool IsEmpty { get; set; }
        [JsonProperty("isSearch")]
        public bool IsSearch { get; set; }
        [JsonProperty("hasSearchTerm")]
        public bool HasSearchTerm { get; set; }
        [JsonProperty("isForum")]
        public bool IsForum { get; set; }
        [JsonProperty("isRestricted")]
        public bool IsRestricted { get; set; }
        /// <summary>
        /// These are the only string fields, and they stay null when the JSON omits them.
        /// </summary>
        [JsonProperty("chatName")]
        public string ChatName { get; set; }
        [JsonProperty("teamName")]
        public string TeamName { get; set; }
    }
}
