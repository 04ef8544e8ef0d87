/*
 * Tests of the guest operations identifyGuest, checkIn and changePayments, each run through
 * Stand.Success or Stand.Failure, which send the parameters to the host's external operation and
 * return the response's params or its error message. Each test builds its own Stand inside a using
 * block, so host orders, Transport orders and settings changed by one test are gone before the
 * next. The assertions check both the answer and the state left behind, on the host's orders and
 * deliveries and in the Transport server's order JSON.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Stubs;
using Xunit;

namespace Tests
{
    public class GuestTests
    {
        [Fact]
        public void IdentifyGuestByPhonePutsTheGuestOnTheOrderInPlaceOfOthers()
        {
            using var stand = new Stand();

            // Boris's table is given to identifyGuest for Anna's phone, so the test can see
            // whether the guest already on the order is replaced or kept.
            var answer = stand.Success("identifyGuest", new { identifierType = "PHONE", identifier = Stand.AnnaPhone, orderId = Stand.TableOfBoris });

            Assert.Equal(Stand.Anna, (string)answer["customerId"]);
            Assert.Equal("Anna", (string)answer["customerName"]);
            Assert.Equal(2000m, (decimal)answer["wallet"]["balance"]);
            Assert.True((bool)answer["pointsEnabled"]);
            // Single throws unless exactly one customer remains on the order, so this proves Boris
            // was removed, not just that Anna was added.
            Assert.Equal(Guid.Parse(Stand.Anna), stand.Host.Orders.Single(x => x.Id == Guid.Parse(Stand.TableOfBoris)).CustomerIds.Single());
        }

        /// <summary>
        /// Both rows expect Boris; the IIKOBIZ row passes Boris's phone constant as the identifier.
        /// </summary>
        [Theory]
        [InlineData("CARD", "1002")]
        [InlineData("IIKOBIZ", Stand.BorisPhone)]
        public void IdentifyGuestByCardOrByTheIikoBizIdOfThePosGuest(string identifierType, string identifier)
        {
            using var stand = new Stand();

            // No orderId is sent, so only the lookup and the wallet balance are checked and no
            // order is touched.
            var answer = stand.Success("identifyGuest", new { identifierType, identifier });

            Assert.Equal(Stand.Boris, (string)answer["customerId"]);
            Assert.Equal(500m, (decimal)answer["wallet"]["balance"]);
        }

        [Fact]
        public void IdentifyGuestOnADeliveryChangesItsPhoneAndMarksTheCustomerAuthorised()
        {
            using var stand = new Stand();

            stand.Success("identifyGuest", new { identifierType = "PHONE", identifier = Stand.BorisPhone, orderId = Stand.Delivery });

            // Single also checks that the host holds exactly one delivery.
            var delivery = stand.Host.Deliveries.Single();
            Assert.Equal(Stand.BorisPhone, delivery.Phone);
            Assert.True(delivery.CustomerAuthorizedInIikoBiz);
            Assert.Equal(Guid.Parse(Stand.Boris), delivery.CustomerIds.Single());
        }

        [Fact]
        public void IdentifyGuestNamesTheGuestWhoIsTheIikoCardCustomerWhenTwoShareAPhone()
        {
            // The client is inserted at index 0 with the same main phone as Boris and a new random
            // IikoBizId, and this happens before the plug-in is created, so the expected answer
            // (Boris) rules out simply taking the first client that has the phone.
            using var stand = new Stand(s => s.Host.Clients.Insert(0, new HostClient
            {
                Id = Guid.NewGuid(), IikoBizId = Guid.NewGuid(), Phones = { new HostPhone { Value = Stand.BorisPhone, IsMain = true } }
            }));

            Assert.Equal(Stand.Boris, (string)stand.Success("identifyGuest", new { identifierType = "PHONE", identifier = Stand.BorisPhone })["customerId"]);
        }

        [Fact]
        public void IdentifyGuestFailsForAnUnknownPhoneOrAMissingIdentifier()
        {
            using var stand = new Stand();

            // The messages are compared exactly, including the phone in the first and the wording
            // of the second, which omits identifier altogether.
            Assert.Equal("No guests found by +70000000000.", stand.Failure("identifyGuest", new { identifierType = "PHONE", identifier = "+70000000000" }));
            Assert.Equal("Parameter \"identifier\" don't has value.", stand.Failure("identifyGuest", new { identifierType = "PHONE" }));
        }

        /// <summary>
        /// For the table the Transport order id equals the host order id; for the delivery it is
        /// the separate TransportDelivery id, and the customer is expected on that Transport order.
        /// </summary>
        [Theory]
        [InlineData(Stand.TableOfAnna, Stand.TableOfAnna)]
        [InlineData(Stand.Delivery, Stand.TransportDelivery)]
        public void CheckInFindsTheTransportOrderAndAddsTheCustomerToIt(string orderId, string transportOrderId)
        {
            using var stand = new Stand();

            // customerId is AnnaCustomer, which is a different id from the Anna id that
            // identifyGuest answers.
            var answer = stand.Success("checkIn", new { orderId, customerId = Stand.AnnaCustomer, phone = Stand.AnnaPhone });

            Assert.Equal(transportOrderId, (string)answer["transportOrderId"]);
            Assert.Equal(Stand.AnnaCustomer, (string)stand.Transport.Orders[Guid.Parse(transportOrderId)]["customer"]["id"]);
        }

        [Fact]
        public void ChangePaymentsPaysTheHoldIntoTheTransportOrderAfterWhichItIsNoLongerCancelled()
        {
            using var stand = new Stand();
            // 30000 kopecks puts a hold of 300 on Anna's wallet and returns the hold's transaction
            // id.
            var hold = stand.HoldPayment(Stand.Anna, 30000);
            // checkIn runs first so that the Transport order already has Anna as its customer when
            // the payment is added.
            stand.Success("checkIn", new { orderId = Stand.TableOfAnna, customerId = Stand.AnnaCustomer, phone = Stand.AnnaPhone });

            // sum is in kopecks: 30000 becomes a payment of 300m on the Transport order.
            stand.Success("changePayments", new { transportOrderId = Stand.TableOfAnna, sum = 30000, holdTransactionId = hold });

            var payment = stand.Transport.Orders[Guid.Parse(Stand.TableOfAnna)]["payments"].Single();
            Assert.Equal(300m, (decimal)payment["sum"]);
            Assert.Equal(Stand.IikoCardPaymentType, (string)payment["paymentTypeId"]);
            // The hold id becomes the credential with searchScope PaymentToken, so Transport pays
            // from that hold.
            Assert.Equal($"{{\"credential\":\"{hold}\",\"searchScope\":\"PaymentToken\",\"type\":\"iikoCard\"}}", payment["paymentAdditionalData"].ToString(Formatting.None));
            stand.Success("cancelPayment", new { holdPaymentResponse = hold });
            // Once the hold is paid into the order, cancelPayment returns no money: the balance
            // stays at 2000 - 300 = 1700.
            Assert.Equal(1700m, stand.Balance(Stand.AnnaPhone));
        }

        [Fact]
        public void ChangePaymentsByPhoneLetsTransportFindTheGuest()
        {
            using var stand = new Stand();

            // With no hold id, the phone is sent instead; 12050 kopecks becomes 120.5m.
            stand.Success("changePayments", new { transportOrderId = Stand.TransportDelivery, sum = 12050, phone = Stand.BorisPhone });

            var payment = stand.Transport.Orders[Guid.Parse(Stand.TransportDelivery)]["payments"].Single();
            Assert.Equal(120.5m, (decimal)payment["sum"]);
            // Here the credential is the phone itself (the value of BorisPhone) and searchScope is
            // phone.
            Assert.Equal("{\"credential\":\"+79990000002\",\"searchScope\":\"phone\",\"type\":\"iikoCard\"}", payment["paymentAdditionalData"].ToString(Formatting.None));
        }
    }
}
