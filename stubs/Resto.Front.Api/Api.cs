// Stand-in for iikoFront's plug-in API (Resto.Front.Api): the types the plug-in names, in the namespaces it imports.
// iikoFront itself is not rebuilt: PluginContext hands the plug-in the plain in-memory host of FrontHost.cs.
using System;
using System.Collections.Generic;
using Stubs;

namespace Resto.Front.Api
{
    /// <summary>
    /// A plug-in that iikoFront creates and disposes
    /// </summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>
    /// What the host gives the plug-in
    /// </summary>
    public static class PluginContext
    {
        public static FrontHost Operations { get; internal set; }

        public static FrontHost Integration => Operations;

        public static HostLog Log { get; } = new HostLog();

        public static void Shutdown() => Operations.Shutdown();
    }

    /// <summary>
    /// A receipt printer of the host
    /// </summary>
    public interface IReceiptPrinter
    {
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>
    /// The licence module of the plug-in; metadata only, the host's licence check is not imitated
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.RemotingHelpers
{
    /// <summary>
    /// A function the plug-in hands to the host
    /// </summary>
    public class RemotableFunc<T, TResult>
    {
        private readonly Func<T, TResult> _func;

        public RemotableFunc(Func<T, TResult> func) => _func = func;

        public TResult Invoke(T argument) => _func(argument);
    }
}

namespace Resto.Front.Api.Data.Brd
{
    /// <summary>
    /// A guest of the host
    /// </summary>
    public interface IClient
    {
        Guid Id { get; }

        Guid IikoBizId { get; }

        IEnumerable<IPhone> Phones { get; }
    }

    /// <summary>
    /// A phone of a guest
    /// </summary>
    public interface IPhone
    {
        string Value { get; }

        bool IsMain { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    /// <summary>
    /// An order of the host
    /// </summary>
    public interface IOrder
    {
        Guid Id { get; }

        int Number { get; }

        IReadOnlyList<Guid> CustomerIds { get; }
    }

    /// <summary>
    /// A delivery order of the host
    /// </summary>
    public interface IDeliveryOrder : IOrder
    {
        Guid DeliveryId { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    /// <summary>
    /// The terminal group the host belongs to
    /// </summary>
    public interface ITerminalsGroup
    {
        Guid Id { get; }

        string Name { get; }
    }

    /// <summary>
    /// The restaurant of the host
    /// </summary>
    public interface IRestaurant
    {
        string CompanyName { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    /// <summary>
    /// Proof of a signed-in user, needed for edits
    /// </summary>
    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.UI
{
    /// <summary>
    /// The host's view manager
    /// </summary>
    public interface IViewManager
    {
    }
}
