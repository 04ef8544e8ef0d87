/*
 * Tests of the payment operations (holdAuth, calculate, calculateAndHoldMoney, holdPayment,
 * cancelPayment, changePayments), of the timer that cancels expired holds, of what happens when
 * the plug-in is disposed, and of the Transport client called directly. Sums go in and come back
 * in kopecks, while Transport holds and wallet balances store them divided by 100, so a maxSum of
 * 150000 appears as a hold of 1500m. Several tests read static plug-in state
 * (HoldTransactionsCache, the timer, TransportApiClient) and Settings.Default, which is one reason
 * tests in this assembly are not run in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Get.Binaries.IikoTransportDTOs.DTOs;
using LormeDor.Front.Plugin.IIkoCard5;
using LormeDor.Front.Plugin.IIkoCard5.Properties;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class PaymentTests
    {
        [Fact]
        public void HoldAuthAndCalculateAnswerThePosLimitInKopecks()
        {
            using var stand = new Stand();

            // The limit is given in kopecks: 150000 equals 1500.
            var holdAuth = stand.Success("holdAuth", new { orderId = Stand.TableOfAnna });
            Assert.Equal(150000, (int)holdAuth["maxSum"]);
            Assert.Equal(Stand.IikoCardPaymentType, (string)holdAuth["paymentTypeId"]);
            Assert.Equal(150000, (int)stand.Success("calculate", new { orderId = Stand.TableOfAnna })["maxSum"]);
            // A table with no guest gets a limit of 0 rather than an error.
            Assert.Equal(0, (int)stand.Success("holdAuth", new { orderId = Stand.TableWithoutGuest })["maxSum"]);
        }

        [Fact]
        public void CalculateAndHoldMoneyHoldsTheLimitOnTheOrderGuestAfterCancellingTheEarlierHold()
        {
            using var stand = new Stand();
            // The first call has no earlier hold; the id it returns is passed to the second call
            // as the one to cancel.
            var earlier = (string)stand.Success("calculateAndHoldMoney", new { orderId = Stand.TableOfAnna })["holdTransactionId"];

            var answer = stand.Success("calculateAndHoldMoney", new { orderId = Stand.TableOfAnna, holdTransactionId = earlier });

            Assert.Equal(150000, (int)answer["maxSum"]);
            // The earlier hold is kept in Transport with state Cancelled rather than being
            // deleted.
            Assert.Equal("Cancelled", (string)stand.Transport.Holds[Guid.Parse(earlier)]["state"]);
            var hold = stand.Transport.Holds[Guid.Parse((string)answer["holdTransactionId"])];
            // The hold is placed on AnnaCustomer, the Transport customer id, not on Anna.
            Assert.Equal(Stand.AnnaCustomer, (string)hold["customerId"]);
            Assert.Equal(1500m, (decimal)hold["sum"]);
        }

        [Fact]
        public void CalculateAndHoldMoneyHoldsNothingWithoutALimitAndFailsOverTheBalance()
        {
            using var stand = new Stand();

            var answer = stand.Success("calculateAndHoldMoney", new { orderId = Stand.TableWithoutGuest });
            Assert.Equal(0, (int)answer["maxSum"]);
            // With a limit of 0 no hold is made, and the id returned is Guid.Empty.
            Assert.Equal(Guid.Empty, (Guid)answer["holdTransactionId"]);
            Assert.StartsWith("Not enough money", stand.Failure("calculateAndHoldMoney", new { orderId = Stand.TableOfBoris }));
            // Empty covers both calls: neither the zero-limit call nor the failed call left a hold
            // in Transport.
            Assert.Empty(stand.Transport.Holds);
        }

        [Fact]
        public void HoldPaymentHoldsOnTheWalletAndKeepsTheHoldInTheCacheFile()
        {
            using var stand = new Stand();

            var hold = stand.HoldPayment(Stand.Anna, 30000);

            // 2000 - 300 = 1700.
            Assert.Equal(1700m, stand.Balance(Stand.AnnaPhone));
            // The cache file sits in DataDirectory, the folder Stand gives the host.
            Assert.Contains(hold, File.ReadAllText(Path.Combine(Stand.DataDirectory, "holdTransactionsCache.json")));
        }

        [Fact]
        public void CancelPaymentGivesTheSumBackDropsTheHoldAndStillSucceedsTheSecondTime()
        {
            using var stand = new Stand();
            var hold = stand.HoldPayment(Stand.Anna, 30000);

            // The hold id is sent under holdPaymentResponse and returned as transactionId.
            Assert.Equal(hold, (string)stand.Success("cancelPayment", new { holdPaymentResponse = hold })["transactionId"]);

            Assert.Equal(2000m, stand.Balance(Stand.AnnaPhone));
            // The hold is also removed from the plug-in's static cache.
            Assert.DoesNotContain(IIkoCard5Plugin.HoldTransactionsCache.KeyValuePair, x => x.Key == Guid.Parse(hold));
            // A second cancel of the same id must still succeed; Success asserts that.
            stand.Success("cancelPayment", new { holdPaymentResponse = hold });
        }

        [Fact]
        public void TimerCancelsExpiredHoldsAndDropsThosePaidIntoAnOrder()
        {
            // The lifetime is set to 0 before the plug-in starts, so the timer can treat the holds
            // as expired without any wait.
            using var stand = new Stand(_ => Settings.Default["HoldTransactionsLifetime"] = 0);
            var expired = Guid.Parse(stand.HoldPayment(Stand.Anna, 30000));
            var paid = Guid.Parse(stand.HoldPayment(Stand.Anna, 20000));
            // The 200 hold is paid into the delivery's Transport order; the 300 hold stays unpaid.
            stand.Success("changePayments", new { transportOrderId = Stand.TransportDelivery, sum = 20000, holdTransactionId = paid });

            CancelHoldTransactionsTimer._aTimer.AutoReset = false;
            // The static timer is set to fire once after 100 ms. The loop then polls up to 100
            // times at 100 ms each, about 10 s, until both ids have left the cache.
            CancelHoldTransactionsTimer._aTimer.Interval = 100;
            for (var i = 0; i < 100 && IIkoCard5Plugin.HoldTransactionsCache.KeyValuePair.Any(x => x.Key == expired || x.Key == paid); i++)
            {
                Thread.Sleep(100);
            }

            Assert.DoesNotContain(IIkoCard5Plugin.HoldTransactionsCache.KeyValuePair, x => x.Key == expired || x.Key == paid);
            Assert.Equal("Cancelled", (string)stand.Transport.Holds[expired]["state"]);
            // Only the unpaid hold is cancelled and refunded: 2000 - 200 = 1800.
            Assert.Equal(1800m, stand.Balance(Stand.AnnaPhone));
        }

        [Fact]
        public void OperationsAreUnregisteredWhenTheHostDisposesThePlugin()
        {
            // No using, because Dispose is called explicitly and the call afterwards must throw.
            var stand = new Stand();
            stand.Dispose();

            Assert.Throws<InvalidOperationException>(() => stand.Call("calculate", new { orderId = Stand.TableOfAnna }));
        }

        /// <summary>
        /// Each row leaves out one required parameter. The JSON uses single quotes, which
        /// JObject.Parse accepts, and the expected messages are compared word for word.
        /// </summary>
        [Theory]
        [InlineData("holdAuth", "{}", "Parameter \"orderId\" don't has value.")]
        [InlineData("calculate", "{}", "Parameter \"orderId\" don't has value.")]
        [InlineData("calculateAndHoldMoney", "{}", "Parameter \"orderId\" don't has value.")]
        [InlineData("holdPayment", "{'customerId':'" + Stand.Anna + "'}", "Parameter \"paymentSum\" don't has value.")]
        [InlineData("cancelPayment", "{}", "Parameter \"transactionId\" don't has value.")]
        [InlineData("checkIn", "{'orderId':'" + Stand.TableOfAnna + "','customerId':'" + Stand.AnnaCustomer + "'}", "Parameter \"phone\" don't has value.")]
        [InlineData("changePayments", "{'transportOrderId':'" + Stand.TableOfAnna + "','sum':100}", "At least one parameter must have a value - \"holdTransactionId\" or \"phone\".")]
        public void OperationsFailWithTheirMessageWhenAParameterIsMissing(string operation, string parameters, string message)
        {
            using var stand = new Stand();

            Assert.Equal(message, stand.Failure(operation, JObject.Parse(parameters)));
        }

        [Fact]
        public void TransportClientCreatesCalculatesAndClosesOrders()
        {
            using var stand = new Stand();
            // The plug-in's static Transport client is called directly, without going through an
            // operation.
            var client = IIkoCard5Plugin.TransportApiClient;

            var created = client.CreateOrder(new Order { Id = Guid.NewGuid() }, 10);
            Assert.Equal("Success", client.CheckRequestStatus(created.CorrelationId));
            // CloseOrder's result is read through .Value and passed as the correlation id to
            // check.
            Assert.Equal("Success", client.CheckRequestStatus(client.CloseOrder(created.OrderInfo.Id).Value));
            Assert.Equal("Closed", (string)stand.Transport.Orders[created.OrderInfo.Id]["status"]);
            Assert.Single(client.CalculateOrder(new Order(), new List<Guid> { Guid.Parse("0c000000-0000-0000-0000-000000000001") }).LoyaltyProgramResults);
            // Closing an order Transport does not know is expected to throw a plain Exception
            // whose message starts with "Order".
            Assert.StartsWith("Order", Assert.Throws<Exception>(() => client.CloseOrder(Guid.NewGuid())).Message);
        }
    }
}
