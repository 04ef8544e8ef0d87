// Stand-in for the Get.Binaries.IikoTransportDTOs assembly (iiko Transport wire classes), namespace .DTOs.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Get.Binaries.IikoTransportDTOs.DTOs
{
    /// <summary>
    /// An organisation of iiko Transport
    /// </summary>
    public class Organization
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// A payment type with the marketing campaigns it pays for
    /// </summary>
    public class PaymentType
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("applicableMarketingCampaigns")]
        public List<Guid> ApplicableMarketingCampaigns { get; set; }
    }

    /// <summary>
    /// A loyalty program with its wallet and marketing campaigns
    /// </summary>
    public class Program
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("walletId")]
        public Guid? WalletId { get; set; }

        [JsonProperty("marketingCampaigns")]
        public List<MarketingCampaign> MarketingCampaigns { get; set; }
    }

    /// <summary>
    /// A marketing campaign of a loyalty program
    /// </summary>
    public class MarketingCampaign
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// An order sent to iiko Transport to calculate or create
    /// </summary>
    public class Order
    {
        [JsonProperty("id")]
        public Guid? Id { get; set; }
    }

    /// <summary>
    /// A payment of an order
    /// </summary>
    public class Payment
    {
        public Payment(string paymentTypeKind, Guid paymentTypeId, decimal sum, bool isProcessedExternally,
            bool isFiscalizedExternally, PaymentAdditionalData paymentAdditionalData)
        {
            PaymentTypeKind = paymentTypeKind;
            PaymentTypeId = paymentTypeId;
            Sum = sum;
            IsProcessedExternally = isProcessedExternally;
            IsFiscalizedExternally = isFiscalizedExternally;
            PaymentAdditionalData = paymentAdditionalData;
        }

        [JsonProperty("paymentTypeKind")]
        public string PaymentTypeKind { get; set; }

        [JsonProperty("sum")]
        public decimal Sum { get; set; }

        [JsonProperty("paymentTypeId")]
        public Guid PaymentTypeId { get; set; }

        [JsonProperty("isProcessedExternally")]
        public bool IsProcessedExternally { get; set; }

        [JsonProperty("isFiscalizedExternally")]
        public bool IsFiscalizedExternally { get; set; }

        [JsonProperty("paymentAdditionalData")]
        public PaymentAdditionalData PaymentAdditionalData { get; set; }
    }

    /// <summary>
    /// How iiko Transport finds the iikoCard guest or hold behind a payment
    /// </summary>
    public class PaymentAdditionalData
    {
        public PaymentAdditionalData(string credential, string searchScope, string type)
        {
            Credential = credential;
            SearchScope = searchScope;
            Type = type;
        }

        [JsonProperty("credential")]
        public string Credential { get; set; }

        [JsonProperty("searchScope")]
        public string SearchScope { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }
    }

    /// <summary>
    /// A wallet transaction (hold)
    /// </summary>
    public class Transaction
    {
        [JsonProperty("transactionId")]
        public Guid? TransactionId { get; set; }
    }

    /// <summary>
    /// Cheque details sent when an order is closed
    /// </summary>
    public class ChequeAdditionalInfo
    {
    }

    /// <summary>
    /// The guest put on an order
    /// </summary>
    public class OrderCustomer
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }
    }

    /// <summary>
    /// Settings of order creation
    /// </summary>
    public class CreateOrderSettings
    {
        [JsonProperty("transportToFrontTimeout")]
        public int? TransportToFrontTimeout { get; set; }
    }

    /// <summary>
    /// Whether a terminal group is alive
    /// </summary>
    public class TerminalGroupAliveStatus
    {
        [JsonProperty("isAlive")]
        public bool IsAlive { get; set; }

        [JsonProperty("terminalGroupId")]
        public Guid TerminalGroupId { get; set; }

        [JsonProperty("organizationId")]
        public Guid OrganizationId { get; set; }
    }
}
