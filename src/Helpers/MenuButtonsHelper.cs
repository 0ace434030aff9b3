/*
 * Keeps the plugin menu in step with the logged-in user and the active flag. PS_ADM holders get
 * Deactivate and back office buttons while active, or one Activate button while inactive; other
 * users get none. Each button lives in a nullable tuple, so it is added at most once and then
 * disposed and cleared. Activate and Deactivate clicks re-enter the same permission check with the
 * new flag. That check also starts or stops the sender and records IsActive and IsAdmin on
 * CashlogyPlugin.
 */
using System;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.CashlogyPlugin.Cashlogy;
using Resto.Front.Api.CashlogyPlugin.Resources;

namespace Resto.Front.Api.CashlogyPlugin.Helpers
{
    internal static class MenuButtonsHelper
    {
        private static (Guid Id, IDisposable Button)? DeactivateButton;
        private static (Guid Id, IDisposable Button)? ActivateButton;
        private static (Guid Id, IDisposable Button)? BackOfficeButton;
        /// <summary>
        /// Called on each user change with the flag currently stored, so a later admin login
        /// restores the last chosen state.
        /// </summary>
        internal static void AddButtonsToPluginMenu(IUser user)
        {
            AddButtonsWithPermissions(user, CashlogyPlugin.IsActive);
        }

        private static void AddButtonsWithPermissions(IUser user, bool isActive)
        {
            // Users without the PS_ADM permission lose every button, Activate included, since its
            // click would act for the admin who was logged in when it was added.
            if (!PluginContext.Operations.CheckPermission(user, "PS_ADM"))
            {
                DeactivateAllButtons();
                ActivateButton?.Button.Dispose();
                ActivateButton = null;
                CashlogyPlugin.IsAdmin = false;
            }
            else if (isActive)
            {
                // AddAdmButtons always gets true here, so it adds any missing admin buttons and
                // its else branch drops the Activate button. The sender is then started on every
                // admin login or Activate click.
                AddAdmButtons(user, isActive);
                CashlogySender.Start();
                CashlogyPlugin.IsAdmin = true;
            }
            else
            {
                // !isActive is always true in this branch; the HasValue test keeps a repeated
                // inactive call from adding a second Activate button.
                if (!ActivateButton.HasValue && !isActive)
                {
                    DeactivateAllButtons();
                    CashlogySender.Stop();
                    // new Guid() is always the empty Guid, so Id does not tell buttons apart.
                    ActivateButton = (new Guid(), PluginContext.Operations.AddButtonToPluginsMenu(
                        Resources.Resource.ActivateText,
                        x => ActivateDeactivate(user, true)));
                }
                CashlogyPlugin.IsAdmin = true;
            }
            // Stored for non-admins too, so the next admin login resumes from this value.
            CashlogyPlugin.IsActive = isActive;
            PluginContext.Log.Info(CashlogyPlugin.IsActive
                ? "Cashlogy has been activated" : "Cashlogy has been deactivated");
        }

        private static void ActivateDeactivate(IUser user, bool activate)
        {
            AddButtonsWithPermissions(user, activate);
        }

        private static void AddAdmButtons(IUser user, bool activate)
        {
            // The non-short-circuit & evaluates both bools, which gives the same result as &&
            // here.
            if (!DeactivateButton.HasValue & activate)
            {
                DeactivateButton = (new Guid(), PluginContext.Operations.AddButtonToPluginsMenu(
                    Resources.Resource.DeactivateText,
                    x => ActivateDeactivate(user, false)));
            }

            if (!BackOfficeButton.HasValue & activate)
            {
                BackOfficeButton = (new Guid(), PluginContext.Operations.AddButtonToPluginsMenu(
                    Resource.CashlogyBackOffice,
                    x => CashlogySender.BackOffice()));
            }

            // Only the active branch calls this, so activate is true and control always reaches
            // the else, which removes Activate.
            if (!ActivateButton.HasValue && !activate)
            {
                ActivateButton = (new Guid(), PluginContext.Operations.AddButtonToPluginsMenu(
                    Resource.ActivateText,
                    x =>ActivateDeactivate(user, true)));
            }
            else
            {
                ActivateButton?.Button.Dispose();
                ActivateButton = null;
            }
        }

        /// <summary>
        /// Leaves ActivateButton alone; each caller disposes or keeps it itself.
        /// </summary>
        private static void DeactivateAllButtons()
        {
            DeactivateButton?.Button.Dispose();
            DeactivateButton = null;
            BackOfficeButton?.Button.Dispose();
            BackOfficeButton = null;
        }
    }
}
