// Stands in for the front-office host, a whole program that is not rebuilt: a plain in-memory host
// that fills the plug-in API's services. It keeps what the plug-in hands it (the cheque task
// processor, the plug-ins menu buttons, printed documents, messages and log lines), holds each
// user's permissions and each register's cafe session, and raises the notifications.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace FrontHost
{
    public sealed class InMemoryHost : IOperationService, INotificationService, ILog
    {
        private readonly Subject<IUser> currentUserChanged = new Subject<IUser>();
        private readonly Subject<(CultureInfo, CultureInfo)> currentCultureChanged = new Subject<(CultureInfo, CultureInfo)>();
        private readonly Subject<(IPaymentScreenUpdatedContext, IViewManager)> paymentScreenUpdated = new Subject<(IPaymentScreenUpdatedContext, IViewManager)>();

        public IChequeTaskProcessor ChequeTaskProcessor { get; private set; }
        public List<(string Caption, Action<IViewManager> Callback)> MenuButtons { get; } = new List<(string, Action<IViewManager>)>();
        public Dictionary<IUser, HashSet<string>> Permissions { get; } = new Dictionary<IUser, HashSet<string>>();
        public Dictionary<ICashRegisterInfo, int> CafeSessionNumbers { get; } = new Dictionary<ICashRegisterInfo, int>();
        public IReceiptPrinter ReceiptPrinter { get; } = new ReceiptPrinter("Receipt printer");
        public List<XElement> PrintedDocuments { get; } = new List<XElement>();
        public List<string> NotificationMessages { get; } = new List<string>();
        public List<string> ErrorMessages { get; } = new List<string>();
        public List<string> LogLines { get; } = new List<string>();
        public IHostTerminalSettings TerminalSettings { get; set; } = new HostTerminalSettings(CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture);
        public bool ShutdownRequested { get; private set; }

        /// <summary>Makes this host the one that PluginContext serves.</summary>
        public static InMemoryHost Start()
        {
            var host = new InMemoryHost();
            PluginContext.Initialize(host, host, host, () => host.ShutdownRequested = true);
            return host;
        }

        public bool[] NotificationsSubscribed => new[] { currentUserChanged.HasObservers, currentCultureChanged.HasObservers, paymentScreenUpdated.HasObservers };

        public void ChangeCurrentUser(IUser user) => currentUserChanged.OnNext(user);

        public void ChangeCulture(CultureInfo culture, CultureInfo uiCulture) => currentCultureChanged.OnNext((culture, uiCulture));

        public void UpdatePaymentScreen(IViewManager viewManager, params IPaymentItem[] payments) =>
            paymentScreenUpdated.OnNext((new PaymentScreenContext(payments), viewManager));

        public void PressMenuButton(string caption, IViewManager viewManager) =>
            MenuButtons.Single(button => button.Caption == caption).Callback(viewManager);

        public IObservable<IUser> CurrentUserChanged => currentUserChanged;
        public IObservable<(CultureInfo Culture, CultureInfo UICulture)> CurrentCultureChanged => currentCultureChanged;
        public IObservable<(IPaymentScreenUpdatedContext PaymentScreenContext, IViewManager ViewManager)> PaymentScreenUpdated => paymentScreenUpdated;

        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor)
        {
            ChequeTaskProcessor = processor;
            return Disposable.Create(() => ChequeTaskProcessor = null);
        }

        public IHostTerminalSettings GetHostTerminalSettings() => TerminalSettings;

        public bool CheckPermission(IUser user, string permissionCode) =>
            user != null && Permissions.TryGetValue(user, out var codes) && codes.Contains(permissionCode);

        public IDisposable AddButtonToPluginsMenu(string caption, Action<IViewManager> callback)
        {
            var button = (caption, callback);
            MenuButtons.Add(button);
            return Disposable.Create(() => MenuButtons.Remove(button));
        }

        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegisterInfo cashRegister) =>
            CafeSessionNumbers.TryGetValue(cashRegister, out var number) ? new CafeSession(number) : null;

        public IReceiptPrinter TryGetReceiptChequePrinter() => ReceiptPrinter;

        /// <summary>
        /// The printer argument is ignored in this stub: every document is appended to
        /// PrintedDocuments, whereas the host prints on the printer it is given.
        /// </summary>
        public void Print(IReceiptPrinter printer, XElement document) => PrintedDocuments.Add(document);

        public void AddNotificationMessage(string message, string source) => NotificationMessages.Add(message);

        public void AddErrorMessage(string message, string source) => ErrorMessages.Add(message);

        public void Info(string message) => LogLines.Add("INFO " + message);

        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));

        public void Warn(string message) => LogLines.Add("WARN " + message);

        public void WarnFormat(string format, params object[] args) => Warn(string.Format(format, args));

        public void Error(string message) => LogLines.Add("ERROR " + message);

        public void Error(string message, Exception exception) => Error(message + exception);
    }

    public sealed record User(string Name) : IUser;

    public sealed record CashRegister(string Name) : ICashRegisterInfo;

    public sealed record ReceiptPrinter(string Name) : IReceiptPrinter;

    public sealed record CafeSession(int Number) : ICafeSession;

    public sealed record HostTerminalSettings(CultureInfo Culture, CultureInfo UICulture) : IHostTerminalSettings;

    public sealed record PaymentType(PaymentTypeKind Kind) : IPaymentType;

    public sealed record PaymentScreenContext(IReadOnlyList<IPaymentItem> Payments) : IPaymentScreenUpdatedContext;

    /// <summary>A payment line on the payment screen; each line is its own, whatever its sum.</summary>
    public sealed class PaymentItem : IPaymentItem
    {
        public PaymentItem(decimal sum, PaymentTypeKind kind)
        {
            Sum = sum;
            Type = new PaymentType(kind);
        }

        public decimal Sum { get; }
        public IPaymentType Type { get; }
    }

    /// <summary>The dialogs of one operation: progress messages and popups, in order.</summary>
    public sealed class ViewManager : IViewManager
    {
        public List<string> ProgressMessages { get; } = new List<string>();
        public List<(string Title, string Message)> Popups { get; } = new List<(string, string)>();

        public void ChangeProgressBarMessage(string message) => ProgressMessages.Add(message);

        public void ShowOkPopup(string title, string message) => Popups.Add((title, message));
    }
}
