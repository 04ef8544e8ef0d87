/*
 * Tests of plug-in startup and of its API clients: the wallet and payment type chosen with default
 * or explicit settings, parsing of the auto-applied manual conditions setting, a warning and
 * shutdown when Transport does not know the terminal group, and fetching tokens again. Settings
 * are changed in the arrange callback so that the plug-in reads them when it starts, and
 * Stand.Dispose reloads them afterwards. The last test counts the requests a refusing local server
 * receives to pin down how many times each client retries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using LormeDor.Front.Plugin.IIkoCard5;
using LormeDor.Front.Plugin.IIkoCard5.Properties;
using Stubs;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void StartRegistersTheOperationsWithWalletAndPaymentTypeLookedUpFromThePayProgram()
        {
            using var stand = new Stand();

            // With default settings the test expects IikoCardPaymentType and the Deposit wallet,
            // with no warning and no shutdown.
            Assert.Equal(Stand.IikoCardPaymentType, (string)stand.Success("calculate", new { orderId = Stand.TableOfAnna })["paymentTypeId"]);
            Assert.Equal(Stand.Deposit, (string)stand.Success("identifyGuest", new { identifierType = "PHONE", identifier = Stand.AnnaPhone })["wallet"]["id"]);
            Assert.Empty(stand.Host.Warnings);
            Assert.False(stand.Host.ShutdownRequested);
        }

        /// <summary>
        /// A payment type set in the settings is used as given; Guid.Empty falls back to
        /// IikoCardPaymentType. Both rows set a second wallet.
        /// </summary>
        [Theory]
        [InlineData("0e000000-0000-0000-0000-000000000002", "0f000000-0000-0000-0000-000000000001", "0f000000-0000-0000-0000-000000000001")]
        [InlineData("0e000000-0000-0000-0000-000000000002", "00000000-0000-0000-0000-000000000000", Stand.IikoCardPaymentType)]
        public void WalletAndPaymentTypeSetInTheSettingsAreTaken(string walletId, string paymentTypeId, string expectedPaymentTypeId)
        {
            using var stand = new Stand(_ =>
            {
                Settings.Default["WalletId"] = Guid.Parse(walletId);
                Settings.Default["PaymentTypeId"] = Guid.Parse(paymentTypeId);
            });

            Assert.Equal(expectedPaymentTypeId, (string)stand.Success("holdAuth", new { orderId = Stand.TableOfAnna })["paymentTypeId"]);
            // 100 is the balance of the wallet set in the settings, not the 2000 on Deposit.
            Assert.Equal(100m, stand.Balance(Stand.AnnaPhone));
        }

        /// <summary>
        /// "*" gives both conditions; a Guid followed by "; junk" keeps the Guid and drops the
        /// junk; "-" gives none.
        /// </summary>
        [Theory]
        [InlineData("*", new[] { "10000000-0000-0000-0000-000000000001", "10000000-0000-0000-0000-000000000002" })]
        [InlineData("10000000-0000-0000-0000-000000000002; junk", new[] { "10000000-0000-0000-0000-000000000002" })]
        [InlineData("-", new string[0])]
        public void AutoAppliedManualConditionsAreAppliedToTheOrderOfTheIdentifiedGuest(string setting, string[] expected)
        {
            using var stand = new Stand(_ => Settings.Default["AutoAppliedManualConditionsIds"] = setting);

            stand.Success("identifyGuest", new { identifierType = "PHONE", identifier = Stand.AnnaPhone, orderId = Stand.TableOfAnna });

            var applied = stand.Host.Orders.Single(x => x.Id == Guid.Parse(Stand.TableOfAnna)).AppliedManualConditions;
            // AppliedManualConditions can be null and is then compared as an empty list.
            Assert.Equal(expected.Select(Guid.Parse), applied ?? new List<Guid>());
        }

        [Fact]
        public void TerminalGroupUnknownToTransportEndsInAWarningOnThePosAndShutdown()
        {
            // A random terminal group id is set before the plug-in starts, so Transport cannot
            // know it.
            using var stand = new Stand(s => s.Host.TerminalsGroup.Id = Guid.NewGuid());

            Assert.Equal("Check the settings of the main cash register in the group. The plugin has been stopped.", stand.Host.Warnings.Single());
            Assert.True(stand.Host.ShutdownRequested);
        }

        [Fact]
        public void TokensThatStopBeingValidAreFetchedAgain()
        {
            using var stand = new Stand();
            // Clearing both servers' token sets makes the tokens the plug-in got at startup fail
            // with 401.
            stand.Transport.Tokens.Clear();
            stand.Pos.Tokens.Clear();

            Assert.Equal(150000, (int)stand.Success("holdAuth", new { orderId = Stand.TableOfAnna })["maxSum"]);
            Assert.Equal(2000m, stand.Balance(Stand.AnnaPhone));
            // Single checks that each server issued exactly one new token, not one per retry.
            Assert.Single(stand.Transport.Tokens);
            Assert.Single(stand.Pos.Tokens);
        }

        /// <summary>
        /// Rows give the expected request counts: with no tokens issued, 2 to Transport and 1 to
        /// the POS API; with tokens issued, 3 and 4.
        /// </summary>
        [Theory]
        [InlineData(false, 2, 1)]
        [InlineData(true, 3, 4)]
        public void ClientsFetchOneNewTokenAndStopWhenTheServerKeepsRefusing(bool issuesTokens, int transportRequests, int posRequests)
        {
            using var stand = new Stand();
            using var server = new RefusingServer("http://localhost:7103", issuesTokens);
            // Both URLs are pointed at the refusing server only after the Stand's plug-in has
            // started, so only the clients created below use it.
            Settings.Default["BaseUrl"] = Settings.Default["PosUrl"] = "http://localhost:7103";

            Assert.ThrowsAny<Exception>(() => new TransportApiClient().GetOrganizations());
            Assert.Equal(transportRequests, server.Requests);
            // The counter is reset so that the POS API count does not include the Transport
            // requests.
            server.Requests = 0;
            Assert.ThrowsAny<Exception>(() => new POSApiClient().GetPayments(Guid.Parse(Stand.TableOfAnna), Guid.Empty));
            Assert.Equal(posRequests, server.Requests);
        }

        /// <summary>
        /// Answers 401 to every call but the token requests, which it answers only when it issues tokens
        /// </summary>
        private sealed class RefusingServer : StubServer
        {
            private readonly bool _issuesTokens;

            public RefusingServer(string url, bool issuesTokens) : base(url) => _issuesTokens = issuesTokens;

            /// <summary>
            /// The counter is written on the server's thread, under its lock, and read and reset by
            /// the test.
            /// </summary>
            public int Requests { get; set; }

            /// <summary>
            /// Transport's token answer is an object with a token field, while the POS API's token
            /// answer is a bare JSON string, the same form PosApiServer returns.
            /// </summary>
            protected override object Handle(HttpListenerRequest request, string body)
            {
                Requests++;
                if (_issuesTokens && request.Url.AbsolutePath == "/api/1/access_token")
                {
                    return new { token = "token" };
                }

                if (_issuesTokens && request.Url.AbsolutePath == "/api/v1/getAccessToken")
                {
                    return "token";
                }

                // Every other request, including token requests when _issuesTokens is false, gets
                // a 401.
                throw new StubServerError(401, "Unauthorized.");
            }
        }
    }
}
