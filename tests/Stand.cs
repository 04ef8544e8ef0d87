/*
 * Builds the test stand. The static constructor empties the data folder once per test process;
 * after that each instance reads seed.json, fills a FrontHost, starts the Transport and POS API
 * servers at the URLs in Settings.Default, runs the arrange callback and only then creates the
 * plug-in, so startup sees whatever arrange changed. Call wraps the parameters as {"params": ...}
 * and passes them to the host's external operation for iikoCard, and Success and Failure read
 * params or exception.message from the reply. Dispose stops the plug-in before the servers and
 * reloads the settings, which undoes changes to Settings.Default. Test parallelization is disabled
 * because stands share settings, ports, the data folder and static plug-in state.
 */
using System;
using System.IO;
using System.Text;
using LormeDor.Front.Plugin.IIkoCard5;
using LormeDor.Front.Plugin.IIkoCard5.Properties;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The host, POS API and iiko Transport filled from seed.json, and the plug-in created on them as iikoFront does
    /// </summary>
    public sealed class Stand : IDisposable
    {
        /// <summary>
        /// Tests pass these both as strings and through Guid.Parse, so each id has to stay a valid
        /// Guid text.
        /// </summary>
        public const string Anna = "30000000-0000-0000-0000-000000000001";
        public const string Boris = "30000000-0000-0000-0000-000000000002";
        public const string AnnaCustomer = "20000000-0000-0000-0000-000000000001";
        public const string AnnaPhone = "+79990000001";
        public const string BorisPhone = "+79990000002";
        public const string TableOfAnna = "40000000-0000-0000-0000-000000000001";
        public const string TableWithoutGuest = "40000000-0000-0000-0000-000000000002";
        public const string TableOfBoris = "40000000-0000-0000-0000-000000000003";
        public const string Delivery = "50000000-0000-0000-0000-000000000001";
        public const string TransportDelivery = "60000000-0000-0000-0000-000000000001";
        public const string Deposit = "0e000000-0000-0000-0000-000000000001";
        public const string IikoCardPaymentType = "0f000000-0000-0000-0000-000000000002";

        /// <summary>
        /// The data folder sits under the test binaries folder and is passed to each FrontHost.
        /// </summary>
        public static readonly string DataDirectory = Path.Combine(AppContext.BaseDirectory, "data");

        public readonly FrontHost Host;
        public readonly TransportServer Transport;
        public readonly PosApiServer Pos;
        public readonly IIkoCard5Plugin Plugin;

        /// <summary>
        /// This runs once, before the first Stand, and clears files such as
        /// holdTransactionsCache.json left by an earlier run; instances do not clear it, so files
        /// remain between tests in the same run.
        /// </summary>
        static Stand()
        {
            if (Directory.Exists(DataDirectory))
            {
                Directory.Delete(DataDirectory, true);
            }

            Directory.CreateDirectory(DataDirectory);
        }

        /// <param name="arrange">changes settings, host or Transport before the plug-in starts</param>
        public Stand(Action<Stand> arrange = null)
        {
            // The seed is parsed again for every instance, so changes a test makes to host or
            // Transport data do not carry over.
            var seed = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));
            Host = new FrontHost(DataDirectory);
            // PopulateObject fills the host already built on DataDirectory instead of making a new
            // one.
            JsonConvert.PopulateObject(seed["host"].ToString(), Host);
            Transport = new TransportServer(Settings.Default.BaseUrl, (JObject)seed["transport"]);
            Pos = new PosApiServer(Settings.Default.PosUrl, Host, Settings.Default.PosUserName, Settings.Default.PosPassword);
            // arrange runs after the servers exist but before the plug-in, so changes to settings
            // or data made here are seen at plug-in start; the same change made after construction
            // would come too late for startup.
            arrange?.Invoke(this);
            Plugin = new IIkoCard5Plugin();
        }

        /// <summary>
        /// Calls an external operation as the calling plug-in does and reads the RPC response
        /// </summary>
        public JObject Call(string operation, object parameters)
            => JObject.Parse(Encoding.UTF8.GetString(Host.CallExternalOperation("iikoCard", operation,
                Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { @params = parameters })))));

        /// <summary>
        /// The whole answer is the assert message, so a failing test shows the error that came
        /// back.
        /// </summary>
        public JToken Success(string operation, object parameters)
        {
            var answer = Call(operation, parameters);
            Assert.True((bool)answer["success"], answer.ToString());
            return answer["params"];
        }

        public string Failure(string operation, object parameters)
        {
            var answer = Call(operation, parameters);
            Assert.False((bool)answer["success"]);
            return (string)answer["exception"]["message"];
        }

        /// <summary>
        /// The hold goes on the Deposit wallet, and its id is read from
        /// receipt.arguments.transactionId.
        /// </summary>
        public string HoldPayment(string customerId, int kopecks)
            => (string)Success("holdPayment", new
            {
                customerId, paymentSum = kopecks, paymentSystemKey = "iikoCard", userSession = "1", walletId = Deposit
            })["receipt"]["arguments"]["transactionId"];

        /// <summary>
        /// The balance is read through identifyGuest by phone, so a hold or a cancel shows up as
        /// soon as the wallet in Transport changes.
        /// </summary>
        public decimal Balance(string phone)
            => (decimal)Success("identifyGuest", new { identifierType = "PHONE", identifier = phone })["wallet"]["balance"];

        /// <summary>
        /// The plug-in is disposed before the servers it calls. Reload drops in-memory settings
        /// changes, such as URLs or lifetimes set by arrange or by a test.
        /// </summary>
        public void Dispose()
        {
            Plugin.Dispose();
            Transport.Dispose();
            Pos.Dispose();
            Settings.Default.Reload();
        }
    }
}
