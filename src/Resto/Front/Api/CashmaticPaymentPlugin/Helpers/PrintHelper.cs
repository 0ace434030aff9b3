/*
 * Prints a success receipt after a cash payment. It converts the penny amounts from the device
 * response, derives change and the change not dispensed, and builds a markup document. The
 * document holds a centred title, the local date and time, and label/value pairs, and goes to the
 * receipt printer. When no receipt printer is found, it logs a warning and prints nothing.
 */
using System;
using System.Xml.Linq;
using Resto.Front.Api.CashlogyPlugin.Helpers;
using Resto.Front.Api.Data.Print;

namespace Resto.Front.Api.CashmaticPaymentPlugin.Helpers
{
	internal class PrintHelper
	{
		public static void PrintCashlogySuccess(decimal chequeSum, string[] responseParameters)
		{
			// One element is added several times; LINQ to XML copies an element that already has a
			// parent, so each Add gives its own blank line.
			var empty = new XElement("np");
			var doc = new XElement("doc");
			var printer = PluginContext.Operations.TryGetReceiptChequePrinter();
			// responseParameters must hold at least four entries, with index 2 the amount paid
			// and index 3 the amount dispensed, both in pennies.
			var amount = responseParameters[2].FromPenniStringToDecimal();
			// Example: cheque 12.50 with paid "2000" and dispensed "500" gives amount 20.00,
			// change 7.50 and not dispensed 2.50.
			var change = amount - chequeSum;
			var dispensed = responseParameters[3].FromPenniStringToDecimal();
			var notDispensed = amount- chequeSum - dispensed;
			// The amounts are computed before this check, so a short response array throws even
			// when no printer exists.
			if (printer == null)
			{
				PluginContext.Log.Warn("Printer not found");
				return;
			}

			doc.Add(empty);
			doc.Add(new XElement("line", new XAttribute("symbols", "*")));
			doc.Add(empty);
			doc.Add(new XElement("center", new XElement("f2", "Cashlogy: Successo")));
			doc.Add(new XElement("left", ""));
			doc.Add(new XElement("pair", new XAttribute("left", "Data/Ora: "),
				new XAttribute("right", DateTime.Now.ToString("dd.MM.yyyy HH:mm"))));
			doc.Add(new XElement("line", new XAttribute("symbols", "*")));
			// F2 always shows two decimals, matching the penny precision of the device amounts.
			doc.Add(new XElement("pair", new XAttribute("left", "Totale:"), new XAttribute("right", chequeSum.ToString("F2"))));
			doc.Add(new XElement("pair", new XAttribute("left", "Pagato:"), new XAttribute("right", amount.ToString("F2"))));
			doc.Add(new XElement("pair", new XAttribute("left", "Resto:"), new XAttribute("right", change.ToString("F2"))));
			doc.Add(new XElement("pair", new XAttribute("left", "Erogato:"), new XAttribute("right", dispensed.ToString("F2"))));
			doc.Add(new XElement("pair", new XAttribute("left", "Non erogato:"), new XAttribute("right", notDispensed.ToString("F2"))));


			PluginContext.Operations.Print(printer,doc);
		}
	}
}
