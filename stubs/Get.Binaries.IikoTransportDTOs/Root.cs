// Stand-in for the Get.Binaries.IikoTransportDTOs assembly (iiko Transport wire classes), root namespace.
using System;
using Newtonsoft.Json;

namespace Get.Binaries.IikoTransportDTOs
{
    /// <summary>
    /// An order as iiko Transport returns it
    /// </summary>
    public class OrderInfo
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
    }

    /// <summary>
    /// A wallet of an iikoCard customer with its balance
    /// </summary>
    public class WalletBalance
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("type")]
        public int Type { get; set; }

        [JsonProperty("balance")]
        public decimal Balance { get; set; }
    }
}
