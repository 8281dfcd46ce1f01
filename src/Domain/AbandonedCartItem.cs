using System;
using Nop.Core;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;

/// <summary>
/// Represents the tracked shopping cart of a customer in a store and the reminders sent for it
/// </summary>
public class AbandonedCartItem : BaseEntity
{
    public int StoreId { get; set; }
    public int RuleSequenceId { get; set; }
    public int CustomerId { get; set; }
    public int ShoppingCartItemId { get; set; }
    public int ProductId { get; set; }
    public int Status { get; set; }
    public int Attempts { get; set; }
    public DateTime AbandonedCartSinceUtc { get; set; }

    public int AbandonedCartStatusId { get; set; }

    /// <summary>
    /// Gets or sets the queued email identifiers of the three reminders (0: not sent)
    /// </summary>
    public int Message1Id { get; set; }
    public int Message2Id { get; set; }
    public int Message3Id { get; set; }

    /// <summary>
    /// Gets or sets the identifier of the order placed after a reminder (0: none)
    /// </summary>
    public int OrderId { get; set; }

    /// <summary>
    /// Gets or sets the date of the customer's last cart activity
    /// </summary>
    public DateTime CreatedOnUtc { get; set; }

    public AbandonedCartStatus AbandonedCartStatus
    {
        get => (AbandonedCartStatus)AbandonedCartStatusId;
        set => AbandonedCartStatusId = (int)value;
    }
}
