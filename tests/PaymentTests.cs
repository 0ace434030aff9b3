/*
 * Tests of how the plug-in charges cash at the machine when the host checks a cheque: which sums
 * go into the #C# command, which cheques send nothing, the warning popups and the change slip it
 * prints, and the exceptions that stop a cheque the machine does not settle. Each test hands
 * fixture.Check a cheque and its payment lines, then reads back the commands sent, the
 * ViewManager's messages and popups, and the host's printed documents. The machine is shared with
 * the other test classes, so each test sets the levels it relies on.
 */
using System;
using System.Linq;
using FrontHost;
using Resto.Front.Api.CashlogyPlugin.Resources;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Xunit;

namespace CashlogyPlugin.Tests
{
    [Collection("Plugin")]
    public class PaymentTests
    {
        private readonly PluginFixture fixture;
        private readonly ViewManager view = new ViewManager();

        public PaymentTests(PluginFixture fixture)
        {
            this.fixture = fixture;
            // The machine is shared, so the low-level threshold is put back to 0 before each test;
            // only the low-level test raises it.
            fixture.Machine.LowLevel = 0;
        }

        private static PaymentItem Cash(decimal sum) => new PaymentItem(sum, PaymentTypeKind.Cash);

        private static ChequeTask Cheque() => new ChequeTask { Id = Guid.NewGuid() };

        [Fact]
        public void ChargesTheChequesNewCashAtTheMachine()
        {
            var cheque = Cheque();

            var sent = fixture.Check(cheque, view, Cash(5m), Cash(7.50m), new PaymentItem(20m, PaymentTypeKind.Card));

            // The two cash lines add up to 12.50 and go out as 1250, in hundredths; the 20.00 card
            // line is left out, and the cheque's Id is part of the command.
            Assert.Equal(new[] { $"#C#{cheque.Id}#7#1250#0#0#0#0#1#0#0#0#" }, sent);
            Assert.Equal(new[] { Resource.ChargingInProgressString }, view.ProgressMessages);
            Assert.Empty(view.Popups);

            // A reply that arrives split must still leave exactly one command for the next cheque.
            fixture.Machine.SplitNextReply();
            Assert.Single(fixture.Check(Cheque(), view, Cash(4m)));
        }

        [Fact]
        public void ChargesOnlyCashNotChargedBeforeElseTheExpressCashPayments()
        {
            var charged = Cash(10m);
            fixture.Check(Cheque(), view, charged);

            // The charged line is the same object as before, so only the new 2.00 line is charged,
            // as 200; PaymentItem compares by reference, so another line with the same sum would
            // still count as new.
            Assert.EndsWith("#7#200#0#0#0#0#1#0#0#0#", fixture.Check(Cheque(), view, charged, Cash(2m)).Single());
            Assert.Empty(fixture.Check(Cheque(), view, charged));

            var express = Cheque();
            // With no payment lines, the cheque's own cash payments are charged, 3.00 as 300, and
            // the same express cheque checked again sends nothing.
            express.CashPayment = 3m;
            express.CashPayments.Add(new ChequeCashPayment { Sum = 3m });
            Assert.EndsWith("#7#300#0#0#0#0#1#0#0#0#", fixture.Check(express, view).Single());
            Assert.Empty(fixture.Check(express, view));
        }

        [Fact]
        public void SendsNothingForRefundsAndPaymentTypeReplacements()
        {
            // Each of these flags on its own is enough to keep the 1.00 cash line away from the
            // machine.
            Assert.Empty(fixture.Check(new ChequeTask { Id = Guid.NewGuid(), IsRefund = true }, view, Cash(1m)));
            Assert.Empty(fixture.Check(new ChequeTask { Id = Guid.NewGuid(), IsProductRefund = true }, view, Cash(1m)));
            Assert.Empty(fixture.Check(new ChequeTask { Id = Guid.NewGuid(), IsPaymentTypeFastReplacement = true }, view, Cash(1m)));
        }

        [Fact]
        public void GoesOnWithAWarningWhenTheMachineRunsLowOrCannotPayAllTheChange()
        {
            // With the machine empty and the threshold at 100000, the cheque still goes through
            // but raises one popup that starts with the check-level text.
            fixture.Machine.Cash = 0;
            fixture.Machine.LowLevel = 100000;
            fixture.Check(Cheque(), view, Cash(10m));
            var (title, message) = view.Popups.Single();
            Assert.Equal(Resource.CashlogyWarning, title);
            Assert.StartsWith(Resource.CheckLevel, message);

            view.Popups.Clear();
            fixture.Machine.LowLevel = 0;
            fixture.Machine.Cash = 400;
            // Worked example: the customer pays 15.00 for a 10.00 cheque, so the change is 5.00;
            // with 400 in the machine, the slip shows 4.00 paid out and 1.00 not paid out.
            fixture.Machine.CustomerPays(1500);
            fixture.Check(Cheque(), view, Cash(10m));

            var slip = fixture.Host.PrintedDocuments.Last();
            // Reads the right-hand text of the slip's pair element whose left text matches; Single
            // throws if the label is missing or repeated.
            string Pair(string left) => slip.Elements("pair").Single(p => (string)p.Attribute("left") == left).Attribute("right").Value;
            Assert.Equal(10m.ToString("F2"), Pair("Totale:"));
            Assert.Equal(15m.ToString("F2"), Pair("Pagato:"));
            Assert.Equal(5m.ToString("F2"), Pair("Resto:"));
            Assert.Equal(4m.ToString("F2"), Pair("Erogato:"));
            Assert.Equal(1m.ToString("F2"), Pair("Non erogato:"));
            (title, message) = view.Popups.Single();
            Assert.Equal(Resource.CashlogyWarning, title);
            Assert.StartsWith(Resource.PaymentExecutedText, message);
            // The popup ends with the sum that was not paid out, formatted with the current
            // culture like the 1m here.
            Assert.EndsWith($"{Resource.NotDispensedAmountText} = {1m}", message);
        }

        [Fact]
        public void StopsTheChequeAndForgetsTheChargedCashWhenTheMachineDoesNotSettle()
        {
            // The same item each time: it is charged again only because each failure forgets it.
            var item = Cash(10m);

            // A payment reported with manual: 400 of the 600 stops the cheque with
            // NotSupportedException rather than a payment exception.
            fixture.Machine.CustomerPays(600, manual: 400);
            Assert.Throws<NotSupportedException>(() => fixture.Check(Cheque(), view, item));

            fixture.Machine.CustomerCancels(500);
            Assert.Throws<PaymentActionCancelledException>(() => fixture.Check(Cheque(), view, item));

            // A cancel at the machine stops the cheque as cancelled; a fault at the charge stops
            // it as failed, with the check-connection text as the message.
            fixture.Machine.FaultAtNextCharge();
            var failed = Assert.Throws<PaymentActionFailedException>(() => fixture.Check(Cheque(), view, item));
            Assert.Equal(Resource.CheckConnection, failed.Message);
        }
    }
}
