/*
 * Stores and queries abandoned-cart records through one repository, treating a record as open
 * while its OrderId is 0. Reminders advance through three slots: GetCandidatesForReminderAsync
 * picks open records whose previous slot's message id is set and whose own is still 0, and
 * TryMarkReminderSentAsync then writes the queued email id into that slot. The write only matches
 * rows whose slot is still 0 and that have no order, so when two runs process the same record,
 * only one of them gets a true result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Services;

public class AbandonedCartItemService : IAbandonedCartItemService
{
    private readonly IRepository<AbandonedCartItem> _repository;

    public AbandonedCartItemService(IRepository<AbandonedCartItem> repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Returns the newest open record for the customer in the store, taken as the one with the
    /// highest Id. A customerId of 0 returns null without querying.
    /// </summary>
    public virtual async Task<AbandonedCartItem?> GetOpenByCustomerStoreAsync(int customerId, int storeId)
    {
        if (customerId == 0)
            return null;

        return await _repository.Table
            .Where(item => item.CustomerId == customerId && item.StoreId == storeId && item.OrderId == 0)
            .OrderByDescending(item => item.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// A storeId of 0 or less and a statusId below 0 switch off their filters. Results are newest
    /// first, with Id breaking ties between equal CreatedOnUtc values. The default page size
    /// returns everything in one page.
    /// </summary>
    public virtual async Task<IPagedList<AbandonedCartItem>> GetAllAsync(int storeId = 0, int statusId = -1, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _repository.Table;

        if (storeId > 0)
            query = query.Where(item => item.StoreId == storeId);

        if (statusId >= 0)
            query = query.Where(item => item.AbandonedCartStatusId == statusId);

        return await query.OrderByDescending(item => item.CreatedOnUtc).ThenByDescending(item => item.Id).ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual async Task<AbandonedCartItem?> GetByIdAsync(int id)
    {
        if (id == 0)
            return null;

        return await _repository.GetByIdAsync(id);
    }

    public virtual async Task<IList<AbandonedCartItem>> GetByIdsAsync(IList<int> ids)
    {
        if (ids == null || !ids.Any())
            return new List<AbandonedCartItem>();

        return await _repository.GetByIdsAsync(ids);
    }

    public virtual async Task InsertAsync(AbandonedCartItem item)
    {
        await _repository.InsertAsync(item);
    }

    public virtual async Task UpdateAsync(AbandonedCartItem item)
    {
        await _repository.UpdateAsync(item);
    }

    /// <summary>
    /// Sets the slot's message id and the Sent status in a single conditional UPDATE. It returns
    /// false if the record has since gained an order, if the slot was already filled, or if the
    /// slot is not 1 to 3. In that last case the database is not touched.
    /// </summary>
    public virtual async Task<bool> TryMarkReminderSentAsync(int id, int slot, int queuedEmailId)
    {
        var query = _repository.Table.Where(item => item.Id == id && item.OrderId == 0);
        var sentStatusId = (int)AbandonedCartStatus.Sent;

        var affected = slot switch
        {
            1 => await LinqToDB.LinqExtensions.UpdateAsync(query.Where(item => item.Message1Id == 0),
                item => new AbandonedCartItem { Message1Id = queuedEmailId, AbandonedCartStatusId = sentStatusId }),
            2 => await LinqToDB.LinqExtensions.UpdateAsync(query.Where(item => item.Message2Id == 0),
                item => new AbandonedCartItem { Message2Id = queuedEmailId, AbandonedCartStatusId = sentStatusId }),
            3 => await LinqToDB.LinqExtensions.UpdateAsync(query.Where(item => item.Message3Id == 0),
                item => new AbandonedCartItem { Message3Id = queuedEmailId, AbandonedCartStatusId = sentStatusId }),
            _ => 0
        };

        return affected > 0;
    }

    public virtual async Task DeleteAsync(AbandonedCartItem item)
    {
        await _repository.DeleteAsync(item);
    }

    public virtual async Task DeleteAsync(IEnumerable<AbandonedCartItem> items)
    {
        // A null sequence is ignored. Otherwise the items are materialized into a list before
        // being passed to the repository.
        if (items == null)
            return;

        await _repository.DeleteAsync(items.ToList());
    }

    /// <summary>
    /// The cutoff is inclusive. Records come back oldest first, and a take of 0 or less means no
    /// limit. Any slot other than 1 to 3 returns an empty list.
    /// </summary>
    public virtual async Task<IList<AbandonedCartItem>> GetCandidatesForReminderAsync(int reminderSlot, DateTime cutoffUtc, int storeId, int take)
    {
        var query = _repository.Table
            .Where(item => item.OrderId == 0 && item.CreatedOnUtc <= cutoffUtc);

        if (storeId > 0)
            query = query.Where(item => item.StoreId == storeId);

        switch (reminderSlot)
        {
            case 1:
                query = query.Where(item => item.Message1Id == 0);
                break;
            case 2:
                // Slots 2 and 3 only require the immediately preceding message, so for example
                // slot 3 matches a record with Message2Id set and Message3Id still 0.
                query = query.Where(item => item.Message1Id != 0 && item.Message2Id == 0);
                break;
            case 3:
                query = query.Where(item => item.Message2Id != 0 && item.Message3Id == 0);
                break;
            default:
                return new List<AbandonedCartItem>();
        }

        query = query.OrderBy(item => item.CreatedOnUtc);
        if (take > 0)
            query = query.Take(take);

        return await query.ToListAsync();
    }

    public virtual async Task<IList<AbandonedCartItem>> GetOpenItemsAsync(int storeId)
    {
        var query = _repository.Table.Where(item => item.OrderId == 0);

        if (storeId > 0)
            query = query.Where(item => item.StoreId == storeId);

        return await query.ToListAsync();
    }

    /// <summary>
    /// Unlike the reminder query, this cutoff is strict. A record created exactly at cutoffUtc is
    /// not returned here, although the reminder query would still return it.
    /// </summary>
    public virtual async Task<IList<AbandonedCartItem>> GetOldNonConvertedAsync(DateTime cutoffUtc, int storeId)
    {
        var query = _repository.Table.Where(item => item.OrderId == 0 && item.CreatedOnUtc < cutoffUtc);

        if (storeId > 0)
            query = query.Where(item => item.StoreId == storeId);

        return await query.ToListAsync();
    }
}
