// Stand-in for the Get.Binaries.IikoTransportDTOs assembly (iiko Transport wire classes), namespace .Requests.
using System;
using System.Collections.Generic;
using System.Linq;
using Get.Binaries.IikoTransportDTOs.DTOs;
using Newtonsoft.Json;

namespace Get.Binaries.IikoTransportDTOs.Requests
{
    /// <summary>
    /// Request for /api/1/access_token
    /// </summary>
    public class AccessTokenRequest
    {
        public AccessTokenRequest(string apiLogin) => ApiLogin = apiLogin;

        [JsonProperty("apiLogin")]
        public string ApiLogin { get; set; }
    }

    /// <summary>
    /// Request about one organisation
    /// </summary>
    public class RequestSinglOrg
    {
        public RequestSinglOrg(Guid organizationId) => OrganizationId = organizationId;

        [JsonProperty("organizationId")]
        public Guid OrganizationId { get; set; }
    }

    /// <summary>
    /// Request about several organisations
    /// </summary>
    public class RequestMultiOrg
    {
        public RequestMultiOrg(List<Guid> organizationIds) => OrganizationIds = organizationIds;

        [JsonProperty("organizationIds")]
        public List<Guid> OrganizationIds { get; set; }
    }

    /// <summary>
    /// Request for /api/1/organizations: the given organisations, or all when none are given
    /// </summary>
    public class OrganizationsRequest : RequestMultiOrg
    {
        public OrganizationsRequest() : base(null)
        {
        }

        public OrganizationsRequest(List<Organization> organizations) : base(organizations.Select(x => x.Id).ToList())
        {
        }

        [JsonProperty("returnAdditionalInfo")]
        public bool ReturnAdditionalInfo { get; set; }

        [JsonProperty("includeDisabled")]
        public bool IncludeDisabled { get; set; }
    }

    /// <summary>
    /// Request for /api/1/terminal_groups/is_alive
    /// </summary>
    public class CheckTerminalsAvailability : RequestSinglOrg
    {
        public CheckTerminalsAvailability(Guid organizationId, List<Guid> organizationIds, List<Guid> terminalGroupIds)
            : base(organizationId)
        {
            OrganizationIds = organizationIds;
            TerminalGroupIds = terminalGroupIds;
        }

        [JsonProperty("organizationIds")]
        public List<Guid> OrganizationIds { get; set; }

        [JsonProperty("terminalGroupIds")]
        public List<Guid> TerminalGroupIds { get; set; }
    }

    /// <summary>
    /// Request for /api/1/loyalty/iiko/calculate
    /// </summary>
    public class CalculateOrderRequest : RequestSinglOrg
    {
        public CalculateOrderRequest(Guid organizationId, Guid terminalGroupId, Order order,
            List<Guid> availablePaymentMarketingCampaignIds, List<Guid> applicableManualConditions,
            List<Guid> dynamicDiscounts) : base(organizationId)
        {
            TerminalGroupId = terminalGroupId;
            Order = order;
            AvailablePaymentMarketingCampaignIds = availablePaymentMarketingCampaignIds;
            ApplicableManualConditions = applicableManualConditions;
            DynamicDiscounts = dynamicDiscounts;
        }

        [JsonProperty("terminalGroupId")]
        public Guid TerminalGroupId { get; set; }

        [JsonProperty("order")]
        public Order Order { get; set; }

        [JsonProperty("availablePaymentMarketingCampaignIds")]
        public List<Guid> AvailablePaymentMarketingCampaignIds { get; set; }

        [JsonProperty("applicableManualConditions")]
        public List<Guid> ApplicableManualConditions { get; set; }

        [JsonProperty("dynamicDiscounts")]
        public List<Guid> DynamicDiscounts { get; set; }
    }

