/*
 * Sends up to three timed reminder emails for each tracked abandoned cart in every store, and
 * stops tracking carts that were emptied, bought or left too long. ExecuteAsync loads settings per
 * store and runs the three reminder slots in order, each through HandleReminderEmailSlotAsync,
 * then the two cleanup passes. For each candidate, a slot queues an email, claims the slot on the
 * tracking row, and then checks for a recent order so that a reminder queued just after a purchase
 * can be taken back. All passes work through IAbandonedCartItemService and
 * IAbandonedCartEmailSender. The run start time and the debug flag are held for the whole run.
 */
using Nop.Services.Customers;
using Nop.Services.Orders;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Logger;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Stores;
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Services;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails
{
    /// <summary>
    /// Task runs at a regular interval and sends out an abandoned cart reminder if a cart has been abandoned.
    /// </summary>
    public class AbandonedCartEmailsTask : IScheduleTask
    {
        #region Fields

        private readonly IPluginService _pluginService;
        private readonly IStoreService _storeService;
        private readonly ISettingService _settingService;
        private readonly ICustomerService _customerService;
        private readonly IOrderService _orderService;
        private readonly IQueuedEmailService _queuedEmailService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IAbandonedCartItemService _abandonedCartItemService;
        private readonly IAbandonedCartEmailSender _emailSender;
        private readonly ILogger _logger;
        private readonly ZENDATRALogger _zendatraLogger;
        /// <summary>
        /// Set once at the start of ExecuteAsync from the store-independent settings, so one value
        /// controls debug output for every store in that run.
        /// </summary>
        private bool _showDebugInfo;

        #endregion

        #region Ctor

        public AbandonedCartEmailsTask(IPluginService pluginService,
                                       IStoreService storeService,
                                       ISettingService settingService,
                                       ICustomerService customerService,
                                       IOrderService orderService,
                                       IQueuedEmailService queuedEmailService,
                                       IShoppingCartService shoppingCartService,
                                       IAbandonedCartItemService abandonedCartItemService,
                                       IAbandonedCartEmailSender emailSender,
                                       ILogger logger,
                                       ZENDATRALogger zendatraLogger)
        {
            _pluginService = pluginService;
            _storeService = storeService;
            _settingService = settingService;
            _customerService = customerService;
            _orderService = orderService;
            _queuedEmailService = queuedEmailService;
            _shoppingCartService = shoppingCartService;
            _abandonedCartItemService = abandonedCartItemService;
            _emailSender = emailSender;
            _logger = logger;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Writes to the plugin log only when debug info is on and the ZENDATRALogger was supplied,
        /// so every debug call elsewhere costs nothing when output is off.
        /// </summary>
        private async Task LogDebugAsync(string message)
        {
            if (!_showDebugInfo || _zendatraLogger == null)
                return;

            await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Subtracts the wait from the current UTC time. For example, time 2 with Hours at 10:00
        /// UTC gives 08:00 UTC. An unknown period falls through to the current time, so the wait is
        /// treated as zero.
        /// </summary>
        private static DateTime GetUtcCutoff(int time, PeriodTime period)
        {
            var now = DateTime.UtcNow;

            return period switch
            {
                PeriodTime.Minutes => now.AddMinutes(-time),
                PeriodTime.Hours => now.AddHours(-time),
                PeriodTime.Days => now.AddDays(-time),
                _ => now
            };
        }

        /// <summary>
        /// Returns 0 both when the customer no longer exists and when the shopping cart (not the
        /// wishlist) is empty for that store, so callers treat a deleted customer like an emptied
        /// cart.
        /// </summary>
        private async Task<int> GetCustomerCartCountAsync(int customerId, int storeId)
        {
            var customer = await _customerService.GetCustomerByIdAsync(customerId);
            if (customer == null)
                return 0;

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, storeId);
            return cart.Count;
        }

        /// <summary>
        /// Removes a queued reminder only if it still exists and has not been sent. It returns true
        /// only when a row was actually deleted, so callers can tell whether the email is truly
        /// gone.
        /// </summary>
        private async Task<bool> ReminderSafetyNetAsync(int queuedEmailId)
        {
            if (queuedEmailId <= 0)
                return false;

            var queuedEmail = await _queuedEmailService.GetQueuedEmailByIdAsync(queuedEmailId);

            // An email already sent cannot be recalled, so it is left in place and reported as not
            // removed.
            if (queuedEmail == null || queuedEmail.SentOnUtc != null)
                return false;

            await _queuedEmailService.DeleteQueuedEmailAsync(queuedEmail);
            return true;
        }

        #endregion

        #region HandlingCheckout

        /// <summary>
        /// Handles one reminder slot for one store. It takes up to MaxEmailsPerRun candidates,
        /// drops carts that are empty or that belong to guests without an email, queues and claims
        /// the reminder, and then checks for a purchase. runStartUtc is shared by all slots and
        /// stores in one run, so they all use the same order lookback baseline.
        /// </summary>
        private async Task HandleReminderEmailSlotAsync(
            int slot, // 1, 2, 3
            bool enabledFlag,
            int waitTime,
            PeriodTime period,
            int storeId,
            AbandonedCartEmailsSettings settings,
            DateTime runStartUtc)
        {
            // 3 emails per abandoned cart: Message 1, Message 2, Message 3
            // This just picks candidates eligible for the requested slot.

            if (!enabledFlag)
                return;

            // A zero or negative wait would give a cutoff at or after now, so the slot is skipped
            // instead of being sent at once.
            if (waitTime <= 0)
                return;

            var waitTimeDate = GetUtcCutoff(waitTime, period);

            var items = await _abandonedCartItemService.GetCandidatesForReminderAsync(
                slot,
                waitTimeDate,
                storeId,
                AbandonedCartEmailsDefaults.MaxEmailsPerRun);

            if (items == null || !items.Any())
                return;

            // The cutoff is formatted with the universal sortable pattern, for example 2024-01-01
            // 08:00:00Z, which keeps the log unambiguous about UTC.
            await LogDebugAsync($"Slot {slot}: Found {items.Count} candidate(s). store={storeId}, cutoff={waitTimeDate:u}");

            foreach (var item in items)
            {
                // If the customer emptied the cart after abandonment, stop the follow-ups.
                var cartCount = await GetCustomerCartCountAsync(item.CustomerId, item.StoreId);

                if (cartCount == 0)
                {
                    // Cancel Message 1/2/3 queued emails
                    await _emailSender.CancelUnsentRemindersAsync(item);

                    // Remove the tracked abandoned cart item so we don't keep reminding forever
                    await _abandonedCartItemService.DeleteAsync(item);

                    await LogDebugAsync($"Slot {slot}: Cart empty; canceling item={item.Id}");

                    continue;
                }

                var customer = await _customerService.GetCustomerByIdAsync(item.CustomerId);

                // A missing customer counts as not a guest and goes straight to sending; only
                // guests are checked for a usable address here.
                bool isGuest = customer != null && await _customerService.IsGuestAsync(customer, true);

                if (isGuest)
                {
                    var address = await _customerService.GetCustomerBillingAddressAsync(customer);

                    // A guest qualifies if either the account email or the billing address email
                    // is present. Both must be empty before tracking stops.
                    if (string.IsNullOrEmpty(customer.Email) && string.IsNullOrEmpty(address?.Email))
                    {

                        // Cancel Message 1/2/3 queued emails
                        await _emailSender.CancelUnsentRemindersAsync(item);

                        // Remove the tracked abandoned cart item so we don't keep reminding forever
                        await _abandonedCartItemService.DeleteAsync(item);

                        await LogDebugAsync($"Slot {slot}: No email address; canceled reminders and removed item={item.Id}");

                        continue;
                    }
                }

                // A result of zero or less means nothing was queued. The item stays tracked
                // without a claim, so a later run can pick it up again for this slot.
                var queuedId = await _emailSender.SendReminderAsync(item, slot, settings);
                if (queuedId <= 0)
                {
                    await LogDebugAsync($"Slot {slot}: Queue attempt FAILED for item={item.Id}");
                    continue;
                }

                // Mark this slot as sent for the item; only one run can claim it.
                var claimed = await _abandonedCartItemService.TryMarkReminderSentAsync(item.Id, slot, queuedId);

                // When the claim fails, the code logs and moves on without touching the tracking
                // row, which belongs to the run that won the claim.
                if (!claimed)
                {
                    // Safety net: if another run beat us, remove the queued email we just inserted
                    var removed = await ReminderSafetyNetAsync(queuedId);

                    await LogDebugAsync($"Slot {slot}: Claim FAILED for item={item.Id} queuedId={queuedId} safetyNetRemoved={removed}");
                    continue;
                }

                await LogDebugAsync($"Slot {slot}: Claim SUCCESS queuedId={queuedId} for item={item.Id}");

                // Purchase check: look for an order of this customer placed since the cart was tracked,
                // but not earlier than 15 minutes before this run started.
                var baselineUtc = runStartUtc.AddMinutes(-AbandonedCartEmailsDefaults.OrderLookbackMinutes);
                // The later of the two times is used, so an order placed before the cart was
                // tracked never counts as a purchase. For example, with a run at 12:00 and a 15
                // minute lookback the baseline is 11:45, and a cart tracked at 11:50 moves it to
                // 11:50.
                if (item.CreatedOnUtc > baselineUtc)
                    baselineUtc = item.CreatedOnUtc;

                // Only existence matters, so a single result from page 0 is enough; the first
                // order returned is the one recorded for sales attribution.
                var purchasedOrder = (await _orderService.SearchOrdersAsync(
                    storeId: item.StoreId,
                    vendorId: 0,
                    customerId: item.CustomerId,
                    productId: 0,
                    affiliateId: 0,
                    warehouseId: 0,
                    billingCountryId: 0,
                    paymentMethodSystemName: null,
                    createdFromUtc: baselineUtc,
                    createdToUtc: null,
                    osIds: null,
                    psIds: null,
                    ssIds: null,
                    billingPhone: null,
                    billingEmail: null,
                    billingLastName: "",
                    orderNotes: null,
                    pageIndex: 0,
                    pageSize: 1,
                    getOnlyTotalCount: false)).FirstOrDefault();

                // The purchase check comes after the claim, so a reminder queued just as the
                // customer ordered can still be withdrawn before it goes out.
                if (purchasedOrder != null)
                {
                    // The customer has ordered: take back the reminder just queued if it is still unsent
                    var queuedRemoved = await ReminderSafetyNetAsync(queuedId);

                    // The row is reloaded to read it as stored after the claim, not as the copy
                    // taken before it. An OrderId that is already non-zero means another run has
                    // converted the item.
                    var reloaded = await _abandonedCartItemService.GetByIdAsync(item.Id);
                    if (reloaded != null && reloaded.OrderId == 0)
                    {
                        // The slot's message id is cleared only when the queued email was really
                        // deleted, so the row never points at a removed email while still keeping
                        // the id of one that was already sent.
                        if (queuedRemoved)
                        {
                            if (slot == 1) reloaded.Message1Id = 0;
                            if (slot == 2) reloaded.Message2Id = 0;
                            if (slot == 3) reloaded.Message3Id = 0;
                        }

                        // The remaining reminders for the other slots are cancelled. Only when
                        // this reports success is the row marked Purchased with the order id.
                        // Otherwise it is deleted.
                        var canceled = await _emailSender.CancelUnsentRemindersAsync(reloaded);

                        if (canceled)
                        {
                            // Keep the cart tracking row, but store the purchased order id for sales attribution.
                            reloaded.OrderId = purchasedOrder.Id;
                            reloaded.AbandonedCartStatus = AbandonedCartStatus.Purchased;

                            await _abandonedCartItemService.UpdateAsync(reloaded);

                            await LogDebugAsync($"Slot {slot}: Converted/canceled reminders for item={reloaded.Id} orderId={purchasedOrder.Id} queuedId={queuedId} safetyNetRemoved={queuedRemoved}");
                        }
                        else
                        {
                            // Cancel failed. Remove the tracked abandoned cart item
                            // so we don't keep trying to cancel forever.
                            await _abandonedCartItemService.DeleteAsync(reloaded);

                            await LogDebugAsync($"Slot {slot}: Converted but FAILED to cancel reminders; deleted abandoned cart item item={reloaded.Id} orderId={purchasedOrder.Id} queuedId={queuedId}");
                        }
                    }
                    else
                    {
                        await LogDebugAsync($"Slot {slot}: Purchase detected after queuedId={queuedId} safetyNetRemoved={queuedRemoved} orderId={purchasedOrder.Id}; item missing or already converted");
                    }
                }
            }
        }

        /// <summary>
        /// Goes over every open tracked item in the store and drops those whose cart is now empty.
        /// This runs even when the plugin is disabled for the store, so stale queued reminders are
        /// still cancelled.
        /// </summary>
        private async Task CleanupEmptyCartsAsync(int storeId)
        {
            var openItems = await _abandonedCartItemService.GetOpenItemsAsync(storeId);

            foreach (var item in openItems)
            {
                var cartCount = await GetCustomerCartCountAsync(item.CustomerId, item.StoreId);
                if (cartCount != 0)
                    continue;

                // Cancel Message 1/2/3 queued emails and stop tracking the emptied cart
                await _emailSender.CancelUnsentRemindersAsync(item);

                await _abandonedCartItemService.DeleteAsync(item);

                await LogDebugAsync($"Cleanup: Cart empty; canceled reminders and removed item={item.Id}");
            }
        }

        /// <summary>
        /// Removes items older than the configured number of days that never converted. A value of
        /// zero or less turns this cleanup off.
        /// </summary>
        private async Task CleanupOldNonConvertedAsync(int storeId, int clearMessageDays)
        {
            if (clearMessageDays <= 0)
                return;

            var cutoffUtc = DateTime.UtcNow.AddDays(-clearMessageDays);

            var olderNonConverted = await _abandonedCartItemService.GetOldNonConvertedAsync(cutoffUtc, storeId);
            if (olderNonConverted == null || !olderNonConverted.Any())
                return;

            // Every item's unsent reminders are cancelled first, so no queued email is left behind
            // once its tracking row is gone.
            foreach (var item in olderNonConverted)
            {
                // Also cancel any queued email rows tied to Message 1/2/3 for this cart
                await _emailSender.CancelUnsentRemindersAsync(item);
            }

            // All the expired items are deleted in one call after the loop, rather than one by
            // one.
            await _abandonedCartItemService.DeleteAsync(olderNonConverted);

            await LogDebugAsync($"Cleanup: Removed {olderNonConverted.Count} old non-converted abandoned cart item(s), older than {clearMessageDays} day(s), for store={storeId}");
        }

        #endregion

        #region Methods

        /// <summary>
        /// Executes the schedule task.
        /// </summary>
        /// <returns></returns>
        public async Task ExecuteAsync()
        {
            // Make sure plugin is installed
            var pluginDescriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName);
            // The task exits quietly when the plugin is not found or not installed, so a leftover
            // schedule entry does nothing.
            if (pluginDescriptor == null || !pluginDescriptor.Installed)
                return;

            var baseSettings = await _settingService.LoadSettingAsync<AbandonedCartEmailsSettings>();
            _showDebugInfo = baseSettings.showDebugInfo;

            // Taken once before any store is processed, so the order lookback in every slot and
            // store is measured from the same moment.
            var runStartUtc = DateTime.UtcNow;

            // Because the try wraps the whole store loop, an exception in one store ends the run
            // for every store after it. The exception is logged rather than rethrown.
            try
            {
                // Loop through all stores (multi-store support)
                var stores = await _storeService.GetAllStoresAsync();
                foreach (var store in stores)
                {
                    // Settings are loaded again for each store, so per-store overrides decide
                    // whether the plugin is enabled, which slots run, the waits and the cleanup
                    // age.
                    var settings = await _settingService.LoadSettingAsync<AbandonedCartEmailsSettings>(storeId: store.Id);

                    if (!settings.Enabled)
                    {
                        await LogDebugAsync($"Task: ACE disabled for store={store.Id}");
                    }
                    else
                    {
                        // The slots run in order 1, 2, 3 within the same run and with the same
                        // settings object. Each slot has its own enabled flag, wait time and
                        // period.
                        await HandleReminderEmailSlotAsync(1,settings.EnabledEmail1, settings.WaitTime1, settings.PeriodTime1, store.Id, settings, runStartUtc);
                        await HandleReminderEmailSlotAsync(2,settings.EnabledEmail2, settings.WaitTime2, settings.PeriodTime2, store.Id, settings, runStartUtc);
                        await HandleReminderEmailSlotAsync(3,settings.EnabledEmail3, settings.WaitTime3, settings.PeriodTime3, store.Id, settings, runStartUtc);
                    }

                    // Cleanup runs for every store, enabled or not.
                    await CleanupEmptyCartsAsync(store.Id);
                    // ClearMessageDays also comes from the per-store settings, so each store can
                    // keep non-converted carts for a different length of time.
                    await CleanupOldNonConvertedAsync(store.Id, settings.ClearMessageDays);
                }
            }
            catch (Exception exception)
            {
                // Log the failure instead of letting it escape to the scheduler.
                await _logger.ErrorAsync("AbandonedCartEmailsTask.ExecuteAsync", exception);
            }
        }

        #endregion
    }
}
