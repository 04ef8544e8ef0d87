/*
 * Holds the manualConditions array that GetManualConditions in TransportApiClient deserializes
 * from the manual_condition endpoint.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace LormeDor.Front.Plugin.IIkoCard5.DTOs
{
    public class ManualConditionsResponse
    {
        [JsonProperty("manualConditions")]
        public List<ManualCondition> ManualConditions { get; set; }
    }
}
