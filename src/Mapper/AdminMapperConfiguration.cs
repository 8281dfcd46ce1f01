/*
 * Registers AutoMapper maps in both directions between the plugin's settings and its admin
 * configuration model, and one way from abandoned cart records to their admin list model. Members
 * marked Ignore get no value from mapping, so they keep their default unless the caller sets them
 * afterwards.
 */
using AutoMapper;
using Nop.Core.Infrastructure.Mapper;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Models;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Mapper;

/// <summary>
/// Represents AutoMapper configuration for nopCommerce administration area
/// </summary>
public class AdminMapperConfiguration : Profile, IOrderedMapperProfile
{
    #region Ctor

    /// <summary>
    /// AutoMapper runs this constructor when the profile is added to its configuration, so every
    /// map must be declared here.
    /// </summary>
    public AdminMapperConfiguration()
    {
        // Members with a matching name copy across. The store-scope override flags, option lists,
        // template URLs, license and store fields are ignored, so after mapping they are false or
        // null. A new model property with no same-named settings property must be mapped or
        // ignored here, or AutoMapper's configuration validation reports it as unmapped.
        CreateMap<AbandonedCartEmailsSettings, ConfigureModel>()
        .ForMember(model => model.ActiveStoreScopeConfiguration, options => options.Ignore())
        .ForMember(model => model.AvailableEmailAccounts, options => options.Ignore())
        .ForMember(model => model.AvailablePeriodTimes, options => options.Ignore())
        .ForMember(model => model.EditTemplateUrl1, options => options.Ignore())
        .ForMember(model => model.EditTemplateUrl2, options => options.Ignore())
        .ForMember(model => model.EditTemplateUrl3, options => options.Ignore())
        .ForMember(model => model.LicenseStatus, options => options.Ignore())
        .ForMember(model => model.StoreUrl, options => options.Ignore())
        .ForMember(model => model.TrialPeriodEnd, options => options.Ignore())
        .ForMember(model => model.Enabled_OverrideForStore, options => options.Ignore())
        .ForMember(model => model.EmailAccountId_OverrideForStore, options => options.Ignore())
        .ForMember(model => model.SendToGuests_OverrideForStore, options => options.Ignore())
        .ForMember(model => model.ClearMessageDays_OverrideForStore, options => options.Ignore())
        .ForMember(model => model.EnabledEmail1_OverrideForStore, options => options.Ignore())
        .ForMember(model => model.WaitTime1_OverrideForStore, options => options.Ignore())
        .ForMember(model => model.PeriodTime1_OverrideForStore, options => options.Ignore())
        .ForMember(model => model.EnabledEmail2_OverrideForStore, options => options.Ignore())
        .ForMember(model => model.WaitTime2_OverrideForStore, options => options.Ignore())
        .ForMember(model => model.PeriodTime2_OverrideForStore, options => options.Ignore())
        .ForMember(model => model.EnabledEmail3_OverrideForStore, options => options.Ignore())
        .ForMember(model => model.WaitTime3_OverrideForStore, options => options.Ignore())
        .ForMember(model => model.PeriodTime3_OverrideForStore, options => options.Ignore());

        // Version is ignored, so mapping onto an existing settings instance keeps its current
        // Version. Model-only members such as the override flags need no Ignore here, because this
        // map only checks the settings' members.
        CreateMap<ConfigureModel, AbandonedCartEmailsSettings>()
        .ForMember(entity => entity.Version, options => options.Ignore());

        // The email, store, status, date and HTML members are ignored, so each stays null or
        // default after mapping.
        CreateMap<AbandonedCartItem, AbandonedCartItemModel>()
        .ForMember(model => model.CustomerEmail, options => options.Ignore())
        .ForMember(model => model.Store, options => options.Ignore())
        .ForMember(model => model.AbandonedCartStatus, options => options.Ignore())
        .ForMember(model => model.CreatedOn, options => options.Ignore())
        .ForMember(model => model.Message1HTML, options => options.Ignore())
        .ForMember(model => model.Message2HTML, options => options.Ignore())
        .ForMember(model => model.Message3HTML, options => options.Ignore())
        .ForMember(model => model.OrderHTML, options => options.Ignore());
    }

    #endregion

    #region Properties

    /// <summary>
    /// Order of this mapper implementation
    /// </summary>
    public int Order => 0;

    #endregion
}
