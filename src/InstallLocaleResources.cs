/*
 * Keeps the plug-in's locale strings in one key-to-text table and hands the whole table to the
 * host's localization service to add, update or delete. Installing and updating send the same
 * table, so changing a text means editing it here. Uninstalling deletes exactly the table's keys
 * plus the name passed in. The service is looked up through EngineContext.Current on each call, so
 * the engine must be set before any method runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails
{
    /// <summary>
    /// The plugin's locale resources (English)
    /// </summary>
    public static class InstallLocaleResources
    {
        /// <summary>
        /// Key prefixes: Fields + "Store" makes
        /// "Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Fields.Store".
        /// </summary>
        private const string Fields = "Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Fields.";
        private const string Configuration = "Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Configuration.";
        private const string Abandoned = "Nop.Plugin.MelveVo.AbandonedCart.Abandoned.";
        /// <summary>
        /// Enum keys are "Enums." plus the enum's full type name and the member name, the form
        /// nopCommerce looks up when it localizes an enum value, so renaming or moving
        /// AbandonedCartStatus or PeriodTime, or one of their members, needs these keys changed
        /// too.
        /// </summary>
        private const string StatusEnum = "Enums.MelveVo.Plugin.Misc.AbandonedCartEmails.Domain.AbandonedCartStatus.";
        private const string PeriodEnum = "Enums.MelveVo.Plugin.Misc.AbandonedCartEmails.Domain.PeriodTime.";

        /// <summary>
        /// Indexer initializers overwrite a repeated key instead of throwing, so a duplicate key
        /// keeps only its last text.
        /// </summary>
        private static readonly Dictionary<string, string> _resources = new()
        {
            ["MelveVo.Plugin.Misc.AbandonedCartEmails"] = "Abandoned cart emails",
            ["Plugins.MelveVo.Config"] = "Configure",
            ["MelveVo.Plugin.Admin.GDPR.Log"] = "Abandoned carts",

            [Fields + "CustomerEmail"] = "Email",
            [Fields + "Store"] = "Store",
            [Fields + "AbandonedCartStatus"] = "Status",
            [Fields + "LastActivity"] = "Last activity",
            [Fields + "Message1"] = "Email 1",
            [Fields + "Message2"] = "Email 2",
            [Fields + "Message3"] = "Email 3",
            [Fields + "Order"] = "Order",
            [Fields + "AbandonedCartStatusType"] = "Status",
            ["Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.List.SearchStore"] = "Store",

            [Configuration + "Enabled"] = "Enabled",
            [Configuration + "EmailAccountId"] = "Email account",
            [Configuration + "SendToGuests"] = "Send to guests",
            [Configuration + "SendOnlyFirstEmailToGuests"] = "Send only the first email to guests",
            [Configuration + "ClearMessageDays"] = "Remove carts older than (days)",
            [Configuration + "EnabledEmail1"] = "Send email 1",
            [Configuration + "WaitTime1"] = "Email 1 wait time",
            [Configuration + "PeriodTime1"] = "Email 1 wait period",
            [Configuration + "EnabledEmail2"] = "Send email 2",
            [Configuration + "WaitTime2"] = "Email 2 wait time",
            [Configuration + "PeriodTime2"] = "Email 2 wait period",
            [Configuration + "EnabledEmail3"] = "Send email 3",
            [Configuration + "WaitTime3"] = "Email 3 wait time",
            [Configuration + "PeriodTime3"] = "Email 3 wait period",
            [Configuration + "showDebugInfo"] = "Write the debug log",
            [Configuration + "SerialNumber"] = "Serial number",
            [Configuration + "StoreUrl"] = "Store URL",

            [Abandoned + "NotApplicable"] = "Not applicable",
            [Abandoned + "NotExists"] = "Email no longer exists",
            [Abandoned + "Notsent"] = "Not sent",
            [Abandoned + "CustomerNotExists"] = "Customer not exists",
            [Abandoned + "CheckCartState"] = "Check the cart state",

            ["ZENDATRAAdminPanel.Sttings.TrialPeriodSuccess"] = "The trial period has been extended.",

            [StatusEnum + "New"] = "New",
            [StatusEnum + "Cleared"] = "Cleared",
            [StatusEnum + "Purchased"] = "Purchased",
            [StatusEnum + "Sent"] = "Sent",
            [PeriodEnum + "Minutes"] = "Minutes",
            [PeriodEnum + "Hours"] = "Hours",
            [PeriodEnum + "Days"] = "Days"
        };

        /// <summary>
        /// Installation sends the same table as an update.
        /// </summary>
        public static async Task InstallAsync()
        {
            await UpdateAsync();
        }

        /// <summary>
        /// Adds the resources that are missing and updates those whose text changed
        /// </summary>
        public static async Task UpdateAsync()
        {
            await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(_resources);
        }

        /// <summary>
        /// Deletes every resource the plugin adds
        /// </summary>
        /// <param name="pluginName">The plugin's own title resource, deleted with the rest</param>
        public static async Task UnInstallAsync(string pluginName)
        {
            // Distinct keeps a single entry when pluginName is already a table key, such as the
            // plug-in's title key.
            await EngineContext.Current.Resolve<ILocalizationService>().DeleteLocaleResourcesAsync(_resources.Keys.Append(pluginName).Distinct().ToList());
        }
    }
}
