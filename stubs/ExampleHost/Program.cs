// Stands in for the front-office host's start of a plug-in: a short example that does the host's
// part and no more. The host creates a plug-in only when the licence module it names is licensed.
using System;
using System.Reflection;
using FrontHost;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.CashlogyPlugin;

namespace ExampleHost
{
    internal static class Program
    {
        private static void Main()
        {
            var moduleId = typeof(CashlogyPlugin).GetCustomAttribute<PluginLicenseModuleIdAttribute>().ModuleId;
            if (!LicenseServer.IsLicensed(moduleId))
            {
                Console.WriteLine($"Licence module {moduleId} is not licensed: CashlogyPlugin is not created.");
                return;
            }

            InMemoryHost.Start();
            using (new CashlogyPlugin())
                Console.WriteLine("CashlogyPlugin started.");
        }
    }
}
