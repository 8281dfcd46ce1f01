/*
 * Sends one numbered reminder for a cart under the given settings, and cancels the cart's
 * reminders not yet sent.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Services
{
    public interface IAbandonedCartEmailSender
    {
        Task<int> SendReminderAsync(AbandonedCartItem item, int reminderSlot, AbandonedCartEmailsSettings settings);
        Task<bool> CancelUnsentRemindersAsync(AbandonedCartItem item);
    }
}
