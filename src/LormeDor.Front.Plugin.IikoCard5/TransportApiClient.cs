/*
 * Calls the transport API by POSTing JSON to paths under the BaseUrl setting, and turns each reply
 * into a DTO or an exception. Every public method builds a request object from the configured
 * OrganizationId, sometimes adding IIkoCard5Plugin.TerminalGroupId. It sends that object through
 * Request and blocks on .Result. A 200 OK body is deserialized; for any other status most methods
 * throw with the ErrorDescription parsed from the body. No token is fetched up front: Request gets
 * one through GetToken only when a call comes back Unauthorized, then retries once. HoldMoney and
 * CancelHoldMoney also add and remove entries in the plugin's HoldTransactionsCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Get.Binaries.IikoTransportDTOs.DTOs;
using Get.Binaries.IikoTransportDTOs.Requests;
using Get.Binaries.IikoTransportDTOs.Responses;
using Newtonsoft.Json;
using Resto.Front.Api;

namespace LormeDor.Front.Plugin.IIkoCard5
{
    public class TransportApiClient : IDisposable
    {
        /// <summary>
        /// Both statics are read from settings once, when the type is first used, and are shared by
        /// every instance.
        /// </summary>
        public static readonly string ApiKey = Properties.Settings.Default.ApiKey;
        public static readonly Guid OrganizationId = Properties.Settings.Default.OrganisationId;
        /// <summary>
        /// Bearer token for the API; null until the first Unauthorized reply makes Request call
        /// GetToken.
        /// </summary>
        private string _token;
        /// <summary>
        /// Replaced by SetTimeOut, so whichever client is current at the time of a call is the one
        /// used and later disposed.
        /// </summary>
        private HttpClient _webClient;

        /// <summary>
        /// Controls the request/response dumps in Request and the per-method log lines.
        /// </summary>
        private readonly bool _logging = Properties.Settings.Default.FullLogging;
        
        public TransportApiClient()
        {
            if (_logging)
            {
                PluginContext.Log.Info(
                    $" === Settings [TRANSPORT] ===\nURL: {Properties.Settings.Default.BaseUrl}\nApiKey: ***\nOrganisationId: {Properties.Settings.Default.OrganisationId}\nTimeOut: {Properties.Settings.Default.RequestTimOut}");
            }
            // Until SetTimeOut is called, requests may run for up to five minutes before the
            // client gives up.
            _webClient = new HttpClient 
            {
                BaseAddress = new Uri(Properties.Settings.Default.BaseUrl),
                Timeout = TimeSpan.FromMinutes(5)
            };
        }

        /// <summary>
        /// Builds a new client instead of changing Timeout on the old one, because HttpClient does
        /// not allow Timeout to change once it has sent a request. RequestTimOut is in
        /// milliseconds: the default 2000 becomes 2000 × 10,000 ticks = 20,000,000 ticks, which is
        /// 2 seconds.
        /// </summary>
        public void SetTimeOut()
        {
            _webClient = new HttpClient
            {
                BaseAddress = new Uri(Properties.Settings.Default.BaseUrl),
                Timeout = new TimeSpan(Properties.Settings.Default.RequestTimOut * TimeSpan.TicksPerMillisecond)
            };
            PluginContext.Log.Info($"Requests timeout changed to {_webClient.Timeout}");
        }

        /// <summary>
        /// Returns the HTTP status and raw body as a pair. Network and other failures do not throw
        /// out of this method; they come back as BadRequest with the innermost exception message as
        /// the body. tokenRefreshed limits the token refresh to one retry.
        /// </summary>
        private async Task<KeyValuePair<HttpStatusCode, string>> Request<T>(string url, T requestObject, bool tokenRefreshed = false)
        {
            try
            {
                var requestJson = JsonConvert.SerializeObject(requestObject, Formatting.Indented);
                if (_logging)
                {
                    // The access_token request body is built from ApiKey, so it is masked in the
                    // log. Its reply, logged below, is masked too.
                    PluginContext.Log.Info($"<- <- Request to transport [{url}]:\n{(url.Contains("access_token") ? "***" : requestJson)}");
                }

                var content = new StringContent(requestJson, Encoding.UTF8, "application/json");
                // The header lives on the shared client, so it is set again before each non-token
                // call with whatever _token holds now. The token request itself goes out without
                // this step.
                if (!url.Contains("access_token"))
                    _webClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
                var response = await _webClient.PostAsync(url, content);
                var jsonString = await response.Content.ReadAsStringAsync();
                if (_logging)
                {
                    PluginContext.Log.Info($" -> -> Resp from transport ({response.StatusCode}):\n" + (url.Contains("access_token") ? "***" : jsonString));
                }

                // The else belongs to the inner if. A 401 that names the API key throws at once.
                // Any other 401 triggers one token refresh and a retry. A 401 on the retry, where
                // tokenRefreshed is true, falls through and is returned as is.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    if (jsonString.Contains($"Login {ApiKey} is not authorized."))
                        throw new Exception($"Login {ApiKey} is not authorized.");
                    else if (!tokenRefreshed)
                    {
                        // If GetToken throws, that exception is also caught below and reported as
                        // BadRequest with GetToken's message.
                        GetToken();
                        // Retries with tokenRefreshed set to true, so a second 401 cannot cause
                        // endless refreshing.
                        return await Request(url, requestObject, true);
                    }

                return new KeyValuePair<HttpStatusCode, string>(response.StatusCode, jsonString);
            }

            catch (HttpRequestException be)
            {
                // Each catch logs the full exception but returns only the deepest message. For
                // example, an HttpRequestException wrapping a WebException wrapping a socket error
                // yields the socket error's text.
                PluginContext.Log.Info($"[HttpRequestException]: {be}");
                return new KeyValuePair<HttpStatusCode, string>(HttpStatusCode.BadRequest,
                    GetInnerExeption(be));
            }
            catch (WebException be)
            {
                PluginContext.Log.Info($"[WebException]: {be}");
                return new KeyValuePair<HttpStatusCode, string>(HttpStatusCode.BadRequest,
                    GetInnerExeption(be));
            }
            catch (Exception be)
            {
                PluginContext.Log.Info($"[Exception]: {be}");
                return new KeyValuePair<HttpStatusCode, string>(HttpStatusCode.BadRequest,
                    GetInnerExeption(be));
            }
        }

        /// <summary>
        /// Follows InnerException recursively and returns the Message of the last exception in the
        /// chain.
        /// </summary>
        private static string GetInnerExeption(Exception ex)
        {
            if (ex.InnerException != null) return GetInnerExeption(ex.InnerException);
            return ex.Message;
        }

        private void GetToken()
        {
            if (_logging)
            {
                PluginContext.Log.Info("GetToken method.");
            }

            // Clears the old token first, so it is not used if fetching a new one fails.
            _token = string.Empty;
            // Passes tokenRefreshed = true, so a 401 here is returned rather than triggering
            // another GetToken. The path contains access_token, so no bearer header is set for
            // this call.
            var result =
                Request("/api/1/access_token", new AccessTokenRequest(ApiKey), true)
                    .Result;
            if (result.Key == HttpStatusCode.OK)
            {
                var accessToken = JsonConvert.DeserializeObject<AccessToken>(result.Value);
                _token = accessToken.Token;
            }
            else
            {
                // Called from Request, this exception ends up as a BadRequest result for the call
                // that triggered the refresh.
                throw new Exception("An error occurred while trying to get a _token.");
            }
        }

        public List<Organization> GetOrganizations(List<Organization> organizations = null)
        {
            if (_logging)
            {
                PluginContext.Log.Info("GetOrganizations method.");
            }

            // With null, a parameterless OrganizationsRequest is sent; otherwise the given
            // organizations are sent in the request.
            var request = organizations != null
                ? new OrganizationsRequest(organizations)
                : new OrganizationsRequest();
            var result = Request("/api/1/organizations", request).Result;
            if (result.Key == HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<Organizations>(result.Value).OrganizationsList;
            // The failure pattern used by most methods: a non-OK body is parsed as ErrorResponse
            // and its ErrorDescription becomes the exception message.
            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(result.Value).ErrorDescription);
        }

        public List<PaymentType> GetPaymentTypes()
        {
            if (_logging)
            {
                PluginContext.Log.Info("GetPaymentTypes method.");
            }

            var result = Request("/api/1/payment_types",
                new RequestMultiOrg(new List<Guid> {OrganizationId})).Result;
            if (result.Key == HttpStatusCode.OK)
            {
                var response = JsonConvert.DeserializeObject<PaymentTypesResponse>(result.Value);
                return response.PaymentTypesList;
            }

            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(result.Value).ErrorDescription);
        }

        public bool CheckTerminalAvailability()
        {
            if (_logging)
            {
                PluginContext.Log.Info("CheckTerminalAvailability method.");
            }

            // OrganizationId is sent both on its own and as a one-item list, together with the
            // plugin's single terminal group.
            var result =
                Request("/api/1/terminal_groups/is_alive",
                    new CheckTerminalsAvailability(OrganizationId, new List<Guid> {OrganizationId},
                        new List<Guid> {IIkoCard5Plugin.TerminalGroupId})).Result;

            if (result.Key == HttpStatusCode.OK)
            {
                var response =
                    JsonConvert.DeserializeObject<CheckTerminalsAvailabilityResponse>(result.Value);
                // A missing or empty status list is treated as a configuration error and throws,
                // rather than returning false.
                if (response.IsAliveStatus == null || response.IsAliveStatus.Count == 0)
                    throw new Exception(
                        "Check the settings of the main cash register in the group. The plugin has been stopped.");

                // Only the first status entry decides the result; any others are ignored.
                if (!response.IsAliveStatus.First().IsAlive)
                    return false;

                return true;
            }
            else
            {
                throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(result.Value).ErrorDescription);
            }
        }

        public List<Program> GetLoyaltyPrograms()
        {
            if (_logging)
            {
                PluginContext.Log.Info("GetLoyaltyPrograms method.");
            }

            var result = Request("/api/1/loyalty/iiko/program",
                new RequestSinglOrg(OrganizationId)).Result;
            if (result.Key == HttpStatusCode.OK)
            {
                var response = JsonConvert.DeserializeObject<LoyaltyProgramsResponse>(result.Value);
                return response.Programs;
            }

            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(result.Value).ErrorDescription);
        }

        /// <summary>
        /// The optional lists go into CalculateOrderRequest as passed, including null.
        /// </summary>
        public CalculateOrderResponse CalculateOrder(Order order,
            List<Guid> availablePaymentMarketingCampaignIds = null,
            List<Guid> applicableManualConditions = null,
            List<Guid> dynamicDiscounts = null)
        {
            if (_logging)
            {
                PluginContext.Log.Info("CalculateOrder method.");
            }

            var result = Request("/api/1/loyalty/iiko/calculate",
                new CalculateOrderRequest(
                    OrganizationId, IIkoCard5Plugin.TerminalGroupId, order,
                    availablePaymentMarketingCampaignIds, applicableManualConditions,
                    dynamicDiscounts)).Result;
            if (result.Key == HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<CalculateOrderResponse>(result.Value);
            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(result.Value).ErrorDescription);
        }
        
        /// <summary>
        /// Unlike the other calls, a non-OK reply here does not throw; it returns an empty list, so
        /// callers see "no conditions" instead of an error.
        /// </summary>
        internal List<DTOs.ManualCondition> GetManualConditions()
        {
            if (_logging)
            {
                PluginContext.Log.Info("GetManualConditions method.");
            }

            var result = Request("/api/1/loyalty/iiko/manual_condition",
                new RequestSinglOrg(OrganizationId)).Result;
            if (result.Key == HttpStatusCode.OK)
            {
                var response = JsonConvert.DeserializeObject<DTOs.ManualConditionsResponse>(result.Value);
                return response.ManualConditions;
            }

            return new List<DTOs.ManualCondition>();
        }

        public CustomerInfo GetCustomerInfo(string type, string identifier)
        {
            if (_logging)
            {
                PluginContext.Log.Info("GetCustomerInfo method.");
            }

            var request = new CustomerInfoRequest(OrganizationId, type, identifier);
            var result = Request("/api/1/loyalty/iiko/customer/info", request).Result;
            if (result.Key == HttpStatusCode.OK)
            {
                return JsonConvert.DeserializeObject<CustomerInfo>(result.Value);
            }

            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(result.Value).ErrorDescription);
        }

        public Transaction HoldMoney(Guid customerId, Guid walletId,
            decimal sum, string comment = "")
        {
            if (_logging)
            {
                PluginContext.Log.Info("HoldMoney method.");
            }

            var result =
                Request("/api/1/loyalty/iiko/customer/wallet/hold",
                    new HoldMoneyRequest(OrganizationId, customerId, walletId, sum, comment)).Result;
            if (result.Key == HttpStatusCode.OK)
            {
                var response = JsonConvert.DeserializeObject<Transaction>(result.Value);
                // Records the new hold's transaction id with the current local time.
                // CancelHoldMoney removes the entry again.
                IIkoCard5Plugin.HoldTransactionsCache.AddOrUpdate((Guid) response.TransactionId, DateTime.Now);
                return response;
            }

            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(result.Value).ErrorDescription);
        }

        public bool CancelHoldMoney(Guid transactionId)
        {
            if (_logging)
            {
                PluginContext.Log.Info("CancelHoldMoney method.");
            }

            var request = new CancelHoldMoneyRequest(OrganizationId, transactionId);
            var result = Request("/api/1/loyalty/iiko/customer/wallet/cancel_hold", request).Result;
            // Besides OK, two server error texts count as success: the hold is already bound to an
            // order, or the transaction was already cancelled. In those cases the hold is dropped
            // from the cache as well.
            if (result.Key == HttpStatusCode.OK || result.Value.Contains("Can not cancel hold because parent transaction is already binded to order")
                || result.Value.Contains($"Transaction with id={transactionId} was canceled earlier."))
            {
                IIkoCard5Plugin.HoldTransactionsCache.Delete(transactionId);
                return true;
            }

            // Any other failure throws and leaves the cache entry in place.
            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(result.Value).ErrorDescription);
        }

        /// <summary>
        /// TimOut is passed into CreateOrderRequest unchanged; when it is null, the request carries
        /// no value for it.
        /// </summary>
        public CreateOrderResponse CreateOrder(Order order, int? TimOut = null)
        {
            if (_logging)
            {
                PluginContext.Log.Info("CreateOrder method.");
            }

            var result = Request("/api/1/order/create",
                new CreateOrderRequest(OrganizationId, IIkoCard5Plugin.TerminalGroupId,
                    order, TimOut)).Result;
            if (result.Key == HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<CreateOrderResponse>(result.Value);
            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(result.Value)
                .ErrorDescription);
        }

        /// <summary>
        /// Takes the CorrelationId returned by the order-changing calls below and returns the State
        /// text of that command.
        /// </summary>
        public string CheckRequestStatus(Guid correlationId)
        {
            if (_logging)
            {
                PluginContext.Log.Info("CheckOrdersStatus method.");
            }

            var result = Request("/api/1/commands/status",
                new OrderStatusRequest(OrganizationId, correlationId)).Result;
            if (result.Key == HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<StatusResponse>(result.Value).State;
            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(result.Value)
                .ErrorDescription);
        }

        /// <summary>
        /// CloseOrder, InitOrderById, AddCustomerToOrder and ChangeTableOrdersPayments all return a
        /// CorrelationId, which can be passed to CheckRequestStatus.
        /// </summary>
        public Guid? CloseOrder(Guid orderId, ChequeAdditionalInfo chequeAdditionalInfo = null)
        {
            if (_logging)
            {
                PluginContext.Log.Info("CloseOrder method.");
            }

            var result = Request("/api/1/order/close",
                new CloseOrderRequest(OrganizationId, orderId, chequeAdditionalInfo)).Result;
            if (result.Key == HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<Response>(result.Value).CorrelationId;
            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(result.Value)
                .ErrorDescription);
        }

        public Guid? InitOrderById(List<Guid> orderIds)
        {
            if (_logging)
            {
                PluginContext.Log.Info("InitOrderById method.");
            }

            var result = Request("/api/1/order/init_by_posOrder",
                new InitOrdersByPosOrderIdRequest(OrganizationId, IIkoCard5Plugin.TerminalGroupId,
                    orderIds)).Result;
            if (result.Key == HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<Response>(result.Value).CorrelationId;
            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(result.Value)
                .ErrorDescription);
        }

        public RetrieveOrdersByIDsResponse RetrieveOrdersByIDs(List<Guid> orderIds)
        {
            if (_logging)
            {
                PluginContext.Log.Info("RetrieveOrdersByIDs method.");
            }

            // This call sends the organization as a one-item list. The delivery variant below
            // sends a single id and reads the same response type.
            var result = Request("/api/1/order/by_id",
                new RetrieveOrdersByIDs(new List<Guid> {OrganizationId}, orderIds)).Result;
            if (result.Key == HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<RetrieveOrdersByIDsResponse>(result.Value);
            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(result.Value)
                .ErrorDescription);
        }

        public Guid? AddCustomerToOrder(Guid orderId, Guid customerId, string phone)
        {
            if (_logging)
            {
                PluginContext.Log.Info("AddCustomerToOrder method.");
            }

            var result = Request("/api/1/order/add_customer",
                new AddCustomerToOrderRequest(OrganizationId, orderId, customerId, phone)).Result;
            if (result.Key == HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<Response>(result.Value).CorrelationId;
            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(result.Value)
                .ErrorDescription);
        }

        /// <summary>
        /// payments and tips are passed on as given, including null.
        /// </summary>
        public Guid? ChangeTableOrdersPayments(Guid orderId, List<Payment> payments = null, List<Payment> tips = null)
        {
            if (_logging)
            {
                PluginContext.Log.Info("ChangeTableOrdersPayments method.");
            }

            var result = Request("/api/1/order/change_payments",
                new ChangeTableOrdersPaymentsRequest(OrganizationId, orderId, payments, tips)).Result;
            if (result.Key == HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<Response>(result.Value).CorrelationId;
            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(result.Value)
                .ErrorDescription);
        }

        public RetrieveOrdersByIDsResponse RetrieveDeliveryOrdersByIDs(List<Guid> orderIds)
        {
            if (_logging)
            {
                PluginContext.Log.Info("RetrieveDeliveryOrdersByIDs method.");
            }

            var result = Request("/api/1/deliveries/by_id",
                new RetrieveDeliveryOrdersByIDs(OrganizationId, orderIds)).Result;
            if (result.Key == HttpStatusCode.OK)
                return JsonConvert.DeserializeObject<RetrieveOrdersByIDsResponse>(result.Value);
            throw new Exception(JsonConvert.DeserializeObject<ErrorResponse>(result.Value)
                .ErrorDescription);
        }

        /// <summary>
        /// Disposes only the current client. Clients replaced earlier by SetTimeOut are not kept
        /// here.
        /// </summary>
        public void Dispose()
        {
            _webClient?.Dispose();
        }
    }
}
