// Stand-in for the Get.Binaries.IikoTransportDTOs assembly (iiko Transport wire classes), namespace .Responses.
using System;
using System.Collections.Generic;
using Get.Binaries.IikoTransportDTOs.DTOs;
using Newtonsoft.Json;

namespace Get.Binaries.IikoTransportDTOs.Responses
{
    /// <summary>
    /// Answer of a call that iiko Transport runs as a command
    /// </summary>
    public class Response
    {
        [JsonProperty("correlationId")]
        public Guid CorrelationId { get; set; }
    }

    /// <summary>
    /// Error answer of iiko Transport
    /// </summary>
    public class ErrorResponse : Response
    {
        [JsonProperty("errorDescription")]
        public string ErrorDescription { get; set; }

        [JsonProperty("error")]
        public string Error { get; set; }
    }

    /// <summary>
    /// Answer of /api/1/access_token
    /// </summary>
    public class AccessToken : Response
    {
        [JsonProperty("token")]
        public string Token { get; set; }
    }

    /// <summary>
    /// Answer of /api/1/organizations
    /// </summary>
    public class Organizations : Response
    {
        [JsonProperty("organizations")]
        public List<Organization> OrganizationsList { get; set; }
    }

    /// <summary>
    /// Answer of /api/1/payment_types
    /// </summary>
    public class PaymentTypesResponse : Response
    {
        [JsonProperty("paymentTypes")]
        public List<PaymentType> PaymentTypesList { get; set; }
    }

    /// <summary>
    /// Answer of /api/1/terminal_groups/is_alive
    /// </summary>
    public class CheckTerminalsAvailabilityResponse : Response
    {
        [JsonProperty("isAliveStatus")]
        public List<TerminalGroupAliveStatus> IsAliveStatus { get; set; }
    }

    /// <summary>
    /// Answer of /api/1/loyalty/iiko/program
    /// </summary>
    public class LoyaltyProgramsResponse
    {
        [JsonProperty("Programs")]
        public List<Program> Programs { get; set; }
    }

    /// <summary>
    /// Answer of /api/1/loyalty/iiko/calculate
    /// </summary>
    public class CalculateOrderResponse
    {
        [JsonProperty("loyaltyProgramResults")]
        public List<object> LoyaltyProgramResults { get; set; }
    }

    /// <summary>
    /// Answer of /api/1/loyalty/iiko/customer/info
    /// </summary>
    public class CustomerInfo
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }

        [JsonProperty("walletBalances")]
        public List<WalletBalance> WalletBalances { get; set; }
    }

    /// <summary>
    /// Answer of /api/1/order/create
    /// </summary>
    public class CreateOrderResponse : Response
    {
        [JsonProperty("orderInfo")]
        public OrderInfo OrderInfo { get; set; }
    }

    /// <summary>
    /// Answer of /api/1/commands/status
    /// </summary>
    public class StatusResponse
    {
        [JsonProperty("state")]
        public string State { get; set; }
    }

    /// <summary>
    /// Answer of /api/1/order/by_id and /api/1/deliveries/by_id
    /// </summary>
    public class RetrieveOrdersByIDsResponse : Response
    {
        [JsonProperty("orders")]
        public List<OrderInfo> Orders { get; set; }
    }
}