    /// <summary>
    /// Request for /api/1/loyalty/iiko/customer/info: the identifier goes under the field named by its type
    /// </summary>
    public class CustomerInfoRequest : RequestSinglOrg
    {
        public CustomerInfoRequest(Guid organizationId, string type, string identifier) : base(organizationId)
        {
            Type = type;
            Identifier = new Dictionary<string, object> { { type, identifier } };
        }

        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonExtensionData]
        public Dictionary<string, object> Identifier { get; set; }
    }

    /// <summary>
    /// Request for /api/1/loyalty/iiko/customer/wallet/hold
    /// </summary>
    public class HoldMoneyRequest : RequestSinglOrg
    {
        public HoldMoneyRequest(Guid organizationId, Guid customerId, Guid walletId, decimal sum, string comment)
            : base(organizationId)
        {
            CustomerId = customerId;
            WalletId = walletId;
            Sum = sum;
            Comment = comment;
        }

        [JsonProperty("customerId")]
        public Guid CustomerId { get; set; }

        [JsonProperty("walletId")]
        public Guid WalletId { get; set; }

        [JsonProperty("sum")]
        public decimal Sum { get; set; }

        [JsonProperty("comment")]
        public string Comment { get; set; }
    }

    /// <summary>
    /// Request for /api/1/loyalty/iiko/customer/wallet/cancel_hold
    /// </summary>
    public class CancelHoldMoneyRequest : RequestSinglOrg
    {
        public CancelHoldMoneyRequest(Guid organizationId, Guid transactionId) : base(organizationId)
            => TransactionId = transactionId;

        [JsonProperty("transactionId")]
        public Guid TransactionId { get; set; }
    }

    /// <summary>
    /// Request for /api/1/order/create
    /// </summary>
    public class CreateOrderRequest : RequestSinglOrg
    {
        public CreateOrderRequest(Guid organizationId, Guid terminalGroupId, Order order, int? timeout)
            : base(organizationId)
        {
            TerminalGroupId = terminalGroupId;
            Order = order;
            CreateOrderSettings = new CreateOrderSettings { TransportToFrontTimeout = timeout };
        }

        [JsonProperty("terminalGroupId")]
        public Guid TerminalGroupId { get; set; }

        [JsonProperty("order")]
        public Order Order { get; set; }

        [JsonProperty("createOrderSettings")]
        public CreateOrderSettings CreateOrderSettings { get; set; }
    }

    /// <summary>
    /// Request for /api/1/commands/status
    /// </summary>
    public class OrderStatusRequest : RequestSinglOrg
    {
        public OrderStatusRequest(Guid organizationId, Guid correlationId) : base(organizationId)
            => CorrelationId = correlationId;

        [JsonProperty("correlationId")]
        public Guid CorrelationId { get; set; }
    }

    /// <summary>
    /// Request for /api/1/order/close
    /// </summary>
    public class CloseOrderRequest : RequestSinglOrg
    {
        public CloseOrderRequest(Guid organizationId, Guid orderId, ChequeAdditionalInfo chequeAdditionalInfo)
            : base(organizationId)
        {
            OrderId = orderId;
            ChequeAdditionalInfo = chequeAdditionalInfo;
        }

        [JsonProperty("orderId")]
        public Guid OrderId { get; set; }

        [JsonProperty("chequeAdditionalInfo")]
        public ChequeAdditionalInfo ChequeAdditionalInfo { get; set; }
    }

    /// <summary>
    /// Request for /api/1/order/init_by_posOrder
    /// </summary>
    public class InitOrdersByPosOrderIdRequest : RequestSinglOrg
    {
        public InitOrdersByPosOrderIdRequest(Guid organizationId, Guid terminalGroupId, List<Guid> posOrderIds)
            : base(organizationId)
        {
            TerminalGroupId = terminalGroupId;
            PosOrderIds = posOrderIds;
        }

        [JsonProperty("terminalGroupId")]
        public Guid TerminalGroupId { get; set; }

        [JsonProperty("posOrderIds")]
        public List<Guid> PosOrderIds { get; set; }
    }

    /// <summary>
    /// Request for /api/1/order/by_id
    /// </summary>
    public class RetrieveOrdersByIDs : RequestMultiOrg
    {
        public RetrieveOrdersByIDs(List<Guid> organizationIds, List<Guid> orderIds) : base(organizationIds)
            => OrderIds = orderIds;

        [JsonProperty("orderIds")]
        public List<Guid> OrderIds { get; set; }
    }

    /// <summary>
    /// Request for /api/1/deliveries/by_id
    /// </summary>
    public class RetrieveDeliveryOrdersByIDs : RequestSinglOrg
    {
        public RetrieveDeliveryOrdersByIDs(Guid organizationId, List<Guid> orderIds) : base(organizationId)
            => OrderIds = orderIds;

        [JsonProperty("orderIds")]
        public List<Guid> OrderIds { get; set; }
    }

    /// <summary>
    /// Request for /api/1/order/add_customer
    /// </summary>
    public class AddCustomerToOrderRequest : RequestSinglOrg
    {
        public AddCustomerToOrderRequest(Guid organizationId, Guid orderId, Guid customerId, string phone)
            : base(organizationId)
        {
            OrderId = orderId;
            Customer = new OrderCustomer { Id = customerId };
            Phone = phone;
        }

        [JsonProperty("orderId")]
        public Guid OrderId { get; set; }

        [JsonProperty("customer")]
        public OrderCustomer Customer { get; set; }

        [JsonProperty("phone")]
        public string Phone { get; set; }
    }

    /// <summary>
    /// Request for /api/1/order/change_payments
    /// </summary>
    public class ChangeTableOrdersPaymentsRequest : RequestSinglOrg
    {
        public ChangeTableOrdersPaymentsRequest(Guid organizationId, Guid orderId, List<Payment> payments,
            List<Payment> tips) : base(organizationId)
        {
            OrderId = orderId;
            Payments = payments;
            Tips = tips;
        }

        [JsonProperty("orderId")]
        public Guid OrderId { get; set; }

        [JsonProperty("payments")]
        public List<Payment> Payments { get; set; }

        [JsonProperty("tips")]
        public List<Payment> Tips { get; set; }
    }
}
