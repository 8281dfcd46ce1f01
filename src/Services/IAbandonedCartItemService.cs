/*
 * Storage contract for abandoned cart records: lookups, paging and writes, plus per-store queries
 * that pick carts due for a reminder slot before a cutoff, carts still open, and old unconverted
 * ones. A sent slot is recorded together with a queuedEmailId by a call that reports whether it
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Services;

public interface IAbandonedCartItemService
{
    Task<AbandonedCartItem> GetOpenByCustomerStoreAsync(int customerId, int storeId);
    Task<IPagedList<AbandonedCartItem>> GetAllAsync(int storeId = 0, int statusId = -1, int pageIndex = 0, int pageSize = int.MaxValue);
    Task<AbandonedCartItem> GetByIdAsync(int id);
    Task<IList<AbandonedCartItem>> GetByIdsAsync(IList<int> ids);
    Task InsertAsync(AbandonedCartItem item);
    Task UpdateAsync(AbandonedCartItem item);
    Task<bool> TryMarkReminderSentAsync(int id, int slot, int queuedEmailId);
    Task DeleteAsync(AbandonedCartItem item);
    Task DeleteAsync(IEnumerable<AbandonedCartItem> items);
    Task<IList<AbandonedCartItem>> GetCandidatesForReminderAsync(int reminderSlot, DateTime cutoffUtc, int storeId, int take);
    Task<IList<AbandonedCartItem>> GetOpenItemsAsync(int storeId);
    Task<IList<AbandonedCartItem>> GetOldNonConvertedAsync(DateTime cutoffUtc, int storeId);
}
