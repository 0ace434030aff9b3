/*
 * Checks that a device address and a non-zero port are configured, then constructs a
 * CashlogySender, logging the method name before and after. A missing setting raises
 * PluginSettingsException before any sender exists.
 */
using System;
using System.Reflection;
using Resto.Front.Api.CashlogyPlugin.Resources;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.CashlogyPlugin.Cashlogy
{
    internal sealed class CashlogyFactory
    {
        internal static void CreateInstance()
        {
            PluginContext.Log.Info(MethodBase.GetCurrentMethod().Name);
            try
            {
                CheckSettings();
                // The sender object is not kept in a variable here, so only what its constructor
                // does has effect.
                new CashlogySender();
                PluginContext.Log.Info(MethodBase.GetCurrentMethod().Name + " was successful");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        
        private static void CheckSettings()
        {
            PluginContext.Log.Info(MethodBase.GetCurrentMethod().Name);
            if (string.IsNullOrEmpty(Settings.Default.IPAddress))
            {
                throw new PluginSettingsException(Resource.IPAddressNotSetString);
            }

            // Zero is the default Port value in the settings, so this catches a port that was
            // never set.
            if (Settings.Default.Port == 0)
            {
                throw new PluginSettingsException(Resource.IPPortNotSetString);
            }
            PluginContext.Log.Info(MethodBase.GetCurrentMethod().Name + " was successful");
        }
    }
}
