/*
 * Plugin entry point. Construction applies the host terminal's cultures, validates settings and
 * creates the device sender. It then registers a cheque task processor and subscribes to payment
 * screen, culture and user changes, pushing each registration onto one stack. Changes of user,
 * with nulls and repeats filtered out, rebuild the plugin menu buttons. Dispose stops the sender
 * and then disposes every stacked registration. A payment system registration failure is logged as
 * a warning and shuts the plugin down; other exceptions propagate.
 */
using System;
    using System.Collections.Generic;
    using Resto.Front.Api.Attributes;
    using Resto.Front.Api.CashlogyPlugin.Cashlogy;
    using Resto.Front.Api.CashlogyPlugin.Helpers;
    using Resto.Front.Api.Data.Organization;
    using static System.Reactive.Linq.Observable;

    namespace Resto.Front.Api.CashlogyPlugin
{
    [PluginLicenseModuleId(21067918)]
    public class CashlogyPlugin : IFrontPlugin
    {
        /// <summary>
        /// Starts true, so the first admin login gets the Deactivate and back office buttons and
        /// starts the sender. MenuButtonsHelper writes both flags.
        /// </summary>
        internal static bool IsActive { get; set; } = true;
        internal static bool IsAdmin { get; set; } = false;
        public CashlogyPlugin()
        {
            // Runs before the try block, so the cultures are set even when registration fails.
            ReinitializeCultureSubscribe();

            try
            {
                CashlogyFactory.CreateInstance();
                _subscriptions.Push(PluginContext.Operations.RegisterChequeTaskProcessor(new CashlogyProcessor()));
                _subscriptions.Push(PluginContext.Notifications.PaymentScreenUpdated.Subscribe(CashlogyProcessor.PaymentScreenUpdated));
                _subscriptions.Push(PluginContext.Notifications.CurrentCultureChanged.Subscribe(cultures =>
                    ReinitializeCultureSubscribe(cultures.Item1, cultures.Item2)));

                // DistinctUntilChanged compares with the user type's default equality, so a
                // repeated notification for the same user leaves the buttons alone.
                _subscriptions.Push(PluginContext.Notifications.CurrentUserChanged
                    .Where(user => user != null)
                    .DistinctUntilChanged()
                    .Subscribe(MenuButtonsHelper.AddButtonsToPluginMenu));
            }
            catch (Exceptions.PaymentSystemRegistrationException ex)
            {
                PluginContext.Log.WarnFormat("CashlogyPlugin wasn't registered. Reason: {0}",
                    ex.Message);
                // Shuts down only after the warning is logged, so the reason is kept.
                PluginContext.Shutdown();
            }
        }

        /// <summary>
        /// The field initializer runs before the constructor body, so the stack exists when the
        /// constructor pushes onto it.
        /// </summary>
        private readonly Stack<IDisposable> _subscriptions = new Stack<IDisposable>();

        public void Dispose()
        {
            // The sender is stopped first, while the subscriptions that could restart it are still
            // live.
            CashlogySender.Stop();
            if (_subscriptions != null)
            {
                // A Stack enumerates last-pushed first, so registrations are released in reverse
                // order of creation.
                foreach (var disposable in _subscriptions)
                    disposable?.Dispose();
            }
        }

        private void ReinitializeCultureSubscribe(System.Globalization.CultureInfo culture = null, System.Globalization.CultureInfo uiCulture = null)
        {
            // When called with no arguments, the host terminal's cultures are used. A culture that
            // a notification leaves out is taken from the terminal too.
            if (culture == null || uiCulture == null)
            {
                IHostTerminalSettings hostTerminalSettings = PluginContext.Operations.GetHostTerminalSettings();
                culture = culture ?? hostTerminalSettings.Culture;
                uiCulture = uiCulture ?? hostTerminalSettings.UICulture;
            }

            // Sets both the calling thread's cultures and the defaults used by threads created
            // afterwards.
            System.Globalization.CultureInfo.CurrentCulture = culture;
            System.Globalization.CultureInfo.CurrentUICulture = uiCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
        }
    }
}
