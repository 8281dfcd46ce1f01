/*
 * A record that carries the plugin's settings between the admin configuration form and its
 * controller. Most settings are paired with an _OverrideForStore flag for the active store scope.
 * There are general options, then three numbered email steps that each have an enabled flag, a
 * wait time, a period and a template link. Two select lists supply dropdown options, and license
 * fields come last.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Models;

/// <summary>
/// Represents a configuration model
/// </summary>
public record ConfigureModel : BaseNopModel, ISettingsModel
{
    #region Ctor

    /// <summary>
    /// Both lists start empty rather than null, so a view can enumerate them even if nothing fills
    /// them. ClearMessageDays starts at 60 and is kept unless a loaded value overwrites it.
    /// </summary>
    public ConfigureModel()
    {
        AvailableEmailAccounts = new List<SelectListItem>();
        AvailablePeriodTimes = new List<SelectListItem>();

        ClearMessageDays = 60;
    }

    #endregion

    #region Properties

    /// <summary>
    /// This is required by ISettingsModel and names the store scope that the _OverrideForStore
    /// flags below refer to.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Configuration.Enabled")]
    public bool Enabled { get; set; }
    /// <summary>
    /// Each _OverrideForStore flag records whether the value before it is stored for the selected
    /// store rather than inherited.
    /// </summary>
    public bool Enabled_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Configuration.EmailAccountId")]
    public int EmailAccountId { get; set; }
    public bool EmailAccountId_OverrideForStore { get; set; }
    /// <summary>
    /// These are the dropdown options for EmailAccountId. The constructor leaves the list empty, so
    /// something else must fill it.
    /// </summary>
    public IList<SelectListItem> AvailableEmailAccounts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Configuration.SendToGuests")]
    public bool SendToGuests { get; set; }
    public bool SendToGuests_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Configuration.SendOnlyFirstEmailToGuests")]
    public bool SendOnlyFirstEmailToGuests { get; set; }
    public bool SendOnlyFirstEmailToGuests_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Configuration.ClearMessageDays")]
    public int ClearMessageDays { get; set; }
    public bool ClearMessageDays_OverrideForStore { get; set; }


    /// <summary>
    /// The blocks for emails 1, 2 and 3 have the same shape, so adding or changing a step means
    /// editing all of them in step.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Configuration.EnabledEmail1")]
    public bool EnabledEmail1 { get; set; }
    public bool EnabledEmail1_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Configuration.WaitTime1")]
    public int WaitTime1 { get; set; }
    public bool WaitTime1_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Configuration.PeriodTime1")]
    public int PeriodTime1 { get; set; }
    public bool PeriodTime1_OverrideForStore { get; set; }

    /// <summary>
    /// This property has no override flag and no display name, so it is not handled as a per-store
    /// setting.
    /// </summary>
    public string EditTemplateUrl1 { get; set; }


    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Configuration.EnabledEmail2")]
    public bool EnabledEmail2 { get; set; }
    public bool EnabledEmail2_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Configuration.WaitTime2")]
    public int WaitTime2 { get; set; }
    public bool WaitTime2_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Configuration.PeriodTime2")]
    public int PeriodTime2 { get; set; }
    public bool PeriodTime2_OverrideForStore { get; set; }

    public string EditTemplateUrl2 { get; set; }



    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Configuration.EnabledEmail3")]
    public bool EnabledEmail3 { get; set; }
    public bool EnabledEmail3_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Configuration.WaitTime3")]
    public int WaitTime3 { get; set; }
    public bool WaitTime3_OverrideForStore { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Configuration.PeriodTime3")]
    public int PeriodTime3 { get; set; }
    public bool PeriodTime3_OverrideForStore { get; set; }

    public string EditTemplateUrl3 { get; set; }

    /// <summary>
    /// A single list serves PeriodTime1, PeriodTime2 and PeriodTime3 rather than one list per step.
    /// </summary>
    public IList<SelectListItem> AvailablePeriodTimes { get; set; }

    /// <summary>
    /// Unlike the settings above, this flag has no _OverrideForStore partner.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Configuration.showDebugInfo")]
    public bool showDebugInfo { get; set; }

    #endregion

    /// <summary>
    /// These license fields sit outside the Properties region and have no per-store override flags.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Configuration.SerialNumber")]
    public string SerialNumber { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Configuration.StoreUrl")]
    public string StoreUrl { get; set; }
    public LicenseStatus LicenseStatus { get; set; }
    /// <summary>
    /// The trial end is held as a string, not as a date type.
    /// </summary>
    public string TrialPeriodEnd { get; set; }
}
