/*
 * Tests of how the plug-in's plug-ins menu follows the current user's PS_ADM right, of how its
 * deactivate and activate buttons stop and restart the machine connection and cheque charging, of
 * the back-office button's #G# command and log line, and of how the plug-in's cultures follow the
 * terminal settings and culture notifications. Each test drives the InMemoryHost held by the
 * fixture and reads back the menu captions, the machine's command list, the log lines and the
 * thread cultures.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FrontHost;
using Resto.Front.Api.CashlogyPlugin.Cashlogy;
using Resto.Front.Api.CashlogyPlugin.Resources;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Payments;
using Xunit;

namespace CashlogyPlugin.Tests
{
    /// <summary>
    /// xUnit runs the classes of the Plugin collection one test at a time and hands each test the
    /// same PluginFixture, so the plug-in, its machine and the static CashlogySender carry over
    /// from test to test.
    /// </summary>
    [Collection("Plugin")]
    public class MenuAndCultureTests
    {
        private readonly PluginFixture fixture;
        /// <summary>
        /// xUnit builds the class anew for each test, so the progress messages and popups start
        /// empty; only the fixture's state persists.
        /// </summary>
        private readonly ViewManager view = new ViewManager();

        public MenuAndCultureTests(PluginFixture fixture) => this.fixture = fixture;

        private string[] Menu => fixture.Host.MenuButtons.Select(button => button.Caption).ToArray();

        /// <summary>
        /// Order counts: Assert.Equal compares the captions as a sequence, the deactivate button
        /// first, then the back-office button.
        /// </summary>
        private string[] AdminButtons => new[] { Resource.DeactivateText, Resource.CashlogyBackOffice };

        /// <summary>Each test logs its own users in: the plug-in skips a repeat of the last one.</summary>
        private User Admin(string name)
        {
            var admin = new User(name);
            // PS_ADM is the only permission code the tests grant; a user with no entry in
            // Permissions fails CheckPermission for every code.
            fixture.Host.Permissions[admin] = new HashSet<string> { "PS_ADM" };
            return admin;
        }

        /// <summary>
        /// Returns what fixture.Check reports as sent for a fresh cheque with one 3.00 cash line: a
        /// #C# command while the plug-in is active, nothing while it is deactivated.
        /// </summary>
        private string[] CashCheque() =>
            fixture.Check(new ChequeTask { Id = System.Guid.NewGuid() }, view, new PaymentItem(3m, PaymentTypeKind.Cash));

        [Fact]
        public void MenuFollowsTheUsersRights()
        {
            var admin = Admin("menu admin");
            // Stopping first lets the #I# check below prove that the admin's login itself
            // reconnects the machine.
            CashlogySender.Stop();

            fixture.Host.ChangeCurrentUser(admin);
            Assert.Equal(AdminButtons, Menu);
            Assert.True(CashlogySender.Sender.Connected);
            Assert.Equal("#I#", fixture.Machine.Commands.Last());

            // The admin's right is taken away after a null user, yet the admin's return still
            // shows the admin buttons: the menu is not rebuilt from the changed rights for that
            // user.
            fixture.Host.ChangeCurrentUser(null);
            fixture.Host.Permissions.Remove(admin);
            fixture.Host.ChangeCurrentUser(admin);
            Assert.Equal(AdminButtons, Menu);

            // A user with no permissions empties the menu, so every button is taken away, not only
            // the admin ones.
            fixture.Host.ChangeCurrentUser(new User("menu cashier"));
            Assert.Empty(Menu);
        }

        [Fact]
        public void DeactivateAndActivateFromTheMenu()
        {
            var admin = Admin("switching admin");
            fixture.Host.ChangeCurrentUser(admin);
            // Counting the commands first lets Skip isolate exactly what the button press sends.
            var sent = fixture.Machine.Commands.Count;

            fixture.Host.PressMenuButton(Resource.DeactivateText, view);
            Assert.Equal(new[] { "#E#" }, fixture.Machine.Commands.Skip(sent));
            Assert.Null(CashlogySender.Sender);
            Assert.Equal(new[] { Resource.ActivateText }, Menu);
            Assert.Empty(CashCheque());
            // After the cashier empties the menu, the admin's return must bring the Activate
            // button back, or PressMenuButton, which finds the button with Single, throws.
            fixture.Host.ChangeCurrentUser(new User("switching cashier"));
            Assert.Empty(Menu);
            fixture.Host.ChangeCurrentUser(admin);

            fixture.Host.PressMenuButton(Resource.ActivateText, view);
            Assert.Equal("#I#", fixture.Machine.Commands.Last());
            Assert.Equal(AdminButtons, Menu);
            Assert.StartsWith("#C#", CashCheque().Single());
        }

        [Fact]
        public void BackOfficeLogsTheMachinesTotals()
        {
            fixture.Host.ChangeCurrentUser(Admin("back office admin"));
            // The machine holds 2500 and the log line is expected to show 25, so the machine's
            // figure is read as hundredths.
            fixture.Machine.Cash = 2500;

            // Even with the next reply split, the press must send a single #G# command and still
            // write the log line.
            fixture.Machine.SplitNextReply();
            var sent = fixture.Machine.Commands.Count;
            fixture.Host.PressMenuButton(Resource.CashlogyBackOffice, view);

            Assert.StartsWith("#G#", fixture.Machine.Commands.Skip(sent).Single());
            Assert.Contains(fixture.Host.LogLines, line => line.Contains($"before entering the back office screen = {25m}"));
        }

        [Fact]
        public void CultureFollowsTheTerminal()
        {
            // The plug-in takes the terminal settings when it starts, so it is disposed, the
            // settings are changed, and only then is it restarted.
            fixture.Plugin.Dispose();
            fixture.Host.TerminalSettings = new HostTerminalSettings(new CultureInfo("de-DE"), new CultureInfo("fr-FR"));
            fixture.Restart();
            AssertCultures("de-DE", "fr-FR");

            fixture.Host.ChangeCulture(new CultureInfo("it-IT"), new CultureInfo("en-GB"));
            AssertCultures("it-IT", "en-GB");

            // A null UI culture does not keep the last notified en-GB: the test expects fr-FR, the
            // terminal settings' UI culture, while es-ES is taken as sent.
            fixture.Host.ChangeCulture(new CultureInfo("es-ES"), null);
            AssertCultures("es-ES", "fr-FR");
        }

        /// <summary>
        /// Checks both the current thread and the defaults for threads created later, so the
        /// plug-in is expected to set all four.
        /// </summary>
        private static void AssertCultures(string culture, string uiCulture)
        {
            Assert.Equal(culture, CultureInfo.CurrentCulture.Name);
            Assert.Equal(culture, CultureInfo.DefaultThreadCurrentCulture.Name);
            Assert.Equal(uiCulture, CultureInfo.CurrentUICulture.Name);
            Assert.Equal(uiCulture, CultureInfo.DefaultThreadCurrentUICulture.Name);
        }
    }
}
