/*
 * States an abandoned cart record can be in.
 */
namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;

public enum AbandonedCartStatus
{
    New = 0,
    Cleared = 1,
    Purchased = 2,
    Sent = 3
}
