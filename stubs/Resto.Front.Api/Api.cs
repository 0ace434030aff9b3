// Stands in for the plug-in API of the front-office host (the Resto.Front.Api namespaces), which no
// registry serves. It holds only the types and members that the plug-in calls, written from its
// callers; InMemoryHost.cs beside it fills the services.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>
    /// The host's services as a plug-in sees them. The host fills them before it creates a plug-in.
    /// </summary>
    public static class PluginContext
    {
        private static Action shutdown;

        public static ILog Log { get; private set; }
        public static IOperationService Operations { get; private set; }
        public static INotificationService Notifications { get; private set; }

        public static void Initialize(ILog log, IOperationService operations, INotificationService notifications, Action shutdownPlugin)
        {
            Log = log;
            Operations = operations;
            Notifications = notifications;
            shutdown = shutdownPlugin;
        }

        /// <summary>Asks the host to unload the plug-in.</summary>
        public static void Shutdown() => shutdown();
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void WarnFormat(string format, params object[] args);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IOperationService
    {
        /// <summary>Disposing the result unregisters the processor.</summary>
        IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor);
        IHostTerminalSettings GetHostTerminalSettings();
        bool CheckPermission(IUser user, string permissionCode);
        /// <summary>Disposing the result removes the button.</summary>
        IDisposable AddButtonToPluginsMenu(string caption, Action<IViewManager> callback);
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister);
        IReceiptPrinter TryGetReceiptChequePrinter();
        void Print(IReceiptPrinter printer, XElement document);
        void AddNotificationMessage(string message, string source);
        void AddErrorMessage(string message, string source);
    }

    public interface INotificationService
    {
        IObservable<IUser> CurrentUserChanged { get; }
        IObservable<(CultureInfo Culture, CultureInfo UICulture)> CurrentCultureChanged { get; }
        IObservable<(IPaymentScreenUpdatedContext PaymentScreenContext, IViewManager ViewManager)> PaymentScreenUpdated { get; }
    }

    /// <summary>
    /// Called by the host around each operation of a cash register; an exception thrown from a
    /// Before method stops the operation.
    /// </summary>
    public interface IChequeTaskProcessor
    {
        bool IsPrimary { get; }
        BeforeDoCheckActionResult BeforeDoCheckAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
        void AfterDoCheckAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager);
        void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
        void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
        void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager);
        void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager);
        void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
        void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
        void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager);
    }
}

namespace Resto.Front.Api.Attributes
{
    /// <summary>The licence module that must be licensed before the host creates the plug-in.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class PluginSettingsException : Exception
    {
        public PluginSettingsException(string message) : base(message) { }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message, bool canRetry) : base(message) { }
    }

    public class PaymentActionCancelledException : Exception
    {
        public PaymentActionCancelledException(string message, bool canRetry) : base(message) { }
    }

    public class DeviceException : Exception
    {
        public DeviceException(string message) : base(message) { }
    }

    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IHostTerminalSettings
    {
        CultureInfo Culture { get; }
        CultureInfo UICulture { get; }
    }

    public interface ICafeSession
    {
        int Number { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
    }
}

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    /// <summary>A cheque that the host is about to print on a cash register.</summary>
    public class ChequeTask
    {
        public Guid? Id { get; set; }
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        public bool IsRefund { get; set; }
        public bool IsProductRefund { get; set; }
        public bool IsPaymentTypeFastReplacement { get; set; }
        public decimal CashPayment { get; set; }
        public List<ChequeCashPayment> CashPayments { get; set; } = new List<ChequeCashPayment>();
    }

    public class ChequeCashPayment
    {
        public decimal Sum { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class BeforeDoCheckActionResult
    {
    }

    public class PostResult
    {
    }
}

namespace Resto.Front.Api.Devices
{
    public class CashRegisterChequeExtensions
    {
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind
    {
        Cash,
        Card
    }

    public interface IPaymentType
    {
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem
    {
        decimal Sum { get; }
        IPaymentType Type { get; }
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface IPaymentScreenUpdatedContext
    {
        IReadOnlyList<IPaymentItem> Payments { get; }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ChangeProgressBarMessage(string message);
        void ShowOkPopup(string title, string message);
    }
}

namespace Resto.Front.Api.Data.Print
{
    public interface IReceiptPrinter
    {
    }
}
