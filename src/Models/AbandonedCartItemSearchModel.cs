using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Models
{
    /// <summary>
    /// Represents an Abandoned Cart Item search model
    /// </summary>
    public record class AbandonedCartItemSearchModel : BaseSearchModel
    {
        #region Ctor

        public AbandonedCartItemSearchModel()
        {
            AbandonedCartStatusTypes = new List<SelectListItem>();
            AvailableStores = new List<SelectListItem>();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the abandoned cart item status type identifier
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Fields.AbandonedCartStatusType")]
        public int AbandonedCartStatusTypeId { get; set; }

        /// <summary>
        /// Gets or sets the available abandoned cart item status types
        /// </summary>
        public IList<SelectListItem> AbandonedCartStatusTypes { get; set; }

        /// <summary>
        /// Gets or sets the store identifier
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.List.SearchStore")]
        public int SearchStoreId { get; set; }

        /// <summary>
        /// Gets or sets the available stores
        /// </summary>
        public IList<SelectListItem> AvailableStores { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to hide the stores list
        /// </summary>
        public bool HideStoresList { get; set; }

        #endregion
    }
}
