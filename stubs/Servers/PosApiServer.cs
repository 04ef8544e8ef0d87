// Stand-in for iikoFront's local POS API (getAccessToken, getPayments), reading the host's orders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class PosApiServer : StubServer
    {
        private readonly FrontHost _host;
        private readonly string _userName;
        private readonly string _password;

        public PosApiServer(string url, FrontHost host, string userName, string password) : base(url)
        {
            _host = host;
            _userName = userName;
            _password = password;
        }

        /// <summary>
        /// Tokens issued and still valid
        /// </summary>
        public HashSet<string> Tokens { get; } = new HashSet<string>();

        protected override object Handle(HttpListenerRequest request, string body)
        {
            if (request.Url.AbsolutePath == "/api/v1/getAccessToken")
            {
                var userName = request.QueryString["userName"];
                if (userName != _userName || request.QueryString["password"] != _password)
                {
                    throw new StubServerError(401, $"Wrong user name [{userName}] or password");
                }

                var token = Guid.NewGuid().ToString();
                Tokens.Add(token);
                return token;
            }

            if (!Tokens.Contains(request.Headers["AccessToken"] ?? ""))
            {
                throw new StubServerError(401, "Access token is not valid.");
            }

            if (request.Url.AbsolutePath != "/api/v2/getPayments")
            {
                throw new StubServerError(404, $"No method {request.Url.AbsolutePath}.");
            }

            var paymentsRequest = JObject.Parse(body)["request"];
            var order = (HostOrder)_host.GetOrderById((Guid)paymentsRequest["orderId"]);
            var campaigns = order.CustomerIds.Count == 0
                ? new List<Guid>()
                : paymentsRequest["paymentMarketingCampaigns"].ToObject<List<Guid>>();
            return new
            {
                applicableMarketingCampaignInfos = campaigns.Select(id => new
                {
                    id,
                    walletId = Guid.Empty,
                    paymentLimit = new { minSum = 0m, maxSum = order.Sum }
                })
            };
        }
    }
}
