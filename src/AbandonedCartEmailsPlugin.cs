/*
 * Registers the abandoned cart e-mail plugin with the nopCommerce host and manages its lifecycle.
 * Installation saves default settings, adds a recurring schedule task and seeds message templates.
 * Each of these steps is skipped or defaulted when its data already exists. Uninstallation removes
 * the same three things, found by the same keys. Updates only raise the stored settings version
 * and refresh locale resources. The admin menu hook places the plugin under a shared "Company
 * Management" group, and creates that group if the root does not already hold it.
 */
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Logger;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails
{
    public class AbandonedCartEmailsPlugin : BasePlugin, IMiscPlugin, IAdminMenuPlugin
    {
        #region Fields

        /// <summary>
        /// Used only to build the absolute configuration URL from the current store location.
        /// </summary>
        private readonly IWebHelper _webHelper;
 
        #endregion

        #region Ctor

        public AbandonedCartEmailsPlugin(IWebHelper webHelper)
        {
            _webHelper = webHelper;
        }

        #endregion


        #region Methods
        public override string GetConfigurationPageUrl()
        {
            // GetStoreLocation supplies the base URL, so the result is that base followed by the
            // relative admin path.
            return _webHelper.GetStoreLocation() + "Admin/AbandonedCartEmailsSettings/Configure";
        }
       
      
        public async Task ManageSiteMapAsync(SiteMapNode rootNode)
        {
            var permissionService = EngineContext.Current.Resolve<IPermissionService>();
            // Users without the campaign management permission get no menu entries at all, not
            // even the group node.
            if (!await permissionService.AuthorizeAsync(StandardPermissionProvider.ManageCampaigns))
                return;
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            // The group is looked up by system name, so several plugins that share it end up under
            // one node rather than under duplicates.
            var companyNode = rootNode.ChildNodes.FirstOrDefault(x => x.SystemName == "Company Management");
            if (companyNode == null)
            {
                companyNode = new SiteMapNode()
                {
                    Title = "Company Management",
                    ControllerName = "",
                    ActionName = "",
                    Visible = true,
                    RouteValues = new RouteValueDictionary() { { "area", null } },
                    SystemName = "Company Management",
                    IconClass = "far fa-dot-circle"
                };

                rootNode.ChildNodes.Add(companyNode);
            }

            var pluginNode = new SiteMapNode()
            {
                Title = await localizationService.GetResourceAsync("MelveVo.Plugin.Misc.AbandonedCartEmails"),
                ControllerName = "",
                ActionName = "",
                Visible = true,
                RouteValues = new RouteValueDictionary() { { "area", null } },
                SystemName = "MelveVo.Plugin.Misc.AbandonedCartEmails",
                IconClass = ""
            };



            companyNode.ChildNodes.Add(pluginNode);

            // Re-sorting by title after each insert keeps sibling entries in alphabetical order,
            // whatever order their hooks run in. The group node itself stays at the position where
            // it was appended in the root.
            companyNode.ChildNodes = companyNode.ChildNodes.OrderBy(p => p.Title).ToList();


            // The child entries carry a fixed Url with empty controller and action names, so the
            // link target comes from Url rather than from routing.
            pluginNode.ChildNodes.Add(new SiteMapNode()
            {
                Title = await localizationService.GetResourceAsync("Plugins.MelveVo.Config"),
                ControllerName="",
                ActionName="",
                Url="/Admin/AbandonedCartEmailsSettings/Configure",
                Visible = true,
                RouteValues = new RouteValueDictionary() { { "area", null } },
                SystemName = "MelveVo.Plugin.Admin.CartsWishlists.Configure",
                IconClass = "far fa-circle"
            });

            pluginNode.ChildNodes.Add(new SiteMapNode()
            {
                Title = await localizationService.GetResourceAsync("MelveVo.Plugin.Admin.GDPR.Log"),
                ControllerName="",
                ActionName="",
                Url="/Admin/AbandonedCartEmails/List",
                Visible = true,
                RouteValues = new RouteValueDictionary() { { "area", null } },
                SystemName = "MelveVo.Plugin.Admin.CartsWishlists.Log",
                IconClass = "far fa-circle"
            });
        }

        public override async Task InstallAsync()
        {
            // Locale resources are installed first, so the localized titles used by the menu exist
            // as soon as the plugin is active.
            await InstallLocaleResources.InstallAsync();

            // The plugin starts disabled with no e-mail account chosen. The three reminder stages
            // default to waits of 4 hours, 1 day and 3 days, and ClearMessageDays starts at 60.
            var settings = new AbandonedCartEmailsSettings
            {
                Enabled = false,
                EmailAccountId = 0,

                EnabledEmail1 = true,
                PeriodTime1 = PeriodTime.Hours,
                WaitTime1 = 4,

                EnabledEmail2 = true,
                PeriodTime2 = PeriodTime.Days,
                WaitTime2 = 1,

                EnabledEmail3 = true,
                PeriodTime3 = PeriodTime.Days,
                WaitTime3 = 3,

                SendToGuests = false,
                SendOnlyFirstEmailToGuests = false,

                ClearMessageDays = 60,

                SerialNumber = "",
                showDebugInfo = false,
                Version = PluginLog.ReleaseVersion
            };
          
            await EngineContext.Current.Resolve<ISettingService>().SaveSettingAsync(settings);

            var scheduleTaskService = EngineContext.Current.Resolve<IScheduleTaskService>();
            // The task is looked up by type before inserting, so a reinstall leaves an existing
            // task and its interval untouched.
            var task = await scheduleTaskService.GetTaskByTypeAsync(AbandonedCartEmailsDefaults.TaskType);
            if (task == null)
            {
                // An interval of 900 seconds runs the task every 15 minutes. StopOnError false
                // keeps it scheduled after a failed run.
                task = new ScheduleTask
                {
                    Name = "Abandoned cart resending task",
                    Seconds = 900,
                    Type = AbandonedCartEmailsDefaults.TaskType,
                    Enabled = true,
                    StopOnError = false
                };
                await scheduleTaskService.InsertTaskAsync(task);
            }

            var messageTemplateService = EngineContext.Current.Resolve<IMessageTemplateService>();
            var emailAccountService = EngineContext.Current.Resolve<IEmailAccountService>();
            var emailAccounts = await emailAccountService.GetAllEmailAccountsAsync();
            // When no e-mail accounts are configured this is null, and the templates are then
            // saved with account id 0.
            var defaultEmailAccount = emailAccounts.FirstOrDefault();


            foreach (var (name, subject, body) in AbandonedCartEmailsDefaults.MessageTemplateDefinitions)
            {
                await AddTemplateIfMissingAsync(messageTemplateService, defaultEmailAccount, name, subject, body);
            }

            await base.InstallAsync();
        }

        private static async Task AddTemplateIfMissingAsync(
            IMessageTemplateService service,
            EmailAccount defaultAccount,
            string name, string subject, string body)
        {
            var existingTemplates = await service.GetMessageTemplatesByNameAsync(name);
            // Any existing template with the same name, whatever created it, is kept as is and is
            // not updated with the new subject or body.
            if (existingTemplates.Any()) return;

            await service.InsertMessageTemplateAsync(new MessageTemplate
            {
                Name = name,
                Subject = subject,
                Body = body,
                IsActive = true,
                EmailAccountId = defaultAccount?.Id ?? 0
            });
        }

        public override async Task UninstallAsync()
        {
            await InstallLocaleResources.UnInstallAsync("MelveVo.Plugin.Misc.AbandonedCartEmails");

            //settings
            await EngineContext.Current.Resolve<ISettingService>().DeleteSettingAsync<AbandonedCartEmailsSettings>();


            var scheduleTaskService = EngineContext.Current.Resolve<IScheduleTaskService>();
            var task = await scheduleTaskService.GetTaskByTypeAsync(AbandonedCartEmailsDefaults.TaskType);
            // A missing task is tolerated, so uninstall still completes if the task was already
            // deleted.
            if (task != null)
                await scheduleTaskService.DeleteTaskAsync(task);

            //message template
            var messageTemplateService = EngineContext.Current.Resolve<IMessageTemplateService>();
            // Every template whose name matches a definition is deleted. This includes one that
            // existed before installation and was therefore skipped by AddTemplateIfMissingAsync.
            foreach (var (name, _, _) in AbandonedCartEmailsDefaults.MessageTemplateDefinitions)
            {
                var messageTemplates = await messageTemplateService.GetMessageTemplatesByNameAsync(name);
                foreach (var messageTemplate in messageTemplates)
                    await messageTemplateService.DeleteMessageTemplateAsync(messageTemplate);
            }

            await base.UninstallAsync();
        }

        #endregion

        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            var settingsService = EngineContext.Current.Resolve<ISettingService>();
            // Settings are resolved from the container rather than loaded through the setting
            // service, then written back through that service.
            var settings = EngineContext.Current.Resolve<AbandonedCartEmailsSettings>();
            // The stored version only moves upward. For example, a stored 3 with release 5 becomes
            // 5 and is saved, while a stored 5 or higher is left unchanged and nothing is written.
            if (settings.Version < PluginLog.ReleaseVersion)
            {
                settings.Version = PluginLog.ReleaseVersion;
                await settingsService.SaveSettingAsync(settings);
            }            
            // Locale resources are refreshed on every update, whether or not the version changed.
            await InstallLocaleResources.UpdateAsync();

        }

    }
}
