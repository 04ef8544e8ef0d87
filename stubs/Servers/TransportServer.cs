// Stand-in for iiko Transport, the iiko cloud API (not to be had here): in-memory state from seed data,
// with the rules and error texts the plug-in relies on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    /// <summary>
    /// Answers iiko Transport paths from the in-memory seed JSON and keeps holds, orders, tokens
    /// and command ids in memory across requests. A token from /api/1/access_token must be sent as
    /// a Bearer header on every later call. A wallet hold lowers the customer's reported balance
    /// until it is cancelled. Once change_payments carries the hold's transaction id as a
    /// PaymentToken credential, the hold is Bound and can no longer be cancelled. Answers built
    /// through Command get a correlation id, which commands/status then accepts.
    /// </summary>
    public class TransportServer : StubServer
    {
        /// <summary>
        /// Seed data: apiLogins, organizations, terminalGroups, paymentTypes, programs, manualConditions,
        /// customers (id, name, phone, cardTrack, walletBalances) and deliveries
        /// </summary>
        public JObject Data { get; }
        public HashSet<string> Tokens { get; } = new HashSet<string>();
        public Dictionary<Guid, JObject> Holds { get; } = new Dictionary<Guid, JObject>();
        public Dictionary<Guid, JObject> Orders { get; } = new Dictionary<Guid, JObject>();
        public HashSet<Guid> Commands { get; } = new HashSet<Guid>();

        public TransportServer(string url, JObject data) : base(url)
        {
            Data = data;
            foreach (var delivery in data["deliveries"] ?? new JArray())
            {
                Orders[(Guid)delivery["id"]] = new JObject { ["id"] = delivery["id"], ["isDelivery"] = true };
            }
        }

        protected override object ErrorBody(string message)
            => new { correlationId = Guid.NewGuid(), errorDescription = message, error = message };

        protected override object Handle(HttpListenerRequest request, string text)
        {
            var body = JObject.Parse(text);
            var path = request.Url.AbsolutePath;
            if (path == "/api/1/access_token")
            {
                var apiLogin = (string)body["apiLogin"];
                if (!Data["apiLogins"].Values<string>().Contains(apiLogin))
                {
                    throw new StubServerError(401, $"Login {apiLogin} is not authorized.");
                }

                var token = Guid.NewGuid().ToString();
                Tokens.Add(token);
                return Command(new JObject { ["token"] = token });
            }

            // Issued tokens never expire in this stub, while tokens from the real iiko Transport
            // expire after a time and must be requested again.
            if (!Tokens.Contains((request.Headers["Authorization"] ?? "").Replace("Bearer ", "")))
            {
                throw new StubServerError(401, "Unauthorized.");
            }

            if (body["organizationId"] != null && Find("organizations", (Guid)body["organizationId"]) == null)
            {
                throw new Exception($"Organization {body["organizationId"]} not found.");
            }

            switch (path)
            {
                case "/api/1/organizations":
                    var organizationIds = body["organizationIds"]?.ToObject<List<Guid>>();
                    return Command(new JObject
                    {
                        ["organizations"] = new JArray(Data["organizations"]
                            .Where(x => organizationIds == null || organizationIds.Contains((Guid)x["id"])))
                    });
                case "/api/1/payment_types":
                    return Command(new JObject { ["paymentTypes"] = Data["paymentTypes"] });
                case "/api/1/terminal_groups/is_alive":
                    var terminalGroupIds = body["terminalGroupIds"].ToObject<List<Guid>>();
                    return Command(new JObject
                    {
                        ["isAliveStatus"] = new JArray(Data["terminalGroups"]
                            .Where(x => terminalGroupIds.Contains((Guid)x["id"]))
                            .Select(x => new JObject
                            {
                                ["isAlive"] = x["isAlive"],
                                ["terminalGroupId"] = x["id"],
                                ["organizationId"] = x["organizationId"]
                            }))
                    });
                case "/api/1/loyalty/iiko/program":
                    return new JObject { ["Programs"] = Data["programs"] };
                case "/api/1/loyalty/iiko/manual_condition":
                    return new JObject { ["manualConditions"] = Data["manualConditions"] };
                case "/api/1/loyalty/iiko/customer/info":
                    var type = (string)body["type"];
                    var found = Data["customers"].FirstOrDefault(x => (string)x[type] == (string)body[type])
                        ?? throw new Exception($"Customer with {type} {body[type]} not found.");
                    return new JObject
                    {
                        ["id"] = found["id"],
                        ["name"] = found["name"],
                        ["phone"] = found["phone"],
                        ["walletBalances"] = new JArray(found["walletBalances"].Select(w => new JObject((JObject)w)
                        {
                            ["balance"] = Available(found, w)
                        }))
                    };
                case "/api/1/loyalty/iiko/customer/wallet/hold":
                    return Hold(Customer((Guid)body["customerId"]), (Guid)body["walletId"], (decimal)body["sum"], body);
                case "/api/1/loyalty/iiko/customer/wallet/cancel_hold":
                    return CancelHold((Guid)body["transactionId"]);
                case "/api/1/loyalty/iiko/calculate":
                    var campaignIds = body["availablePaymentMarketingCampaignIds"]?.ToObject<List<Guid>>();
                    return new JObject
                    {
                        ["loyaltyProgramResults"] = new JArray(Data["programs"]
                            .SelectMany(x => x["marketingCampaigns"])
                            .Where(x => campaignIds == null || campaignIds.Contains((Guid)x["id"]))
                            .Select(x => new JObject { ["marketingCampaignId"] = x["id"], ["name"] = x["name"] }))
                    };
                case "/api/1/order/create":
                    var orderId = body["order"]?["id"]?.ToObject<Guid?>() ?? Guid.NewGuid();
                    Orders[orderId] = new JObject { ["id"] = orderId, ["order"] = body["order"], ["status"] = "New" };
                    return Command(new JObject
                    {
                        ["orderInfo"] = new JObject
                        {
                            ["id"] = orderId,
                            ["organizationId"] = body["organizationId"],
                            ["creationStatus"] = "Success"
                        }
                    });
                case "/api/1/order/close":
                    Order(body)["status"] = "Closed";
                    return Command(new JObject());
                case "/api/1/commands/status":
                    if (!Commands.Contains((Guid)body["correlationId"]))
                    {
                        throw new Exception($"Command {body["correlationId"]} not found.");
                    }

                    // Every recorded command reports Success at once here, while the real service
                    // can also answer InProgress or Error.
                    return new JObject { ["state"] = "Success" };
                case "/api/1/order/init_by_posOrder":
                    foreach (var posOrderId in body["posOrderIds"].ToObject<List<Guid>>().Where(x => !Orders.ContainsKey(x)))
                    {
                        Orders[posOrderId] = new JObject { ["id"] = posOrderId };
                    }

                    return Command(new JObject());
                case "/api/1/order/by_id":
                    return Command(new JObject { ["orders"] = FindOrders(body, false) });
                case "/api/1/deliveries/by_id":
                    return Command(new JObject { ["orders"] = FindOrders(body, true) });
                case "/api/1/order/add_customer":
                    Customer((Guid)body["customer"]["id"]);
                    Order(body)["customer"] = new JObject { ["id"] = body["customer"]["id"], ["phone"] = body["phone"] };
                    return Command(new JObject());
                case "/api/1/order/change_payments":
                    Order(body)["payments"] = body["payments"];
                    foreach (var payment in body["payments"].Where(x => (string)x["paymentAdditionalData"]?["searchScope"] == "PaymentToken"))
                    {
                        if (Holds.TryGetValue(Guid.Parse((string)payment["paymentAdditionalData"]["credential"]), out var hold))
                        {
                            hold["state"] = "Bound";
                        }
                    }

                    return Command(new JObject());
                default:
                    throw new StubServerError(404, $"No method {path}.");
            }
        }

        /// <summary>
        /// Holds the sum when the wallet has it, less its active holds
        /// </summary>
        private JObject Hold(JToken customer, Guid walletId, decimal sum, JObject body)
        {
            var wallet = customer["walletBalances"].FirstOrDefault(x => (Guid)x["id"] == walletId)
                ?? throw new Exception($"Customer {customer["id"]} has no wallet {walletId}.");
            if (sum <= 0 || sum > Available(customer, wallet))
            {
                throw new Exception($"Not enough money on wallet {walletId} to hold {sum}.");
            }

            var transactionId = Guid.NewGuid();
            Holds[transactionId] = new JObject
            {
                ["customerId"] = customer["id"],
                ["walletId"] = walletId,
                ["sum"] = sum,
                ["comment"] = body["comment"],
                ["state"] = "Active"
            };
            return new JObject { ["transactionId"] = transactionId };
        }

        private JObject CancelHold(Guid transactionId)
        {
            if (!Holds.TryGetValue(transactionId, out var hold))
            {
                throw new Exception($"Transaction with id={transactionId} not found.");
            }

            if ((string)hold["state"] == "Cancelled")
            {
                throw new Exception($"Transaction with id={transactionId} was canceled earlier.");
            }

            if ((string)hold["state"] == "Bound")
            {
                throw new Exception("Can not cancel hold because parent transaction is already binded to order");
            }

            hold["state"] = "Cancelled";
            return new JObject();
        }

        private decimal Available(JToken customer, JToken wallet)
            => (decimal)wallet["balance"] - Holds.Values
                .Where(x => (Guid)x["customerId"] == (Guid)customer["id"] && (Guid)x["walletId"] == (Guid)wallet["id"]
                    && (string)x["state"] != "Cancelled")
                .Sum(x => (decimal)x["sum"]);

        private JToken Find(string collection, Guid id) => Data[collection]?.FirstOrDefault(x => (Guid)x["id"] == id);

        private JToken Customer(Guid customerId)
            => Find("customers", customerId) ?? throw new Exception($"Customer {customerId} not found.");

        private JObject Order(JObject body)
            => Orders.TryGetValue((Guid)body["orderId"], out var order)
                ? order
                : throw new Exception($"Order {body["orderId"]} not found.");

        private JArray FindOrders(JObject body, bool deliveries)
            => new JArray(body["orderIds"].ToObject<List<Guid>>()
                .Where(x => Orders.ContainsKey(x) && ((bool?)Orders[x]["isDelivery"] ?? false) == deliveries)
                .Select(x => Orders[x]));

        /// <summary>
        /// Records the answer as a command whose status is then "Success"
        /// </summary>
        private JObject Command(JObject answer)
        {
            var correlationId = Guid.NewGuid();
            Commands.Add(correlationId);
            answer["correlationId"] = correlationId;
            return answer;
        }
    }
}
