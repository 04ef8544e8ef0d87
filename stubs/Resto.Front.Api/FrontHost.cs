// Stand-in for iikoFront, the host program (not rebuilt): a plain in-memory host behind PluginContext.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.RemotingHelpers;

namespace Stubs
{
    /// <summary>
    /// The host: terminal group, restaurant, users, guests, orders and deliveries, external operations, warnings
    /// </summary>
    public class FrontHost
    {
        private readonly string _dataStorageDirectory;
        private readonly Dictionary<string, RemotableFunc<byte[], byte[]>> _externalOperations =
            new Dictionary<string, RemotableFunc<byte[], byte[]>>();
        private readonly List<ICredentials> _issuedCredentials = new List<ICredentials>();

        public FrontHost(string dataStorageDirectory)
        {
            _dataStorageDirectory = dataStorageDirectory;
            PluginContext.Operations = this;
        }

        public HostTerminalsGroup TerminalsGroup { get; set; }
        public HostRestaurant Restaurant { get; set; }
        public List<HostUser> Users { get; set; } = new List<HostUser>();
        public List<HostClient> Clients { get; set; } = new List<HostClient>();
        public List<HostOrder> Orders { get; set; } = new List<HostOrder>();
        public List<HostDeliveryOrder> Deliveries { get; set; } = new List<HostDeliveryOrder>();
        public List<string> Warnings { get; } = new List<string>();
        public bool ShutdownRequested { get; private set; }

        public string GetDataStorageDirectoryPath() => _dataStorageDirectory;

        public IDisposable RegisterExternalOperation(string serviceName, string operationName,
            RemotableFunc<byte[], byte[]> operation)
        {
            var key = serviceName + "." + operationName;
            _externalOperations.Add(key, operation);
            return new Registration(() => _externalOperations.Remove(key));
        }

        /// <summary>
        /// What another plug-in calls
        /// </summary>
        public byte[] CallExternalOperation(string serviceName, string operationName, byte[] argument)
        {
            if (!_externalOperations.TryGetValue(serviceName + "." + operationName, out var operation))
            {
                throw new InvalidOperationException($"External operation {serviceName}.{operationName} is not registered.");
            }

            return operation.Invoke(argument);
        }

        public ITerminalsGroup GetHostTerminalsGroup() => TerminalsGroup;

        public IRestaurant GetHostRestaurant() => Restaurant;

        public ICredentials AuthenticateByPin(string pin)
        {
            if (Users.All(x => x.Pin != pin))
            {
                throw new InvalidOperationException("No user with this PIN.");
            }

            var credentials = new HostCredentials();
            _issuedCredentials.Add(credentials);
            return credentials;
        }

        public IReadOnlyList<IOrder> GetOrders() => Orders.Concat<IOrder>(Deliveries).ToList();

        public IOrder TryGetOrderById(Guid orderId) => GetOrders().FirstOrDefault(x => x.Id == orderId);

        public IOrder GetOrderById(Guid orderId)
            => TryGetOrderById(orderId) ?? throw new InvalidOperationException($"Order {orderId} not found.");

        public IDeliveryOrder GetDeliveryOrderById(Guid orderId) => (IDeliveryOrder)GetOrderById(orderId);

        public IClient GetClientById(Guid clientId) => Clients.FirstOrDefault(x => x.Id == clientId)
            ?? throw new InvalidOperationException($"Guest {clientId} not found.");

        /// <summary>
        /// Guests whose card number or one of whose phones is the text
        /// </summary>
        public IReadOnlyList<IClient> SearchClients(string text)
            => Clients.Where(x => x.CardNumber == text || x.Phones.Any(p => p.Value == text)).ToList();

        /// <summary>
        /// Edits here apply at once, so a session holds nothing
        /// </summary>
        public void CreateEditSession()
        {
        }

