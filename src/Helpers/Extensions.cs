/*
 * Converts between decimal money amounts and whole-penny strings, e.g. 12.345 becomes "1234" and
 * "1234" becomes 12.34.
 */
namespace Resto.Front.Api.CashlogyPlugin.Helpers
{
    internal static class Extensions
    {
        internal static string FromDecimalToPenniString(this decimal sum)
        {
            return ((int) (sum*100)).ToString();
        }

        internal static decimal FromPenniStringToDecimal(this string sum)
        {
            // Unparsable input leaves intValue at zero, giving 0.
            int.TryParse(sum, out var intValue);
            return intValue/100m;
        }
    }
}
