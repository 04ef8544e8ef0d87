/*
 * Builds the JSON body for a pos/calculate call. The constructor wraps one order ID and one
 * payment marketing campaign ID into a nested object, which is serialized under the "request" key.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LormeDor.Front.Plugin.IIkoCard5.DTOs
{
    /// <summary>
    /// json request for pos/calculate method of IikoCard5 API
    /// </summary>
    public class PosCalculateRequest
    {
        public PosCalculateRequest(Guid orderId, Guid paymentMarketingCampaignId)
        {
            // Discounts mode is always set to zero, and the campaign list holds only the single ID
            // passed in.
            Request = new Request
            {
                DiscountsMode = 0,
                OrderId = orderId,
                PaymentMarketingCampaigns = new List<Guid>
                {
                    paymentMarketingCampaignId
                }
            };
        }

        [JsonProperty("request")]
        public Request Request { get; set; }
    }

    public class Request
    {
        /// <summary>
        /// receipt ID in Resto ERP, received from request
        /// </summary>
        [JsonProperty("orderId")]
        public Guid OrderId { get; set; }

        /// <summary>
        /// Written as a JSON array of GUID strings.
        /// </summary>
        [JsonProperty("paymentMarketingCampaigns")]
        public List<Guid> PaymentMarketingCampaigns { get; set; }

        [JsonProperty("discountsMode")]
        public int DiscountsMode { get; set; }
    }
}
