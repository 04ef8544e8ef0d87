using Newtonsoft.Json;
using System.Collections.Generic;

namespace LormeDor.Front.Plugin.IIkoCard5.DTOs
{
    /// <summary>
    /// wire-compatible class of the receipt JSON object
    /// </summary>
    public class Receipt
    {
        [JsonProperty("template")]
        public string Template { get; set; }

        /// <summary>
        /// Null when the JSON has no "arguments" key.
        /// </summary>
        [JsonProperty("arguments")]
        public Dictionary<string, string> Arguments { get; set; }
    }
}
