using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LormeDor.Front.Plugin.IIkoCard5.DTOs
{
    /// <summary>
    /// json response for a PosCalculate request of iikocard5 API
    /// </summary>
    public class PosCalculateResponse
    {
        /// <summary>
        /// Left null when the response omits this key, so check before iterating.
        /// </summary>
        [JsonProperty("applicableMarketingCampaignInfos")]
        public List<PosApplicableMarketingCampaignInfo> ApplicableMarketingCampaignInfos { get; set; }

        [JsonProperty("chequeFooter")]
        public object ChequeFooter { get; set; }
        
        /// <summary>
        /// The key string, not the property name, decides which JSON field fills this; changing its
        /// spelling stops it binding.
        /// </summary>
        [JsonProperty("loyatyResult")]
        public object LoyatyResult { get; set; }

        [JsonProperty("userData")]
        public object UserData { get; set; }
    }

    /// <summary>
    /// json object of applycable marketing campaigns for PosCalculate
    /// </summary>
    public class PosApplicableMarketingCampaignInfo
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("paymentLimit")]
        public PaymentLimit PaymentLimit { get; set; }

        [JsonProperty("walletId")]
        public Guid WalletId { get; set; }
    }

    /// <summary>
    /// json limit object for PosCalculate response
    /// </summary>
    public class PaymentLimit
    {
        /// <summary>
        /// Absent limits deserialize to 0, so a zero here may mean not sent.
        /// </summary>
        [JsonProperty("maxSum")]
        public decimal MaxSum { get; set; }

        [JsonProperty("minSum")]
        public decimal MinSum { get; set; }
    }
}
