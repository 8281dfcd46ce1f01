using System;
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Models
{
    /// <summary>
    /// Represents an Abandoned Cart Item model
    /// </summary>
    public record class AbandonedCartItemModel : BaseNopEntityModel
    {
        #region Properties

        /// <summary>
        /// Gets or sets the customer identifier
        /// </summary>
        public int CustomerId { get; set; }

        /// <summary>
        /// Gets or sets the store identifier
        /// </summary>
        public int StoreId { get; set; }

        /// <summary>
        /// Gets or sets the customer email
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Fields.CustomerEmail")]
        public string CustomerEmail { get; set; }

        /// <summary>
        /// Gets or sets the customer name
        /// </summary>
        public string CustomerFullName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the customer exists
        /// </summary>
        public bool CustomerExists { get; set; }

        /// <summary>
        /// Gets or sets the store name
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Fields.Store")]
        public string Store { get; set; }

        /// <summary>
        /// Gets or sets the abandoned cart item status
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Fields.AbandonedCartStatus")]
        public string AbandonedCartStatus { get; set; }

        /// <summary>
        /// Gets or sets the abandoned cart item status identifier
        /// </summary>
        public int AbandonedCartStatusId { get; set; }

        /// <summary>
        /// Gets or sets the created on date for the item
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Fields.LastActivity")]
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the message identifier for message 1
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Fields.Message1")]
        public int Message1Id { get; set; }

        /// <summary>
        /// Gets or sets the message html for message 1
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Fields.Message1")]
        public string Message1HTML { get; set; }

        /// <summary>
        /// Gets or sets the message identifier for message 2
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Fields.Message2")]
        public int Message2Id { get; set; }

        /// <summary>
        /// Gets or sets the message html for message 2
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Fields.Message2")]
        public string Message2HTML { get; set; }

        /// <summary>
        /// Gets or sets the message identifier for message 3
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Fields.Message3")]
        public int Message3Id { get; set; }

        /// <summary>
        /// Gets or sets the message html for message 3
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Fields.Message3")]
        public string Message3HTML { get; set; }

        /// <summary>
        /// Gets or sets the order identifier
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.AbandonedCartEmails.Fields.Order")]
        public int OrderId { get; set; }

        /// <summary>
        /// Gets or sets the order html
        /// </summary>
        public string OrderHTML { get; set; }

        #endregion
    }
}