        public void AddClientToOrder(ICredentials credentials, IOrder order, IClient client)
        {
            var edited = Edit(credentials, order);
            edited.CustomerIds = edited.CustomerIds.Append(client.Id).ToList();
        }

        public void RemoveOrderClient(ICredentials credentials, IOrder order, IClient client)
        {
            var edited = Edit(credentials, order);
            edited.CustomerIds = edited.CustomerIds.Where(x => x != client.Id).ToList();
        }

        public void ChangeDeliveryPhone(string phone, IDeliveryOrder order, ICredentials credentials)
            => ((HostDeliveryOrder)Edit(credentials, order)).Phone = phone;

        public void SetDeliveryCustomerAuthorizedInIikoBiz(IDeliveryOrder order, ICredentials credentials)
            => ((HostDeliveryOrder)Edit(credentials, order)).CustomerAuthorizedInIikoBiz = true;

        public void ChangeOrderAppliedIikoCard5ManualConditions(IEnumerable<Guid> manualConditionIds, IOrder order,
            ICredentials credentials)
            => Edit(credentials, order).AppliedManualConditions = manualConditionIds.ToList();

        /// <summary>
        /// This only stores the message in Warnings and writes it to the stderr log, whereas
        /// iikoFront shows the warning to the cashier on the POS screen.
        /// </summary>
        public void AddWarningMessage(string message, string caption)
        {
            Warnings.Add(message);
            PluginContext.Log.Warn($"Warning on the POS [{caption}]: {message}");
        }

        /// <summary>
        /// This only sets ShutdownRequested, which Program's reading loop checks before reading the
        /// next line, and logs it; nothing is stopped or disposed here, whereas iikoFront stops the
        /// plug-in itself.
        /// </summary>
        public void Shutdown()
        {
            ShutdownRequested = true;
            PluginContext.Log.Warn("The plug-in asked the host to shut it down.");
        }

        /// <summary>
        /// Edits, as in iikoFront, need the credentials of a signed-in user
        /// </summary>
        private HostOrder Edit(ICredentials credentials, IOrder order)
        {
            if (credentials == null || !_issuedCredentials.Contains(credentials))
            {
                throw new InvalidOperationException("Editing an order needs the credentials of a signed-in user.");
            }

            return (HostOrder)GetOrderById(order.Id);
        }

        private class Registration : IDisposable
        {
            private readonly Action _unregister;

            public Registration(Action unregister) => _unregister = unregister;

            public void Dispose() => _unregister();
        }
    }

    /// <summary>
    /// The plug-in log, written to stderr
    /// </summary>
    public class HostLog
    {
        public void Info(string message) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} INFO {message}");

        public void Warn(string message) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} WARN {message}");
    }

    public class HostTerminalsGroup : ITerminalsGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class HostRestaurant : IRestaurant
    {
        public string CompanyName { get; set; }
    }

    public class HostUser
    {
        public string Name { get; set; }
        public string Pin { get; set; }
    }

    public class HostCredentials : ICredentials
    {
    }

    public class HostClient : IClient
    {
        public Guid Id { get; set; }
        public Guid IikoBizId { get; set; }
        public string Name { get; set; }
        public string CardNumber { get; set; }
        public List<HostPhone> Phones { get; set; } = new List<HostPhone>();
        IEnumerable<IPhone> IClient.Phones => Phones;
    }

    public class HostPhone : IPhone
    {
        public string Value { get; set; }
        public bool IsMain { get; set; }
    }

    public class HostOrder : IOrder
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public decimal Sum { get; set; }
        public IReadOnlyList<Guid> CustomerIds { get; set; } = new List<Guid>();
        public List<Guid> AppliedManualConditions { get; set; }
    }

    public class HostDeliveryOrder : HostOrder, IDeliveryOrder
    {
        public Guid DeliveryId { get; set; }
        public string Phone { get; set; }
        public bool CustomerAuthorizedInIikoBiz { get; set; }
    }
}
