// The start: does iikoFront's part and no more. Starts the POS API and iiko Transport stand-ins where App.config
// points PosUrl and BaseUrl, fills them from seed.json, creates the plug-in, then calls the external operation
// named on each line of standard input ("<operation> <params JSON>") and prints the RPC response as one line.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;
using LormeDor.Binaries.ExternalOperations.RPC;
using LormeDor.Front.Plugin.IIkoCard5;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Stubs;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            var settings = (ClientSettingsSection)ConfigurationManager.GetSection(
                "applicationSettings/LormeDor.Front.Plugin.IIkoCard5.Properties.Settings");
            string Setting(string name) => settings.Settings.Get(name)?.Value.ValueXml.InnerText;

            var seed = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));
            var host = new FrontHost(Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "data")).FullName);
            JsonConvert.PopulateObject(seed["host"].ToString(), host);
            using var transport = new TransportServer(Setting("BaseUrl"), (JObject)seed["transport"]);
            using var pos = new PosApiServer(Setting("PosUrl"), host, (string)seed["pos"]["userName"],
                (string)seed["pos"]["password"]);

            var plugin = new IIkoCard5Plugin();
            string line;
            while (!host.ShutdownRequested && (line = Console.ReadLine()) != null)
            {
                var parts = line.Trim().Split(' ', 2);
                if (parts[0].Length == 0)
                {
                    continue;
                }

                try
                {
                    var request = new RpcRequest
                    {
                        Params = JsonConvert.DeserializeObject<Dictionary<string, object>>(parts.Length > 1 ? parts[1] : "{}")
                    };
                    var answer = host.CallExternalOperation(Setting("ExternalOperationsServiceName") ?? "iikoCard",
                        parts[0], Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(request)));
                    Console.WriteLine(Encoding.UTF8.GetString(answer));
                }
                catch (Exception e)
                {
                    Console.WriteLine(JsonConvert.SerializeObject(new { error = e.Message }));
                }
            }

            plugin.Dispose();
        }
    }
}
