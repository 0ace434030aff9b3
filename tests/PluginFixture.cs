using System;
using System.Linq;
using CashMachineStandIn;
using FrontHost;
using Resto.Front.Api.CashlogyPlugin;
using Resto.Front.Api.CashlogyPlugin.Cashlogy;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Devices;
using Xunit;

namespace CashlogyPlugin.Tests
{
    /// <summary>
    /// CashlogySender, the menu buttons and the charged cash are static, and the sender connects once
    /// per process: every test that touches the plug-in shares this host, machine and start.
    /// </summary>
    public sealed class PluginFixture : IDisposable
    {
        public PluginFixture()
        {
            Settings.Default["IPAddress"] = "127.0.0.1";
            Settings.Default["Port"] = Machine.Port;
            Settings.Default["ReconnectTimeout"] = 1;
            Host.CafeSessionNumbers[Register] = 7;
            // The host's start; the first use of CashlogySender connects to the machine.
            Plugin = new Resto.Front.Api.CashlogyPlugin.CashlogyPlugin();
        }

        public InMemoryHost Host { get; } = InMemoryHost.Start();
        public CashMachine Machine { get; } = new CashMachine(0);
        public CashRegister Register { get; } = new CashRegister("Till 7");
        public Resto.Front.Api.CashlogyPlugin.CashlogyPlugin Plugin { get; private set; }

        /// <summary>The host creates the plug-in again; the connection is made again by its own Start.</summary>
        public void Restart()
        {
            Plugin = new Resto.Front.Api.CashlogyPlugin.CashlogyPlugin();
            CashlogySender.Start();
        }

        /// <summary>
        /// A cheque the way the host runs it: the payment screen, then the registered processor's
        /// pre-check hook. Returns the commands that reached the machine.
        /// </summary>
        public string[] Check(ChequeTask cheque, ViewManager view, params IPaymentItem[] screen)
        {
            var sent = Machine.Commands.Count;
            Host.UpdatePaymentScreen(view, screen);
            Host.ChequeTaskProcessor.BeforeDoCheckAction(cheque, Register, new CashRegisterChequeExtensions(), view);
            return Machine.Commands.Skip(sent).ToArray();
        }

        public void Dispose()
        {
            Plugin.Dispose();
            Machine.Dispose();
        }
    }

    [CollectionDefinition("Plugin")]
    public sealed class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}
