/*
 * Holds one page of abandoned cart item models, with paging from its base.
 */
using System.ComponentModel.DataAnnotations;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Models
{
    public record class AbandonedCartItemListModel : BasePagedListModel<AbandonedCartItemModel>
    {
    }
}
