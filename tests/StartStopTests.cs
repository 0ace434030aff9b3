/*
 * Tests of starting and stopping the plug-in: the settings it refuses to start without, the #I#
 * command and host registrations of a start, the retry while the machine is busy and the failure
 * while it is off, and the #E# command and unsubscriptions of a stop. Tests here that stop the
 * connection or the plug-in start it again before they end, since the next test gets the same
 * fixture.
 */
using System.Linq;
using System.Net.Sockets;
using Resto.Front.Api.CashlogyPlugin;
using Resto.Front.Api.CashlogyPlugin.Cashlogy;
using Resto.Front.Api.CashlogyPlugin.Resources;
using Resto.Front.Api.Exceptions;
using Xunit;

namespace CashlogyPlugin.Tests
{
    [Collection("Plugin")]
    public class StartStopTests
    {
        private readonly PluginFixture fixture;

        public StartStopTests(PluginFixture fixture) => this.fixture = fixture;

        [Fact]
        public void RefusesToStartWithoutAddressOrPort()
        {
            // Settings.Default is shared by every test, so the original values are kept and put
            // back in finally even when an assertion fails.
            var (address, port) = (Settings.Default["IPAddress"], Settings.Default["Port"]);
            try
            {
                Settings.Default["IPAddress"] = "";
                var error = Assert.Throws<PluginSettingsException>(() => new Resto.Front.Api.CashlogyPlugin.CashlogyPlugin());
                Assert.Equal(Resource.IPAddressNotSetString, error.Message);

                // The address is restored before the port is zeroed, so the address check passes
                // and the port check is the one that throws.
                Settings.Default["IPAddress"] = address;
                Settings.Default["Port"] = 0;
                error = Assert.Throws<PluginSettingsException>(() => new Resto.Front.Api.CashlogyPlugin.CashlogyPlugin());
                Assert.Equal(Resource.IPPortNotSetString, error.Message);
            }
            finally
            {
                Settings.Default["IPAddress"] = address;
                Settings.Default["Port"] = port;
            }
        }

        [Fact]
        public void StartConnectsToTheMachineAndRegistersWithTheHost()
        {
            // Index 0 holds what the fixture's first start produced; later starts only append, so
            // these checks hold whatever ran before.
            Assert.Equal("#I#", fixture.Machine.Commands[0]);
            Assert.Equal(Resource.ConnectionSuccessfullyText, fixture.Host.NotificationMessages[0]);
            Assert.True(CashlogySender.Sender.Connected);
            Assert.IsType<CashlogyProcessor>(fixture.Host.ChequeTaskProcessor);
            Assert.All(fixture.Host.NotificationsSubscribed, Assert.True);
        }

        [Fact]
        public void StartTriesAgainWhileTheMachineIsBusyAndFailsCleanlyWhileItIsOff()
        {
            CashlogySender.Stop();
            // One busy reply to the first #I# makes the start send #I# a second time and then
            // report success.
            fixture.Machine.BusyAtNextInit();
            var sent = fixture.Machine.Commands.Count;
            CashlogySender.Start();
            Assert.Equal(new[] { "#I#", "#I#" }, fixture.Machine.Commands.Skip(sent));
            Assert.Equal(Resource.ConnectionSuccessfullyText, fixture.Host.NotificationMessages.Last());

            CashlogySender.Stop();
            // With the machine switched off, the start throws the socket's exception and leaves no
            // sender behind.
            fixture.Machine.Dispose();
            Assert.Throws<SocketException>(CashlogySender.Start);
            Assert.Null(CashlogySender.Sender);

            fixture.Machine.SwitchOn();
            CashlogySender.Start();
            Assert.True(CashlogySender.Sender.Connected);
        }

        [Fact]
        public void StopEndsTheConnectionAndTheSubscriptions()
        {
            var sent = fixture.Machine.Commands.Count;
            fixture.Plugin.Dispose();

            // Disposing sends the machine exactly one #E# and removes the processor and all three
            // notification subscriptions from the host.
            Assert.Equal(new[] { "#E#" }, fixture.Machine.Commands.Skip(sent));
            Assert.Null(CashlogySender.Sender);
            Assert.Equal(Resource.ConnectionStoppedText, fixture.Host.NotificationMessages.Last());
            Assert.Null(fixture.Host.ChequeTaskProcessor);
            Assert.All(fixture.Host.NotificationsSubscribed, Assert.False);
            // Restarted so that the next test of the collection finds the plug-in running.
            fixture.Restart();
        }
    }
}
