/*
 * Runs the plugin's admin settings page. The GET Configure action checks the ManageCampaigns
 * permission, updates locale resources, ensures the message templates exist and are active, then
 * builds the form from settings for the active store scope. The POST Configure action writes the
 * store-overridable values for that scope and a few values at scope 0 only, clears the settings
 * caches, refreshes registration through _testDataPlugin, and re-renders by calling the GET
 * action. ClearLogFile, GetLogFile and ExtendTrial use the same permission check and redirect back
 * to Configure. _showDebugInfo is read once, at construction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Logger;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Models;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Messages;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Controllers
{
    public class AbandonedCartEmailsSettingsController : BaseAdminController
    {
        private readonly IEmailAccountService _emailAccountService;
        private readonly ILocalizationService _localizationService;
        private readonly IMessageTemplateService _messageTemplateService;
        private readonly INotificationService _notificationService;
        private readonly IPermissionService _permissionService;
        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly TestDataPlugin _testDataPlugin;
        private readonly ZENDATRALogger _zendatraLogger;
        /// <summary>
        /// Copied from the injected settings when the controller is built and used only by
        /// LogDebugAsync, so a debug flag saved by the POST action does not change this instance's
        /// value.
        /// </summary>
        private readonly bool _showDebugInfo;

        public AbandonedCartEmailsSettingsController(
            IEmailAccountService emailAccountService,
            ILocalizationService localizationService,
            IMessageTemplateService messageTemplateService,
            INotificationService notificationService,
            IPermissionService permissionService,
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            IStoreContext storeContext,
            IWebHelper webHelper,
            AbandonedCartEmailsSettings settings,
            TestDataPlugin testDataPlugin,
            ZENDATRALogger zendatraLogger)
        {
            _emailAccountService = emailAccountService;
            _localizationService = localizationService;
            _messageTemplateService = messageTemplateService;
            _notificationService = notificationService;
            _permissionService = permissionService;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _testDataPlugin = testDataPlugin;
            _showDebugInfo = settings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        /// <summary>
        /// Passes encode straight to the notification service; every call in this controller uses
        /// the default of true.
        /// </summary>
        private void ErrorNotification(string message, bool encode = true)
        {
            _notificationService.ErrorNotification(message, encode);
        }

        private void SuccessNotification(string message, bool encode = true)
        {
            _notificationService.SuccessNotification(message, encode);
        }

        /// <summary>
        /// Builds a virtual view path by concatenation, for example "AbandonedCartEmailsSettings"
        /// becomes
        /// "~/Plugins/MelveVo.Plugin.Misc.AbandonedCartEmails/Views/AbandonedCartEmailsSettings.cshtml".
        /// </summary>
        private string GetViewPath(string viewName)
        {
            return "~/Plugins/MelveVo.Plugin.Misc.AbandonedCartEmails/Views/" + viewName + ".cshtml";
        }

        /// <summary>
        /// Nothing is written to a log here: a non-empty message from _testDataPlugin becomes an
        /// error notification, while null or empty produces none.
        /// </summary>
        private async Task LogPluginStart()
        {
            var message = await _testDataPlugin.GetMessageAboutLicenceAsync();

            if (!string.IsNullOrEmpty(message))
                ErrorNotification(message);
        }

        #region Methods

        /// <summary>
        /// The permission check comes first, so an unauthorized user triggers none of the resource
        /// or template writes below; those writes run on every page visit.
        /// </summary>
        public async Task<IActionResult> Configure()
        {
            //check whether the current user has a permission to manage campaigns
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageCampaigns))
                return AccessDeniedView();

            // Also runs after every save, because the POST action ends by calling this method.
            await InstallLocaleResources.UpdateAsync();

            // Runs before the model is prepared, so a template inserted here can already be found
            // by the edit-link lookup in PrepareModelAsync when the names match.
            await InstallMessageTemplatesAsync();

            //prepare model
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            // A scope of 0 loads the shared values; a store id loads that store's values, falling
            // back to shared ones where the store has none.
            var settings = await _settingService.LoadSettingAsync<AbandonedCartEmailsSettings>(storeScope);
            var model = await PrepareModelAsync(settings, storeScope);

            // Called after the model is built; any notification it raises is shown when the view
            // renders in this same response.
            await LogPluginStart();

            return View(GetViewPath("AbandonedCartEmailsSettings"), model);
        }

        /// <summary>
        /// Copies every form field onto settings loaded for the active scope, then saves each one
        /// with its matching override flag.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Configure(ConfigureModel model)
        {
            //check whether the current user has a permission to manage campaigns
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageCampaigns))
                return AccessDeniedView();

            //load settings for a chosen store scope
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var settings = await _settingService.LoadSettingAsync<AbandonedCartEmailsSettings>(storeScope);
            settings.Enabled = model.Enabled;
            settings.EmailAccountId = model.EmailAccountId;
            settings.SendToGuests = model.SendToGuests;
            settings.SendOnlyFirstEmailToGuests = model.SendOnlyFirstEmailToGuests;
            settings.ClearMessageDays = model.ClearMessageDays;
            settings.EnabledEmail1 = model.EnabledEmail1;
            settings.WaitTime1 = model.WaitTime1;
            // The form carries the period as the int Value from the list built in
            // PrepareAvailablePeriodTimesAsync, for example "2" becomes (PeriodTime)2.
            settings.PeriodTime1 = (PeriodTime)model.PeriodTime1;
            settings.EnabledEmail2 = model.EnabledEmail2;
            settings.WaitTime2 = model.WaitTime2;
            settings.PeriodTime2 = (PeriodTime)model.PeriodTime2;
            settings.EnabledEmail3 = model.EnabledEmail3;
            settings.WaitTime3 = model.WaitTime3;
            settings.PeriodTime3 = (PeriodTime)model.PeriodTime3;

            /* We do not clear cache after each setting update.
             * This behavior can increase performance because cached settings will not be cleared 
             * and loaded from database after each update */
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Enabled, model.Enabled_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EmailAccountId, model.EmailAccountId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SendToGuests, model.SendToGuests_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.SendOnlyFirstEmailToGuests, model.SendOnlyFirstEmailToGuests_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ClearMessageDays, model.ClearMessageDays_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EnabledEmail1, model.EnabledEmail1_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WaitTime1, model.WaitTime1_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PeriodTime1, model.PeriodTime1_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EnabledEmail2, model.EnabledEmail2_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WaitTime2, model.WaitTime2_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PeriodTime2, model.PeriodTime2_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.EnabledEmail3, model.EnabledEmail3_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.WaitTime3, model.WaitTime3_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.PeriodTime3, model.PeriodTime3_OverrideForStore, storeScope, false);
            // Debug flag, serial number and version are kept only at scope 0, so they are reloaded
            // and saved there whatever store is chosen.
            settings = await _settingService.LoadSettingAsync<AbandonedCartEmailsSettings>(0);
            settings.showDebugInfo = model.showDebugInfo;
            settings.SerialNumber = model.SerialNumber;
            // Version is never taken from the form; each save stamps PluginLog.ReleaseVersion.
            settings.Version = PluginLog.ReleaseVersion;
            await _settingService.SaveSettingAsync(settings, x => x.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.SerialNumber, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.Version, 0, false);

            //now clear settings cache
            await _settingService.ClearCacheAsync();
            // Every save above passed false for cache clearing, so both the settings cache and the
            // all-settings dictionary entry are dropped here, making the next read come from the
            // database.
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // Runs only after the saves and cache clearing, so any settings it reads reflect the
            // values just written.
            await _testDataPlugin.RefreshRegisterAsync();

            SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));

            // Returns the GET result directly instead of redirecting, so the success notification
            // and the reloaded model appear in this response. The permission check, resource
            // update and template install run again.
            return await Configure();
        }

        /// <summary>
        /// Clears the log synchronously and goes back to the settings page, with no notification
        /// either way.
        /// </summary>
        public async Task<IActionResult> ClearLogFile()
        {
            //check whether the current user has a permission to manage campaigns
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageCampaigns))
                return AccessDeniedView();

            _zendatraLogger.ClearLogFile();

            // A redirect makes the browser issue a GET, so the parameterless Configure action
            // handles it.
            return RedirectToAction(nameof(Configure), "AbandonedCartEmailsSettings", new { area = "Admin" });
        }

        public async Task<IActionResult> GetLogFile()
        {
            //check whether the current user has a permission to manage campaigns
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageCampaigns))
                return AccessDeniedView();

            // A null result means there is nothing to send; the user is sent back to the settings
            // page instead.
            var content = await _zendatraLogger.ReadAllBytesAsync();
            if (content != null)
                return File(content, "text/plain", Path.GetFileName(_zendatraLogger.GetLogFilePath()));

            return RedirectToAction(nameof(Configure), "AbandonedCartEmailsSettings", new { area = "Admin" });
        }

        /// <summary>
        /// Asks _testDataPlugin to renew the trial. Success shows a localized notification. Failure
        /// logs debug text, only when _showDebugInfo is set, and shows each reported error.
        /// </summary>
        public async Task<IActionResult> ExtendTrial()
        {
            //check whether the current user has a permission to manage campaigns
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageCampaigns))
                return AccessDeniedView();

            if (await _testDataPlugin.RenewTrialPeriodAsync())
            {
                SuccessNotification(await _localizationService.GetResourceAsync("ZENDATRAAdminPanel.Sttings.TrialPeriodSuccess"));
            }
            else
            {
                // Debug output is written before the errors are shown, and only when the debug
                // flag was set at construction.
                await LogDebugAsync(_testDataPlugin.GetDebug());
                if (_testDataPlugin.HasErrors())
                    foreach (var error in _testDataPlugin.GetErrors())
                    {
                        ErrorNotification(error);
                    }
            }

            return RedirectToAction(nameof(Configure), "AbandonedCartEmailsSettings", new { area = "Admin" });
        }

        #endregion

        #region Helper methods
        /// <summary>
        /// Uses the first template with the given name. For id 7 the result is the store location
        /// followed by "Admin/MessageTemplate/Edit/7". An empty string means no template exists, so
        /// the view gets no link.
        /// </summary>
        private async Task<string> GetEditTemplateUrlAsync(string templateName)
        {
            var template = (await _messageTemplateService.GetMessageTemplatesByNameAsync(templateName)).FirstOrDefault();

            return template != null ? $"{_webHelper.GetStoreLocation()}Admin/MessageTemplate/Edit/{template.Id}" : string.Empty;
        }

        /// <summary>
        /// Maps settings to the form. Each override flag is true only when storeScope &gt; 0 and a
        /// store-specific value exists; at scope 0 the &amp;&amp; short-circuits, so no existence
        /// lookups run and every flag is false.
        /// </summary>
        private async Task<ConfigureModel> PrepareModelAsync(AbandonedCartEmailsSettings settings, int storeScope)
        {
            var model = new ConfigureModel
            {
                ActiveStoreScopeConfiguration = storeScope,
                Enabled = settings.Enabled,
                EmailAccountId = settings.EmailAccountId,
                SendToGuests = settings.SendToGuests,
                SendOnlyFirstEmailToGuests = settings.SendOnlyFirstEmailToGuests,
                ClearMessageDays = settings.ClearMessageDays,
                EnabledEmail1 = settings.EnabledEmail1,
                WaitTime1 = settings.WaitTime1,
                PeriodTime1 = (int)settings.PeriodTime1,
                EnabledEmail2 = settings.EnabledEmail2,
                WaitTime2 = settings.WaitTime2,
                PeriodTime2 = (int)settings.PeriodTime2,
                EnabledEmail3 = settings.EnabledEmail3,
                WaitTime3 = settings.WaitTime3,
                PeriodTime3 = (int)settings.PeriodTime3,
                showDebugInfo = settings.showDebugInfo,
                SerialNumber = settings.SerialNumber,
                Enabled_OverrideForStore = storeScope > 0 && await _settingService.SettingExistsAsync(settings, x => x.Enabled, storeScope),
                EmailAccountId_OverrideForStore = storeScope > 0 && await _settingService.SettingExistsAsync(settings, x => x.EmailAccountId, storeScope),
                SendToGuests_OverrideForStore = storeScope > 0 && await _settingService.SettingExistsAsync(settings, x => x.SendToGuests, storeScope),
                SendOnlyFirstEmailToGuests_OverrideForStore = storeScope > 0 && await _settingService.SettingExistsAsync(settings, x => x.SendOnlyFirstEmailToGuests, storeScope),
                ClearMessageDays_OverrideForStore = storeScope > 0 && await _settingService.SettingExistsAsync(settings, x => x.ClearMessageDays, storeScope),
                EnabledEmail1_OverrideForStore = storeScope > 0 && await _settingService.SettingExistsAsync(settings, x => x.EnabledEmail1, storeScope),
                WaitTime1_OverrideForStore = storeScope > 0 && await _settingService.SettingExistsAsync(settings, x => x.WaitTime1, storeScope),
                PeriodTime1_OverrideForStore = storeScope > 0 && await _settingService.SettingExistsAsync(settings, x => x.PeriodTime1, storeScope),
                EnabledEmail2_OverrideForStore = storeScope > 0 && await _settingService.SettingExistsAsync(settings, x => x.EnabledEmail2, storeScope),
                WaitTime2_OverrideForStore = storeScope > 0 && await _settingService.SettingExistsAsync(settings, x => x.WaitTime2, storeScope),
                PeriodTime2_OverrideForStore = storeScope > 0 && await _settingService.SettingExistsAsync(settings, x => x.PeriodTime2, storeScope),
                EnabledEmail3_OverrideForStore = storeScope > 0 && await _settingService.SettingExistsAsync(settings, x => x.EnabledEmail3, storeScope),
                WaitTime3_OverrideForStore = storeScope > 0 && await _settingService.SettingExistsAsync(settings, x => x.WaitTime3, storeScope),
                PeriodTime3_OverrideForStore = storeScope > 0 && await _settingService.SettingExistsAsync(settings, x => x.PeriodTime3, storeScope)
            };

            // Runs after EmailAccountId is set on the model, because the email list marks its
            // selected item from that value.
            await PrepareAvailableEmailAccountsAsync(model);
            await PrepareAvailablePeriodTimesAsync(model);

            model.EditTemplateUrl1 = await GetEditTemplateUrlAsync(AbandonedCartEmailsDefaults.MessageTemplateName1);
            model.EditTemplateUrl2 = await GetEditTemplateUrlAsync(AbandonedCartEmailsDefaults.MessageTemplateName2);
            model.EditTemplateUrl3 = await GetEditTemplateUrlAsync(AbandonedCartEmailsDefaults.MessageTemplateName3);
            // Licence status, store URL and trial end come from _testDataPlugin, not from the
            // saved settings.
            model.LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
            model.StoreUrl = await _testDataPlugin.GetStoreUrlAsync();
            model.TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd();

            return model;
        }
        #endregion

        #region Utilities

        /// <summary>
        /// Writes to the plugin log only when the debug flag was on at construction; otherwise the
        /// message is dropped.
        /// </summary>
        private async Task LogDebugAsync(string message)
        {
            if (_showDebugInfo)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// For each template definition, inserts the template if no template has that name,
        /// otherwise re-activates every inactive template with that name. Existing subjects and
        /// bodies are never overwritten. New templates use the first email account, or id 0 when
        /// there is none.
        /// </summary>
        private async Task InstallMessageTemplatesAsync()
        {
            var emailAccount = (await _emailAccountService.GetAllEmailAccountsAsync()).FirstOrDefault();

            foreach (var (name, subject, body) in AbandonedCartEmailsDefaults.MessageTemplateDefinitions)
            {
                var messageTemplates = await _messageTemplateService.GetMessageTemplatesByNameAsync(name);
                if (!messageTemplates.Any())
                {
                    await _messageTemplateService.InsertMessageTemplateAsync(new MessageTemplate
                    {
                        Name = name,
                        Subject = subject,
                        Body = body,
                        IsActive = true,
                        EmailAccountId = emailAccount?.Id ?? 0
                    });
                    // Skips the re-activation loop, since the template just inserted is already
                    // active.
                    continue;
                }

                // When several templates share a name, all inactive ones are switched on, not only
                // the first.
                foreach (var messageTemplate in messageTemplates.Where(t => !t.IsActive))
                {
                    messageTemplate.IsActive = true;
                    await _messageTemplateService.UpdateMessageTemplateAsync(messageTemplate);
                }
            }
        }

        /// <summary>
        /// Lists every email account as "DisplayName (Email)" with its id as the value. If
        /// EmailAccountId matches no account, no item is marked selected.
        /// </summary>
        private async Task PrepareAvailableEmailAccountsAsync(ConfigureModel model)
        {
            var emailAccounts = await _emailAccountService.GetAllEmailAccountsAsync();

            model.AvailableEmailAccounts = emailAccounts.Select(x => new SelectListItem
            {
                Text = $"{x.DisplayName} ({x.Email})",
                Value = x.Id.ToString(),
                Selected = model.EmailAccountId == x.Id
            })
            .ToList();
        }

        /// <summary>
        /// Adds one item per PeriodTime value, with localized text and the numeric value as a
        /// string, which is what the POST action casts back to PeriodTime.
        /// </summary>
        private async Task PrepareAvailablePeriodTimesAsync(ConfigureModel model)
        {
            //prepare select list items
            model.AvailablePeriodTimes = new List<SelectListItem>();
            foreach (PeriodTime item in Enum.GetValues(typeof(PeriodTime)))
                model.AvailablePeriodTimes.Add(new SelectListItem
                {
                    Text = await _localizationService.GetLocalizedEnumAsync(item),
                    Value = ((int)item).ToString(),
                });
        }

        #endregion
    }
}
