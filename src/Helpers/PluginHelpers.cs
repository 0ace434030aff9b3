/*
 * Small helpers: extracting a method name from an angle-bracketed member name, reading the till
 * number of the cafe session tied to a cash register, and a debug flag.
 */
using System.CodeDom;
using System.Text.RegularExpressions;
using Resto.Front.Api.Data.Device;

namespace Resto.Front.Api.CashlogyPlugin.Helpers
{
    internal static class PluginHelpers
    {
        internal static string GetMethodName(this string funcName)
        {
            var methodName = funcName;
            // Lazy match takes the text inside the first brackets, e.g. "<Start>b__0" gives
            // "Start"; without a match the input is returned unchanged.
            var match = Regex.Match(methodName, Pattern);
            if (match.Success)
            {
                methodName = match.Groups[1].Value;
            }

            return methodName;
        }

        private static string Pattern => "<(.*?)>";

        internal static int GetTillNum(ICashRegisterInfo device)
        {
            return PluginContext.Operations.TryGetCafeSessionByCashRegister(device).Number;
        }
        public static bool DebugMode = true;
    }
}
