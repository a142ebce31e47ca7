/*
 * JSON-mapped holder for HTML and a height. Created is set to the UTC time at construction, and
 * the private setter still lets Json.NET restore it from JSON.
 */
using Newtonsoft.Json;
using System;

namespace Jalvotec.Core
{
    public class RenderedMessage
    {
        public RenderedMessage() {
            Created = DateTime.UtcNow;
        }

		[JsonProperty("created")]
        public DateTime Created { get; private set; }

		[JsonProperty("html")]
		public string Html { get; set; }
		[JsonProperty("height")]
		public int Height { get; set; }
    }
}
