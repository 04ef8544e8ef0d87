// Stand-in for the LormeDor.Binaries.ExternalOperations assembly: the JSON RPC objects that plug-ins exchange as bytes.
using System;
using System.Collections.Generic;
using System.Text;
using Get.Binaries.IikoTransportDTOs;
using LormeDor.Binaries.ExternalOperations.RPC;
using Newtonsoft.Json;

namespace LormeDor.Binaries.ExternalOperations
{
    /// <summary>
    /// Turns RPC objects into UTF-8 JSON bytes and back
    /// </summary>
    public static class Helper
    {
        public static RpcRequest ByteArrayToRequest(byte[] bytes)
            => JsonConvert.DeserializeObject<RpcRequest>(Encoding.UTF8.GetString(bytes));

        public static byte[] ResponseToByteArray(RpcResponse response)
            => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response));
    }

    /// <summary>
    /// A guest's wallet as the calling plug-in receives it
    /// </summary>
    public class WalletToReturn
    {
        public WalletToReturn()
        {
        }

        public WalletToReturn(WalletBalance wallet)
        {
            Id = wallet.Id;
            Name = wallet.Name;
            Balance = wallet.Balance;
        }

        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("balance")]
        public decimal Balance { get; set; }
    }
}

namespace LormeDor.Binaries.ExternalOperations.RPC
{
    /// <summary>
    /// Request of an external operation
    /// </summary>
    public class RpcRequest
    {
        [JsonProperty("params")]
        public Dictionary<string, object> Params { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Answer of an external operation
    /// </summary>
    public class RpcResponse
    {
        [JsonProperty("success")]
        public bool Success { get; set; }

        [JsonProperty("params")]
        public Dictionary<string, object> Params { get; set; }

        [JsonProperty("exception")]
        public RpcException Exception { get; set; }
    }

    /// <summary>
    /// Error of an external operation
    /// </summary>
    public class RpcException
    {
        public RpcException(string message) => Message = message;

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
