using Newtonsoft.Json;
using System;

namespace LormeDor.Front.Plugin.IIkoCard5.DTOs
{
    /// <summary>
    /// Class of manual condition, which applies the discount
    /// filled in iikocard5
    /// </summary>
    public class ManualCondition
    {
        /// <summary>
        /// A missing "id" in the JSON leaves Guid.Empty.
        /// </summary>
        [JsonProperty("id")]
        public Guid Id { get; set; }

        /// <summary>
        /// Caption of the discount, which is shown to the customers
        /// </summary>
        [JsonProperty("caption")]
        public string Caption { get; set; }

        /// <summary>
        /// A missing "isDynamicDiscount" field deserializes as false.
        /// </summary>
        [JsonProperty("isDynamicDiscount")]
        public bool IsDynamicDiscount { get; set; }
    }
}
