/*
 * Lets an external plugin drive loyalty payments for POS orders: guest identification, working out
 * how much of an order may be paid from the loyalty wallet, holding and cancelling money,
 * attaching guests to orders, and posting payments to the transport API. The constructor registers
 * each handler as a named external operation. It then blocks in Start until the wallet, payment
 * type and optional manual conditions are resolved. Until that happens, most handlers refuse
 * requests because the static ids are still Guid.Empty. Every handler decodes an RpcRequest,
 * checks its parameters, calls TransportApiClient or PosApiClient, and returns an encoded
 * RpcResponse. Failures come back as Success=false with the exception message. Amounts cross the
 * RPC boundary as integer hundredths and are converted to and from decimals here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Get.Binaries.IikoTransportDTOs;
using Get.Binaries.IikoTransportDTOs.DTOs;
using Get.Binaries.IikoTransportDTOs.Responses;
using Get.Common.Cache;
using LormeDor.Binaries.ExternalOperations.RPC;
using System.Text.RegularExpressions;
using LormeDor.Front.Plugin.IIkoCard5.DTOs;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.RemotingHelpers;
using Resto.Front.Api.UI;
using LormeDor.Front.Plugin.IIkoCard5.Properties;
using Receipt = LormeDor.Front.Plugin.IIkoCard5.DTOs.Receipt;
using LormeDor.Binaries.ExternalOperations;
using System.Collections.Concurrent;

namespace LormeDor.Front.Plugin.IIkoCard5
{
    /// <summary>
    /// Front plugin whose constructor registers the external operations and the two API clients,
    /// and whose Dispose releases all of them through the shared subscription list.
    /// </summary>
    [PluginLicenseModuleId(21016318)]
    public class IIkoCard5Plugin : IFrontPlugin, IDisposable
    {
        #region Properties, fields

        /// <summary>
        /// List of plugin subscriptions.
        /// </summary>
        /// <remarks>
        /// Allows to unsubscribe from events in <see cref="Dispose"/> method.
        /// </remarks>
        readonly List<IDisposable> _subscriptions;
        /// <summary>
        /// Loyalty wallet used for holds and balances; stays Guid.Empty until Start resolves it,
        /// and Calculate, HoldAuth, CalculateAndHoldMoney and IdentifyGuest reject requests while
        /// it is empty.
        /// </summary>
        private static Guid _walletId = Guid.Empty;
        /// <summary>
        /// Id of the host terminal group, written by Start on every configuration attempt.
        /// </summary>
        public static Guid TerminalGroupId = Guid.Empty;
        /// <summary>
        /// Marketing program id from settings; used to pick the payment limit in Calculate(Guid)
        /// and, when settings do not give them, to look up the wallet and payment type in Start.
        /// </summary>
        private static Guid _payProgramId = Settings.Default.PayProgramId;
        /// <summary>
        /// Payment type returned to the external plugin and used for posted payments; Guid.Empty
        /// until Start resolves it, which makes the handlers that check it throw.
        /// </summary>
        private static Guid _payPaymentTypeId = Guid.Empty;
        /// <summary>
        /// Manual condition ids applied to an order after guest identification; null when the
        /// AutoAppliedManualConditionsIds setting is blank.
        /// </summary>
        private List<Guid> _manualConditionsIds;
        
        /// <summary>
        /// Shared transport API client, assigned inside the constructor's subscription list so it
        /// is disposed together with the operation registrations.
        /// </summary>
        public static TransportApiClient TransportApiClient;
        /// <summary>
        /// Shared POS API client used by Calculate(Guid) to obtain payment limits; also disposed
        /// through the subscription list.
        /// </summary>
        public static POSApiClient PosApiClient;
        
        // for SetDeliveryCustomerAuthorizedInIikoBiz
        private static ICredentials _credentials;

        /// <summary>
        /// Persistent map from transaction id to time, stored as holdTransactionsCache.json in the
        /// plugin data storage directory; it is static, so one instance is shared by every plugin
        /// instance in the process.
        /// </summary>
        public static readonly SerializableCache<Guid, DateTime> HoldTransactionsCache = new SerializableCache<Guid, DateTime>(System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "holdTransactionsCache.json"));
        
        #endregion
        
        #region Constructor, destructor.

        /// <summary>
        /// Registers each external operation under the configured service name, creates both API
        /// clients, and then runs Start, which does not return until configuration succeeds, so
        /// plugin construction can block for minutes.
        /// </summary>
        public IIkoCard5Plugin()
        {            
            // Everything placed in this list is disposed in Dispose, which is why the API clients
            // are created here rather than separately.
            _subscriptions = new List<IDisposable>
            {
                PluginContext.Operations.RegisterExternalOperation(Settings.Default.ExternalOperationsServiceName, "identifyGuest",
                    new RemotableFunc<byte[], byte[]>(IdentifyGuest)),

                PluginContext.Operations.RegisterExternalOperation(Settings.Default.ExternalOperationsServiceName, "holdAuth",
                    new RemotableFunc<byte[], byte[]>(HoldAuth)),
                
                PluginContext.Operations.RegisterExternalOperation(Settings.Default.ExternalOperationsServiceName, "holdPayment",
                    new RemotableFunc<byte[], byte[]>(HoldPayment)),

                PluginContext.Operations.RegisterExternalOperation(Settings.Default.ExternalOperationsServiceName, "cancelPayment",
                    new RemotableFunc<byte[], byte[]>(CancelPayment)),

                PluginContext.Operations.RegisterExternalOperation(Settings.Default.ExternalOperationsServiceName, "checkIn",
                    new RemotableFunc<byte[], byte[]>(CheckIn)),

                PluginContext.Operations.RegisterExternalOperation(Settings.Default.ExternalOperationsServiceName, "changePayments",
                    new RemotableFunc<byte[], byte[]>(ChangePayments)),
                
                PluginContext.Operations.RegisterExternalOperation(Settings.Default.ExternalOperationsServiceName, "calculateAndHoldMoney",
                    new RemotableFunc<byte[], byte[]>(CalculateAndHoldMoney)),
                
                PluginContext.Operations.RegisterExternalOperation(Settings.Default.ExternalOperationsServiceName, "calculate",
                    new RemotableFunc<byte[], byte[]>(Calculate)),
                
                (TransportApiClient = new TransportApiClient()),
                (PosApiClient = new POSApiClient())
            };

            // Start runs last because it uses the clients created above; any handler called before
            // it finishes sees empty wallet or payment type ids and returns an error.
            Start();
        }
        
        #endregion
        
        #region Methods

        /// <summary>
        /// Asks the POS API for the payment calculation of the first order returned by GetOrders;
        /// First throws when there are no orders.
        /// </summary>
        private void TestMethod(IViewManager manager, IReceiptPrinter printer)
        {
            PosApiClient.GetPayments(PluginContext.Operations.GetOrders().First().Id, _payProgramId);
        }

        /// <summary>
        /// External "calculate" operation: returns the payment type and the largest sum, in
        /// hundredths, that the loyalty program allows for the given order.
        /// </summary>
        private byte[] Calculate(byte[] arg)
        {
            PluginContext.Log.Info("Calculate External called");
            
            RpcResponse response = new RpcResponse();
            
            try
            {
                // Both resolved ids must exist before any calculation, since the response carries
                // the payment type and the limit belongs to the wallet's program.
                if (_walletId == Guid.Empty)
                {
                    throw new Exception("Not yet able to get wallet info from TRN.");
                }
                
                if (_payPaymentTypeId == Guid.Empty)
                {
                    throw new Exception("Not yet able to get PayPaymentTypeId from TRN.");
                }

                // Decoding happens inside the try, so a malformed payload yields an error response
                // instead of an exception.
                RpcRequest request = Helper.ByteArrayToRequest(arg);
                
                PluginContext.Log.Info(" -> -> Request from ext plugin:\n" + JsonConvert.SerializeObject(request));

                request.Params.TryGetValue("orderId", out object orderIdParam);
                // A missing key and an empty value are treated alike; Guid.Parse below still
                // throws, and that is caught, if the value is not a GUID.
                if (orderIdParam == null || String.IsNullOrEmpty(orderIdParam.ToString()))
                {
                    throw new Exception("Parameter \"orderId\" don't has value.");
                }

                // Calculate(Guid) never throws: it reports failure through the "success" and
                // "exception" entries, which are checked next.
                var calculateResponse = Calculate(Guid.Parse(orderIdParam.ToString()));

                // The inner result stores success as the string "true" or "false", so it is parsed
                // back to a boolean here.
                var success = Boolean.Parse(calculateResponse["success"].ToString());
                if (!success)
                {
                    response.Success = success;
                    response.Exception = new RpcException(calculateResponse["exception"].ToString());
                    
                    PluginContext.Log.Warn(" <- <- Response to ext plugin:\n" + JsonConvert.SerializeObject(response));
                    
                    return Helper.ResponseToByteArray(response);
                }
                
                // maxSum is converted to hundredths and truncated by the cast, for example 123.456
                // becomes 12345.6 and then 12345.
                response = new RpcResponse
                {
                    Success = true,
                    Params = new Dictionary<String, Object>
                    {
                        { "paymentTypeId", _payPaymentTypeId },
                        { "maxSum", (Int32)(Decimal.Parse(calculateResponse["maxSum"].ToString()) * 100) }
                    }
                };
                
                PluginContext.Log.Info(" <- <- Response to ext plugin:\n" + JsonConvert.SerializeObject(response));
                
                return Helper.ResponseToByteArray(response);
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Exception = new RpcException(e.Message);
                
                PluginContext.Log.Warn(" <- <- Response to ext plugin:\n" + JsonConvert.SerializeObject(response));
                
                return Helper.ResponseToByteArray(response);
            }
        }
        
        /// <summary>
        /// External "checkIn" operation: finds the transport copy of a POS order, attaches the
        /// loyalty customer and phone to it, and returns the transport order id for later
        /// ChangePayments calls.
        /// </summary>
        private byte[] CheckIn(byte[] arg)
        {
            PluginContext.Log.Info("CheckIn External called");
            
            RpcResponse response = new RpcResponse();
            
            try
            {
                RpcRequest request = Helper.ByteArrayToRequest(arg);
                
                PluginContext.Log.Info(" -> -> Request from ext plugin:\n" + JsonConvert.SerializeObject(request));

                // All three parameters are required; the first one missing stops the call with a
                // named error.
                request.Params.TryGetValue("orderId", out object orderIdParam);
                if (orderIdParam == null || String.IsNullOrEmpty(orderIdParam.ToString()))
                {
                    throw new Exception("Parameter \"orderId\" don't has value.");
                }
                
                request.Params.TryGetValue("customerId", out object customerIdParam);
                if (customerIdParam == null || String.IsNullOrEmpty(customerIdParam.ToString()))
                {
                    throw new Exception("Parameter \"customerId\" don't has value.");
                }

                request.Params.TryGetValue("phone", out object phoneParam);
                if (phoneParam == null || String.IsNullOrEmpty(phoneParam.ToString()))
                {
                    throw new Exception("Parameter \"phone\" don't has value.");
                }

                // GetTransportOrder may sleep and retry several times, so this call can take
                // seconds.
                OrderInfo order = GetTransportOrder(TransportApiClient, Guid.Parse(orderIdParam.ToString()));
                
                // The transport call returns a correlation id for an asynchronous request, or null
                // when it could not be started.
                Guid? addCustomerToOrderResalt = TransportApiClient.AddCustomerToOrder(order.Id, Guid.Parse(customerIdParam.ToString()), phoneParam.ToString());
                if (!addCustomerToOrderResalt.HasValue)
                {
                    throw new Exception("CheckIn error - cannot addCustomerToOrder.");
                }
                
                // Polls up to five times for "Success"; its result is not checked, so the response
                // is built even if the request is still pending.
                CheckRequestStatus(TransportApiClient, addCustomerToOrderResalt.Value);

                response = new RpcResponse
                {
                    Success = true,
                    Params = new Dictionary<String, Object>
                    {
                        { "transportOrderId", order.Id }
                    }
                };
                
                PluginContext.Log.Info(" <- <- Response to ext plugin:\n" + JsonConvert.SerializeObject(response));
                
                return Helper.ResponseToByteArray(response);
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Exception = new RpcException(e.Message);
                
                PluginContext.Log.Warn(" <- <- Response to ext plugin:\n" + JsonConvert.SerializeObject(response));
                
                return Helper.ResponseToByteArray(response);
            }
        }

        /// <summary>
        /// External "calculateAndHoldMoney" operation: optionally cancels an earlier hold,
        /// calculates the allowed sum for the order, and holds that amount on the wallet of the
        /// order's first customer.
        /// </summary>
        private byte[] CalculateAndHoldMoney(byte[] arg)
        {
            PluginContext.Log.Info("CalculateAndHoldMoney External called");
            
            RpcResponse response = new RpcResponse();
            
            try
            {
                if (_walletId == Guid.Empty)
                {
                    throw new Exception("Not yet able to get wallet info from TRN.");
                }
                
                if (_payPaymentTypeId == Guid.Empty)
                {
                    throw new Exception("Not yet able to get PayPaymentTypeId from TRN.");
                }
                
                RpcRequest request = Helper.ByteArrayToRequest(arg);
                
                PluginContext.Log.Info(" -> -> Request from ext plugin:\n" + JsonConvert.SerializeObject(request));

                request.Params.TryGetValue("orderId", out object orderIdParam);
                if (orderIdParam == null || String.IsNullOrEmpty(orderIdParam.ToString()))
                {
                    throw new Exception("Parameter \"orderId\" don't has value.");
                }
                
                // holdTransactionId is optional; when supplied, the previous hold is cancelled
                // before the new calculation so that money is not held twice for one order.
                request.Params.TryGetValue("holdTransactionId", out object holdTransactionIdParam);
                Guid _orderId = Guid.Parse(orderIdParam.ToString());
                if (holdTransactionIdParam != null)
                {
                    // The cancellation result is not checked, so the flow continues even if the
                    // earlier hold could not be cancelled.
                    TransportApiClient.CancelHoldMoney(Guid.Parse(holdTransactionIdParam.ToString()));
                }
                    
                var calculateResponse = Calculate(_orderId);

                var success = Boolean.Parse(calculateResponse["success"].ToString());
                if (!success)
                {
                    response.Success = success;
                    response.Exception = new RpcException(calculateResponse["exception"].ToString());
                    
                    PluginContext.Log.Warn(" <- <- Response to ext plugin:\n" + JsonConvert.SerializeObject(response));
                    
                    return Helper.ResponseToByteArray(response);
                }
                
                // Decimal amount in currency units; it is converted to hundredths only when the
                // response is built.
                decimal _maxSum = Decimal.Parse(calculateResponse["maxSum"].ToString());

                Guid? holdTransactionId;
                // A zero or negative limit means nothing can be paid from the wallet, so no hold
                // is placed.
                if (_maxSum > 0)
                {
                    // The guest comes from the first customer on the POS order; First throws when
                    // the order has no customers, and the catch turns that into an error response.
                    IOrder order = PluginContext.Operations.GetOrderById(Guid.Parse(orderIdParam.ToString()));
                    Guid _guestId = PluginContext.Operations.GetClientById(order.CustomerIds.First()).IikoBizId;
                    
                    holdTransactionId = TransportApiClient.HoldMoney(_guestId, _walletId, _maxSum, "Hold for order#" + order.Number).TransactionId;
                    
                    // A hold without a transaction id is reported as a successful response with
                    // zero sum and an empty transaction id instead of as an error.
                    if (!holdTransactionId.HasValue)
                    {
                        _maxSum = 0;
                        holdTransactionId = Guid.Empty;
                    }
                }
                else
                {
                    _maxSum = 0;
                    holdTransactionId = Guid.Empty;
                }

                // holdTransactionId always has a value at this point, because both branches above
                // assign one.
                response = new RpcResponse
                {
                    Success = true,
                    Params = new Dictionary<String, Object>
                    {
                        { "paymentTypeId", _payPaymentTypeId },
                        { "holdTransactionId", holdTransactionId.Value },
                        { "maxSum", (Int32)(_maxSum * 100) }
                    }
                };
                
                PluginContext.Log.Info(" <- <- Response to ext plugin:\n" + JsonConvert.SerializeObject(response));
                
                return Helper.ResponseToByteArray(response);
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Exception = new RpcException(e.Message);
                
                PluginContext.Log.Warn(" <- <- Response to ext plugin:\n" + JsonConvert.SerializeObject(response));
                
                return Helper.ResponseToByteArray(response);
            }
        }
        
        /// <summary>
        /// External "changePayments" operation: replaces the payments of a transport table order
        /// with one loyalty payment, identified either by a hold token or by the guest phone.
        /// </summary>
        private byte[] ChangePayments(byte[] arg)
        {
            PluginContext.Log.Info("ChangePayments External called");
            
            RpcResponse response = new RpcResponse();
            
            try
            {
                // Only the payment type is needed here; the wallet is not touched.
                if (_payPaymentTypeId == Guid.Empty)
                {
                    throw new Exception("Not yet able to get PayPaymentTypeId from TRN.");
                }
                
                RpcRequest request = Helper.ByteArrayToRequest(arg);
                
                PluginContext.Log.Info(" -> -> Request from ext plugin:\n" + JsonConvert.SerializeObject(request));

                request.Params.TryGetValue("transportOrderId", out object transportOrderIdParam);
                if (transportOrderIdParam == null || String.IsNullOrEmpty(transportOrderIdParam.ToString()))
                {
                    throw new Exception("Parameter \"transportOrderId\" don't has value.");
                }

                request.Params.TryGetValue("sum", out object paymentSumParam);
                if (paymentSumParam == null || String.IsNullOrEmpty(paymentSumParam.ToString()))
                {
                    throw new Exception("Parameter \"sum\" don't has value.");
                }

                request.Params.TryGetValue("holdTransactionId", out object holdTransactionIdParam);
                request.Params.TryGetValue("phone", out object phoneParam);
                // At least one identifier is needed: a hold transaction id or a phone number.
                if ((holdTransactionIdParam == null || String.IsNullOrEmpty(holdTransactionIdParam.ToString())) &&
                    (phoneParam == null || String.IsNullOrEmpty(phoneParam.ToString())))
                {
                    throw new Exception("At least one parameter must have a value - \"holdTransactionId\" or \"phone\".");
                }

                // The hold id is preferred whenever the key is present, even if the phone is also
                // given, and is sent as a payment token; otherwise the phone is used.
                PaymentAdditionalData additionalData = holdTransactionIdParam != null 
                    ? new PaymentAdditionalData(holdTransactionIdParam.ToString(), "PaymentToken", "iikoCard")
                    : new PaymentAdditionalData(phoneParam.ToString(), "phone", "iikoCard");
                
                // The sum arrives in hundredths and is divided by 100, for example "15050" becomes
                // 150.50.
                Payment payment = new Payment("IikoCard", _payPaymentTypeId, Decimal.Parse(paymentSumParam.ToString())/100, false, false, additionalData);

                // Returns a correlation id for the asynchronous change, or null when the request
                // failed; the status is not polled here and the id is returned to the caller
                // instead.
                Guid? changePaymentsResalt = TransportApiClient.ChangeTableOrdersPayments(Guid.Parse(transportOrderIdParam.ToString()), new List<Payment>() {payment});

                if (!changePaymentsResalt.HasValue)
                {
                    throw new Exception("ChangePaymentsResalt is null.");
                }

                response = new RpcResponse
                {
                    Success = true,
                    Params = new Dictionary<String, Object>
                    {
                        { "state", "succes" },
                        { "correlationId", changePaymentsResalt.Value.ToString() }
                    }
                };
                
                PluginContext.Log.Info(" <- <- Response to ext plugin:\n" + JsonConvert.SerializeObject(response));
                
                return Helper.ResponseToByteArray(response);
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Exception = new RpcException(e.Message);
                
                PluginContext.Log.Warn(" <- <- Response to ext plugin:\n" + JsonConvert.SerializeObject(response));
                
                return Helper.ResponseToByteArray(response);
            }
        }
        
        /// <summary>
        /// External "cancelPayment" operation: releases a money hold whose transaction id arrives
        /// in the holdPaymentResponse parameter.
        /// </summary>
        private byte[] CancelPayment(byte[] arg)
        {
            PluginContext.Log.Info("CancelPayment External called");
            
            RpcResponse response = new RpcResponse();
            
            try
            {
                RpcRequest request = Helper.ByteArrayToRequest(arg);
                
                PluginContext.Log.Info(" -> -> Request from ext plugin:\n" + JsonConvert.SerializeObject(request));
                
                request.Params.TryGetValue("holdPaymentResponse", out object holdPaymentResponseParam);
                if (holdPaymentResponseParam == null || String.IsNullOrEmpty(holdPaymentResponseParam.ToString()))
                {
                    throw new Exception("Parameter \"transactionId\" don't has value.");
                }

                // Guid.Parse throws for a value that is not a GUID, which the catch below reports
                // as an error response.
                var isSuccessCanceled = TransportApiClient.CancelHoldMoney(Guid.Parse(holdPaymentResponseParam.ToString()));

                // The transport client signals a failed cancellation with false rather than an
                // exception, so it is converted into one here.
                if (!isSuccessCanceled)
                {
                    throw new Exception("CancelHoldMoneyResalt is false.");
                }

                response = new RpcResponse
                {
                    Success = true,
                    Params = new Dictionary<String, Object>
                    {
                        {"status", "OK"},
                        {"transactionId", holdPaymentResponseParam}
                    }
                };
             
                PluginContext.Log.Info(" <- <- Response to ext plugin:\n" + JsonConvert.SerializeObject(response));
                
                return Helper.ResponseToByteArray(response);
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Exception = new RpcException(e.Message); 
                // The response is encoded before logging, so what is logged is what is returned.
                var responceData = Helper.ResponseToByteArray(response);

                PluginContext.Log.Warn(" <- <- Response to ext plugin:\n" + JsonConvert.SerializeObject(response));

                return responceData;
            }
        }
        
        /// <summary>
        /// External "holdPayment" operation: holds a sum on the given wallet for a POS guest and
        /// returns a receipt template that carries the resulting transaction id.
        /// </summary>
        private byte[] HoldPayment(byte[] arg)
        {
            PluginContext.Log.Info("HoldPayment External called");
            
            RpcResponse response = new RpcResponse();
            
            try
            {
                RpcRequest request = Helper.ByteArrayToRequest(arg);
                
                PluginContext.Log.Info(" -> -> Request from ext plugin:\n" + JsonConvert.SerializeObject(request));
                
                // customerId, paymentSum, paymentSystemKey, userSession and walletId are all
                // required; orderId is optional and only changes the hold comment.
                request.Params.TryGetValue("customerId", out object customerIdParam);
                if (customerIdParam == null || String.IsNullOrEmpty(customerIdParam.ToString()))
                {
                    throw new Exception("Parameter \"customerId\" don't has value.");
                }

                request.Params.TryGetValue("paymentSum", out object paymentSumParam);
                if (paymentSumParam == null || String.IsNullOrEmpty(paymentSumParam.ToString()))
                {
                    throw new Exception("Parameter \"paymentSum\" don't has value.");
                }

                request.Params.TryGetValue("paymentSystemKey", out object paymentSystemKeyParam);
                if (paymentSystemKeyParam == null || String.IsNullOrEmpty(paymentSystemKeyParam.ToString()))
                {
                    throw new Exception("Parameter \"paymentSystemKey\" don't has value.");
                }

                request.Params.TryGetValue("userSession", out object userSessionNumberParam);
                if (userSessionNumberParam == null || String.IsNullOrEmpty(userSessionNumberParam.ToString()))
                {
                    throw new Exception("Parameter \"userSession\" don't has value.");
                }

                request.Params.TryGetValue("walletId", out object walletIdParam);
                if (walletIdParam == null || String.IsNullOrEmpty(walletIdParam.ToString()))
                {
                    throw new Exception("Parameter \"walletId\" don't has value.");
                }

                IOrder order = null;
                request.Params.TryGetValue("orderId", out object orderIdParam);
                if (orderIdParam != null && !String.IsNullOrEmpty(orderIdParam.ToString()))
                {
                    // TryGetOrderById is used so that an unknown order id falls back to the
                    // session-based comment instead of failing.
                    order = PluginContext.Operations.TryGetOrderById(Guid.Parse(orderIdParam.ToString()));
                }

                IClient client = PluginContext.Operations.GetClientById(Guid.Parse(customerIdParam.ToString()));
                // The loyalty id is taken from the POS client by default, and may be replaced
                // below by the id recorded during IdentifyGuest.
                Guid? _guestId = client?.IikoBizId;
                
                // When the POS client has no loyalty id, the id stored in GuestsIds by an earlier
                // IdentifyGuest call is used; if none was stored, the dictionary lookup throws and
                // an error response is returned.
                if (client == null || client.IikoBizId == Guid.Empty)
                {
                    PluginContext.Log.Warn("Guest IikoBizId is incorrect: " + JsonConvert.SerializeObject(client));
                    _guestId = GuestsIds[client.Id];
                }
                else
                {
                    // A stored id that differs from the POS client's id takes precedence, because
                    // IdentifyGuest recorded the customer actually found by the loyalty service.
                    if (GuestsIds.ContainsKey(client.Id) && GuestsIds[client.Id] != client.IikoBizId)
                    {
                        PluginContext.Log.Warn($"Guest IikoBizId no equal iikoBizId '{GuestsIds[client.Id]}': " + JsonConvert.SerializeObject(client));
                        _guestId = GuestsIds[client.Id];
                    }
                }

                // The sum arrives in hundredths and is divided by 100. The comment reads
                // "Company(TerminalGroup) for order #N (id)" when the order is known, and
                // otherwise "Company(TerminalGroup) for session X".
                Transaction holdResponse = TransportApiClient.HoldMoney( 
                    _guestId.Value, 
                    Guid.Parse(walletIdParam.ToString()), 
                    Decimal.Parse(paymentSumParam.ToString())/100, 
                    order != null ? $"{PluginContext.Operations.GetHostRestaurant().CompanyName}({PluginContext.Operations.GetHostTerminalsGroup().Name}) for order #{order.Number} ({order.Id})" : $"{PluginContext.Operations.GetHostRestaurant().CompanyName}({PluginContext.Operations.GetHostTerminalsGroup().Name}) for session {userSessionNumberParam}");
                
                if (holdResponse == null)
                {
                    throw new Exception("HoldPaymentResalt is null.");
                }

                // The receipt is a template name plus arguments; the external side is expected to
                // render it with the transaction id.
                Receipt receipt = new Receipt
                {
                    Template = "transactionId",
                    Arguments = new Dictionary<string, string>()
                    {
                        {"transactionId", holdResponse.TransactionId.ToString()}
                    }
                };

                // approvedSum repeats the requested sum as received, in hundredths, so the whole
                // requested amount is reported as approved.
                response = new RpcResponse
                {
                    Success = true,
                    Params = new Dictionary<String, Object>
                    {
                        { "paymentSystemKey", paymentSystemKeyParam },
                        { "approvedSum", paymentSumParam },
                        { "receipt", receipt },
                    }
                };
                
                PluginContext.Log.Info(" <- <- Response to ext plugin:\n" + JsonConvert.SerializeObject(response));
                
                return Helper.ResponseToByteArray(response);
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Exception = new RpcException(e.Message);
                var responceData = Helper.ResponseToByteArray(response);
                
                PluginContext.Log.Warn(" <- <- Response to ext plugin:\n" + JsonConvert.SerializeObject(response));
                
                return responceData;
            }
        }
        
        /// <summary>
        /// External "holdAuth" operation: same calculation as "calculate", but the response also
        /// carries fixed empty validation and zero points fields next to maxSum in hundredths.
        /// </summary>
        private byte[] HoldAuth(byte[] arg)
        {
            PluginContext.Log.Info("HoldAuth External called");
            
            RpcResponse response = new RpcResponse();
            
            try
            {
                if (_walletId == Guid.Empty)
                {
                    throw new Exception("Not yet able to get wallet info from TRN.");
                }
                
                if (_payPaymentTypeId == Guid.Empty)
                {
                    throw new Exception("Not yet able to get PayPaymentTypeId from TRN.");
                }
                
                RpcRequest request = Helper.ByteArrayToRequest(arg);
                
                PluginContext.Log.Info(" -> -> Request from ext plugin:\n" + JsonConvert.SerializeObject(request));

                request.Params.TryGetValue("orderId", out object orderIdParam);
                if (orderIdParam == null || String.IsNullOrEmpty(orderIdParam.ToString()))
                {
                    throw new Exception("Parameter \"orderId\" don't has value.");
                }

                // Calculate(Guid) reports failure through its dictionary, which is turned into an
                // error response just below.
                var calculateResponse = Calculate(Guid.Parse(orderIdParam.ToString()));

                var success = Boolean.Parse(calculateResponse["success"].ToString());
                if (!success)
                {
                    response.Success = success;
                    response.Exception = new RpcException(calculateResponse["exception"].ToString());
                    
                    PluginContext.Log.Warn(" <- <- Response to ext plugin:\n" + JsonConvert.SerializeObject(response));
                    
                    return Helper.ResponseToByteArray(response);
                }
                
                response = new RpcResponse
                {
                    Success = true,
                    Params = new Dictionary<String, Object>
                    {
                        { "paymentTypeId", _payPaymentTypeId },
                        { "extPaymentValidate", "" },
                        { "points", 0 },
                        { "pointsEquiv", 0 },
                        { "maxSum", (int)(Decimal.Parse(calculateResponse["maxSum"].ToString()) * 100) }
                    }
                };
                
                PluginContext.Log.Info(" <- <- Response to ext plugin:\n" + JsonConvert.SerializeObject(response));
                
                return Helper.ResponseToByteArray(response);
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Exception = new RpcException(e.Message); 
                var responceData = Helper.ResponseToByteArray(response);
                
                PluginContext.Log.Warn(" <- <- Response to ext plugin:\n" + JsonConvert.SerializeObject(response));
                
                return responceData;
            }
        }
        
        /// <summary>
        /// External "identifyGuest" operation: finds a POS client by phone, card or other
        /// identifier, matches it with the loyalty customer, records the pair in GuestsIds, and,
        /// when an order id is given, makes that client the order's only customer before returning
        /// the wallet balance.
        /// </summary>
        private byte[] IdentifyGuest(byte[] arg)
        {
            PluginContext.Log.Info("IdentifyGuest External called");
            
            // Decoding happens before the try block, so a malformed payload raises an exception to
            // the caller instead of producing an error response.
            RpcRequest request = Helper.ByteArrayToRequest(arg);
            
            PluginContext.Log.Info(" -> -> Request from ext plugin:\n" + JsonConvert.SerializeObject(request));
            
            RpcResponse response = new RpcResponse();
            
            try
            {
                if (_walletId == Guid.Empty)
                {
                    throw new Exception("Not yet able to get wallet info from TRN.");
                }
                
                request.Params.TryGetValue("identifierType", out object identifierTypeParam);
                if (identifierTypeParam == null || String.IsNullOrEmpty(identifierTypeParam.ToString()))
                {
                    throw new Exception("Parameter \"identifierType\" don't has value.");
                } 
                
                request.Params.TryGetValue("identifier", out object identifierParam);
                if (identifierParam == null || String.IsNullOrEmpty(identifierParam.ToString()))
                {
                    throw new Exception("Parameter \"identifier\" don't has value.");
                }

                // orderId is optional; an absent or unparsable value leaves Guid.Empty, which
                // skips all order changes below.
                request.Params.TryGetValue("orderId", out object orderIdParam);
                Guid _orderId = Guid.Empty;
                if (orderIdParam != null)
                {
                    Guid.TryParse(orderIdParam.ToString(), out _orderId);
                }
                
                // The POS search must find at least one client, whatever the identifier type.
                IReadOnlyList<IClient> posClients = PluginContext.Operations.SearchClients(identifierParam.ToString());
                
                if (posClients == null || posClients.Count == 0) // Если по идентификатору пользователь не найден
                {
                    throw new Exception($"No guests found by {identifierParam}.");
                }

                if (posClients.Count > 1)
                {
                    PluginContext.Log.Warn($"Found multiple guests with {identifierParam}. {JsonConvert.SerializeObject(posClients)}");
                }

                CustomerInfo _customerInfo;
                // "PHONE" and "CARD" query the loyalty service with the identifier itself; any
                // other type uses the loyalty id of the first POS client found.
                switch (identifierTypeParam.ToString())
                {
                    case "PHONE" :
                        _customerInfo = TransportApiClient.GetCustomerInfo("phone", identifierParam.ToString());
                        break;
                    case "CARD" :
                        _customerInfo = TransportApiClient.GetCustomerInfo("cardTrack", identifierParam.ToString());
                        break;
                    default:
                        _customerInfo = TransportApiClient.GetCustomerInfo("id", posClients[0].IikoBizId.ToString());
                        break;
                }

                if (_customerInfo == null)
                {
                    throw new Exception($"No guests found by {identifierParam}.");
                }

                // The first POS client is the default. With several matches, the one whose loyalty
                // id equals the found customer is chosen; if none match, the first is kept and a
                // warning is logged.
                IClient client = posClients[0];
                if (posClients.All(x => x.IikoBizId != _customerInfo.Id))
                {
                    PluginContext.Log.Warn($"None of the guests have iikoBizId '{_customerInfo.Id}'.");
                } 
                else if (posClients.Count > 1)
                {
                    client = posClients.First(x => x.IikoBizId == _customerInfo.Id);
                }

                // Remove then Add keeps one entry per POS client, so a later identification
                // replaces the stored loyalty id that HoldPayment will use.
                if (GuestsIds.ContainsKey(client.Id))
                {
                    GuestsIds.Remove(client.Id);
                }
                GuestsIds.Add(client.Id, _customerInfo.Id);
                
                if (_orderId != Guid.Empty)
                {
                    IOrder order = PluginContext.Operations.GetOrderById(_orderId);

                    PluginContext.Log.Info("Customers in order: " + JsonConvert.SerializeObject(order.CustomerIds) + ".");

                    // Three cases: an order with no customers gets the client added; an order with
                    // any other customer has all customers removed before the client is added; an
                    // order holding only this client is left unchanged.
                    if (order.CustomerIds == null || order.CustomerIds.Count == 0)
                    {
                        PluginContext.Log.Info("Adding client to order. Client from iiko: " + JsonConvert.SerializeObject(client) + ".");

                        PluginContext.Operations.AddClientToOrder(_credentials, order, client);
                    } 
                    else if (order.CustomerIds != null && order.CustomerIds.Count > 0 && order.CustomerIds.Any(x => x != client.Id))
                    {
                        // Each removal is followed by a fresh read of the order so that the next
                        // call works on the current revision; the loop iterates over the customer
                        // list read before the first removal.
                        foreach (var id in order.CustomerIds)
                        {
                            PluginContext.Log.Info("Removed customer from order: customerId.");

                            PluginContext.Operations.RemoveOrderClient(_credentials, order, PluginContext.Operations.GetClientById(id));
                            
                            order = PluginContext.Operations.GetOrderById(_orderId);
                        }
                        
                        PluginContext.Log.Info("Adding client to order. Client from iiko: " + JsonConvert.SerializeObject(client) + ".");

                        PluginContext.Operations.AddClientToOrder(_credentials, order, client);
                        
                        order = PluginContext.Operations.GetOrderById(_orderId);

                        PluginContext.Log.Info("Customers in order: " + JsonConvert.SerializeObject(order.CustomerIds) + ".");
                    }
                    else
                    {
                        PluginContext.Log.Info("Order contains client. Client from iiko: " + JsonConvert.SerializeObject(client));
                    }

                    // For delivery orders the phone is set to the client's main phone and the
                    // customer is marked as authorized; First throws if the client has no main
                    // phone.
                    if (order is IDeliveryOrder deliveryOrder)
                    {
                        PluginContext.Log.Info("Change delivery client info");

                        PluginContext.Operations.CreateEditSession();

                        // The delivery order is read again before each change so that each edit
                        // works on the latest revision.
                        deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(_orderId);
                            
                        PluginContext.Operations.ChangeDeliveryPhone(client.Phones.First(x => x.IsMain).Value, deliveryOrder, _credentials);
                        
                        deliveryOrder = PluginContext.Operations.GetDeliveryOrderById(_orderId);
                        
                        PluginContext.Operations.SetDeliveryCustomerAuthorizedInIikoBiz(deliveryOrder, _credentials);
                    }

                    // Configured manual conditions are applied after the customer change, so the
                    // order is reread first.
                    if (_manualConditionsIds?.Count > 0)
                    {
                        order = PluginContext.Operations.GetOrderById(_orderId);
                        
                        PluginContext.Operations.ChangeOrderAppliedIikoCard5ManualConditions(_manualConditionsIds, order, _credentials);
                    }
                }
                
                // With no balance list, a default WalletBalance is used; with a list that lacks
                // the configured wallet, walletInfo is null and an empty wallet is returned.
                var walletInfo = _customerInfo.WalletBalances != null ? 
                    _customerInfo.WalletBalances.FirstOrDefault(w => w.Id == _walletId) : 
                    new WalletBalance();

                // customerId is the POS client id, not the loyalty id. pointsEnabled is true only
                // when a wallet entry exists and its balance is above zero.
                response = new RpcResponse
                {
                    Success = true,
                    Params = new Dictionary<String, Object>
                    {
                        { "customerId", client.Id},
                        { "customerName", _customerInfo.Name},
                        { "wallet", walletInfo != null ? new WalletToReturn(walletInfo) : new WalletToReturn()},
                        { "pointsEnabled", walletInfo != null && walletInfo.Balance > 0},
                        { "lockCode", ""}
                    }
                };
                
                PluginContext.Log.Info(" <- <- Response to ext plugin:\n" + JsonConvert.SerializeObject(response));
                
                return Helper.ResponseToByteArray(response);
            }
            catch (Exception e)
            {
                response.Success = false;
                response.Exception = new RpcException(e.Message); 
                var responceData = Helper.ResponseToByteArray(response);

                PluginContext.Log.Warn(" <- <- Response to ext plugin:\n" + JsonConvert.SerializeObject(response));
                
                return responceData;
            }
        }
        
        /// <summary>
        /// Finds the transport API copy of a POS order, polling because the order may not be
        /// available there yet, and throws if it cannot be found after the configured number of
        /// attempts.
        /// </summary>
        private OrderInfo GetTransportOrder(TransportApiClient transportApiClient, Guid orderId)
        {
            List<OrderInfo> transportOrders = null;
            
            IOrder posOrder = PluginContext.Operations.GetOrderById(orderId);
            // Delivery orders are looked up by their delivery id; table orders must first be
            // initialised on the transport side, and are then looked up by the POS order id.
            if (posOrder is IDeliveryOrder)
            {
                int i = 0;
                do
                {
                    i += 1;
                    
                    // i is at least 1 here, so every attempt, including the first, waits 500 ms;
                    // with AttemptsGetOrder set to 3 that is up to 1.5 s of sleeping.
                    if (i != 0)
                    {
                        Thread.Sleep(500);
                    }
                    
                    RetrieveOrdersByIDsResponse retrieveOrdersByIDsResalt = transportApiClient.RetrieveDeliveryOrdersByIDs(new List<Guid> { (posOrder as IDeliveryOrder).DeliveryId });

                    transportOrders = retrieveOrdersByIDsResalt.Orders;
                } 
                // The do-while runs at least once, so a setting of 0 or 1 still gives one lookup.
                while (i < Settings.Default.AttemptsGetOrder && 
                      (transportOrders == null || transportOrders.Count == 0));

                if (transportOrders == null || transportOrders.Count == 0)
                {
                    throw new Exception("RetrieveDeliveryOrdersByIDs error - retrieveOrdersByIDsResalt count is 0.");
                }
            }
            else
            {
                Guid? initOrderByIdResalt = transportApiClient.InitOrderById(new List<Guid> { orderId});
                if (!initOrderByIdResalt.HasValue)
                {
                    throw new Exception("GetTransportOrder error - cannot initOrderById.");
                }
                
                // With onlyOneRequest set, the status is requested once and not waited on; the
                // retrieval loop below does the waiting instead.
                CheckRequestStatus(transportApiClient, initOrderByIdResalt.Value, true);
                
                int i = 0;
                RetrieveOrdersByIDsResponse retrieveOrdersByIDsResalt=null;
                do
                {
                    i += 1;
                    
                    if (i != 0)
                    {
                        Thread.Sleep(500);
                    }
                    
                    retrieveOrdersByIDsResalt = transportApiClient.RetrieveOrdersByIDs(new List<Guid> { orderId });

                    transportOrders = retrieveOrdersByIDsResalt.Orders;
                } 
                while (i < Settings.Default.AttemptsGetOrder && 
                       ( transportOrders == null || transportOrders.Count == 0));

                if (transportOrders == null || transportOrders.Count == 0)
                {
                    // After the retries fail, the retrieval's own correlation status is requested
                    // once, and then the error is thrown regardless of that status.
                    if (retrieveOrdersByIDsResalt != null && retrieveOrdersByIDsResalt.CorrelationId != Guid.Empty)
                    {
                        CheckRequestStatus(transportApiClient, retrieveOrdersByIDsResalt.CorrelationId, true);    
                    }
                    
                    throw new Exception("RetrieveOrdersByIDs error - retrieveOrdersByIDsResalt count is 0.");
                }
            }

            // Only one id is requested, so the first result is taken as the order.
            return transportOrders.First();
        }

        /// <summary>
        /// Polls the status of an asynchronous transport request up to five times, 500 ms apart,
        /// returning true at the first "Success" or straight after the first request when
        /// onlyOneRequest is set, and false after all five attempts fail.
        /// </summary>
        private bool CheckRequestStatus(TransportApiClient transportApiClient, Guid correlationId, bool onlyOneRequest = false)
        {
            int attempt = 0;
            string status;
            do
            {
                attempt++;
                // attempt is at least 1 here, so every request, including the first, is preceded
                // by a 500 ms pause, about 2.5 s in total for five attempts.
                if (attempt != 0)
                {
                    Thread.Sleep(500);
                }
                status = transportApiClient.CheckRequestStatus(correlationId);
                
                if (onlyOneRequest || status == "Success")
                {
                    return true;
                }
            }
            while (attempt < 5);

            return false;
        }
        
        /// <summary>
        /// Shared calculation for the external operations: asks the POS API which campaigns apply
        /// to the order and returns the payment limit of the configured program, using string
        /// "true"/"false" flags instead of throwing.
        /// </summary>
        private Dictionary<String, Object> Calculate(Guid orderId)
        {
            try
            {
                PosCalculateResponse posCalculateResponse = PosApiClient.GetPayments(orderId, _payProgramId);
                if (posCalculateResponse == null)
                {
                    throw new Exception("CalculateOrder error - cannot calculate order.");
                }
                
                // Stays 0 when the program is not among the applicable campaigns or has no payment
                // limit, which the callers treat as nothing payable.
                decimal _maxSum = 0;

                if (posCalculateResponse.ApplicableMarketingCampaignInfos.Count > 0 && 
                    posCalculateResponse.ApplicableMarketingCampaignInfos.Any(x => x.Id == _payProgramId))
                {
                    PosApplicableMarketingCampaignInfo posApplicableMarketingCampaignInfo =
                        posCalculateResponse.ApplicableMarketingCampaignInfos.First(x => x.Id == _payProgramId);
                    
                    if (posApplicableMarketingCampaignInfo.PaymentLimit == null)
                    {
                        PluginContext.Log.Warn($"Cannot get payment limit of program '{_payProgramId}' - is null ({JsonConvert.SerializeObject(posApplicableMarketingCampaignInfo)})");
                    }
                    else
                    {
                        _maxSum = posApplicableMarketingCampaignInfo.PaymentLimit.MaxSum;
                    }
                }
                
                // maxSum stays a decimal in currency units here; each caller converts it to
                // hundredths itself.
                return new Dictionary<string, Object>
                {
                    { "success", "true" },
                    { "paymentTypeId", _payPaymentTypeId },
                    { "maxSum", _maxSum }
                };
            }
            catch (Exception e)
            {
                return new Dictionary<string, Object>
                {
                    { "success", "false" },
                    { "exception", e.Message }
                };
            }
        }
        
        /// <summary>
        /// Resolves the runtime configuration and retries the whole sequence every 60 seconds until
        /// it completes without an exception; the constructor is blocked for the whole time.
        /// </summary>
        private void Start()
        {
            bool errorCatched = false;
            do
            {
                errorCatched = false;
                try
                {
                    ITerminalsGroup terminalsGroup = PluginContext.Operations.GetHostTerminalsGroup();
                    TerminalGroupId = terminalsGroup.Id;
                    // The credentials are needed later by IdentifyGuest for order edits.
                    _credentials = PluginContext.Operations.AuthenticateByPin(Settings.Default.iikoUserPin);

                    PluginContext.Log.Info("Group\n" + JsonConvert.SerializeObject(terminalsGroup));
                    
                    // The configured organization must be among those visible to the API key,
                    // otherwise this attempt fails and is retried.
                    if (!TransportApiClient.GetOrganizations().Any(x => x.Id == TransportApiClient.OrganizationId))
                    {
                        throw new Exception($"Cannot find organisation {TransportApiClient.OrganizationId} for apiKey {TransportApiClient.ApiKey}");
                    }
                    
                    Guid paymentTypeId = Settings.Default.PaymentTypeId;
                    Guid walletId = Settings.Default.WalletId;

                    string autoAppliedManualConditionsIds = Settings.Default.AutoAppliedManualConditionsIds;
                    // A blank setting leaves _manualConditionsIds null and disables automatic
                    // conditions. "*" selects every condition the API returns; any other value is
                    // a semicolon-separated list of GUIDs.
                    if (!string.IsNullOrWhiteSpace(autoAppliedManualConditionsIds))
                    {
                        var manualConditions = TransportApiClient.GetManualConditions();

                        if (autoAppliedManualConditionsIds != "*")
                        {
                            // Entries that are not GUIDs are dropped, for example " x ; <guid> "
                            // keeps only the one valid id, after trimming.
                            var settingsManualConditionsIds = autoAppliedManualConditionsIds
                                .Split(';')
                                .Where(x => Guid.TryParse(x.Trim(), out var g))
                                .Select(x => Guid.Parse(x.Trim()))
                                .ToList();

                            manualConditions = manualConditions.Where(x => settingsManualConditionsIds.Contains(x.Id)).ToList();
                        }

                        _manualConditionsIds = manualConditions.Select(x => x.Id).ToList();
                        
                        PluginContext.Log.Info("AutoAppliedManualConditionsIds: " + JsonConvert.SerializeObject(manualConditions));
                    }

                    // When both ids are configured they are used as they are, and no loyalty
                    // program lookup is made.
                    if (IsValidGuid(paymentTypeId) && IsValidGuid(walletId))
                    {
                        _walletId = walletId;
                        _payPaymentTypeId = paymentTypeId;
                    }
                    else
                    {
                        // Whenever either setting is missing, the program lookup runs and must
                        // succeed, even if the other setting is valid.
                        List<PaymentType> paymentTypes = TransportApiClient.GetPaymentTypes();
                        Program program = TransportApiClient.GetLoyaltyPrograms().FirstOrDefault(x => x.MarketingCampaigns.Any(y => y.Id == _payProgramId));
                        if (program == null || program.WalletId == null)
                        {
                            throw new Exception($"Cannot find program with wallet by programId {_payProgramId}");
                        }
                
                        PluginContext.Log.Info($"Finded loya program \"{program.Name}\", walletId is {program.WalletId.Value}");
                
                        // A configured wallet still takes precedence over the program's wallet.
                        if (IsValidGuid(walletId))
                        {
                            _walletId = walletId;
                        }
                        else
                        {
                            _walletId = program.WalletId.Value;
                    
                            if (!IsValidGuid(_walletId))
                            {
                                throw new Exception("Wallet id is null or empty");
                            }
                        }
                
                        if (!IsValidGuid(paymentTypeId))
                        {
                            // find paymentType
                            PaymentType paymentType = paymentTypes.FirstOrDefault(x => x.ApplicableMarketingCampaigns.Contains(_payProgramId));
                            if (paymentType == null || paymentType.Id == Guid.Empty)
                            {
                                throw new Exception($"Cannot find payment type for program {program.Name}({_payProgramId})");
                            }
                    
                            PluginContext.Log.Info("Finded paymentType \"" + paymentType.Name + "\"");
                    
                            _payPaymentTypeId = paymentType.Id;
                    
                            if (!IsValidGuid(_payPaymentTypeId))
                            {
                                throw new Exception("PayPaymentTypeId id is null or empty");
                            }
                        }
                        else
                        {
                            _payPaymentTypeId = paymentTypeId;
                        }
                    }

                    // A failed availability check shows a warning and requests plugin shutdown;
                    // this catch does not rethrow, so the outer retry loop is not entered and the
                    // remaining steps still run.
                    try
                    {
                        TransportApiClient.CheckTerminalAvailability();
                    }
                    catch (Exception e)
                    {
                        // The inner exception message is preferred because it usually holds the
                        // underlying transport error.
                        string message = e.InnerException != null ? e.InnerException.Message : e.Message;
                        PluginContext.Operations.AddWarningMessage(message, "External IikoCard Plugin");
                        
                        PluginContext.Shutdown();
                    }

                    // The timer is started only after the ids above are set; it runs on every
                    // completed pass of this method.
                    CancelHoldTransactionsTimer.SetTimer();

                    TransportApiClient.SetTimeOut();
                    PosApiClient.SetTimeOut();
                }
                catch (Exception e)
                {
                    PluginContext.Log.Info(e.Message);
                    // A failed pass waits one minute before trying again, with no limit on the
                    // number of passes.
                    Thread.Sleep(60000);
                    errorCatched = true;
                }
            } while (errorCatched);
        }

        /// <summary>
        /// Treats both null and Guid.Empty as not configured.
        /// </summary>
        private bool IsValidGuid(Guid? guid)
        {
            if (!guid.HasValue || guid.Value == Guid.Empty)
            {
                return false;
            }

            return true;
        }
        
        #endregion

        #region IDisposable Members

        /// <inheritdoc />
        public void Dispose()
        {
            // Disposes the operation registrations and both API clients, skipping null entries.
            _subscriptions?.ForEach(x => x?.Dispose());
        }
        
        /// <summary>
        /// Maps a POS client id to the loyalty customer id found for it by IdentifyGuest;
        /// HoldPayment reads it when the POS client's own loyalty id is missing or differs. It is a
        /// plain static Dictionary shared by all callers.
        /// </summary>
        public static readonly Dictionary<Guid, Guid> GuestsIds = new Dictionary<Guid, Guid>();

        #endregion
    }
}
