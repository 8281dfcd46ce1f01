using MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Logger;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Services;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Events;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Orders;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails;

/// <summary>
/// Handles cart lifecycle events and keeps Abandoned_Cart_Items in sync with the customer's open cart.
/// Adding an item creates or refreshes the row; removing the last item cancels unsent reminders and
/// deletes the row; a placed order stops reminders and marks the row purchased.
/// </summary>
public class AbandonedCartEmailsConsumer :
    IConsumer<EntityInsertedEvent<ShoppingCartItem>>,
    IConsumer<EntityUpdatedEvent<ShoppingCartItem>>,
    IConsumer<EntityDeletedEvent<ShoppingCartItem>>,
    IConsumer<OrderPlacedEvent>
{
    private readonly IAbandonedCartEmailSender _emailSender;
    private readonly IAbandonedCartItemService _abandonedCartItemService;
    private readonly ICustomerService _customerService;
    private readonly IOrderService _orderService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly AbandonedCartEmailsSettings _settings;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly bool _showDebugInfo;

    public AbandonedCartEmailsConsumer(
        IAbandonedCartEmailSender emailSender,
        IAbandonedCartItemService abandonedCartItemService,
        ICustomerService customerService,
        IOrderService orderService,
        IShoppingCartService shoppingCartService,
        AbandonedCartEmailsSettings settings,
        ZENDATRALogger zendatraLogger)
    {
        _emailSender = emailSender;
        _abandonedCartItemService = abandonedCartItemService;
        _customerService = customerService;
        _orderService = orderService;
        _shoppingCartService = shoppingCartService;
        _settings = settings;
        _showDebugInfo = settings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #region Utilities

    private async Task LogAsync(string message)
    {
        if (_showDebugInfo)
            await _zendatraLogger.LogMessageAsync(message);
    }

    private static bool IsRelevantCart(ShoppingCartItem shoppingCartItem)
    {
        return shoppingCartItem != null && shoppingCartItem.ShoppingCartType == ShoppingCartType.ShoppingCart;
    }

    /// <summary>
    /// Shopping-cart items for the customer. The event entity may still be returned by the query,
    /// so the caller passes the id of the entity to exclude.
    /// </summary>
    private async Task<int> GetRemainingItemCountAsync(int customerId, int storeId, int excludeItemId)
    {
        var customer = await _customerService.GetCustomerByIdAsync(customerId);
        if (customer == null)
            return 0;

        var cartItems = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, storeId);
        return cartItems.Count(x => x.Id != excludeItemId);
    }

    private async Task<bool> CustomerHasRecentOrderAsync(AbandonedCartItem item)
    {
        var since = DateTime.UtcNow.AddMinutes(-AbandonedCartEmailsDefaults.OrderLookbackMinutes);
        if (item.CreatedOnUtc > since)
            since = item.CreatedOnUtc;

        var orders = await _orderService.SearchOrdersAsync(
            storeId: item.StoreId,
            customerId: item.CustomerId,
            createdFromUtc: since,
            pageSize: 1);

        return orders.Any();
    }

    private async Task<bool> CanTrackCustomerAsync(int customerId)
    {
        if (customerId == 0)
            return false;

        var customer = await _customerService.GetCustomerByIdAsync(customerId);
        if (customer == null)
            return false;

        // Bots and background-task accounts must not create rows or emails.
        return !customer.IsSystemAccount;
    }

    #endregion

    #region Event handlers

    /// <summary>
    /// Creates an abandoned-cart row on the first relevant cart item, or refreshes the abandonment
    /// timestamp when an open row already exists (another item added to an abandoned cart).
    /// </summary>
    public async Task HandleEventAsync(EntityInsertedEvent<ShoppingCartItem> eventMessage)
    {
        var shoppingCartItem = eventMessage?.Entity;
        if (!IsRelevantCart(shoppingCartItem))
            return;

        if (!await CanTrackCustomerAsync(shoppingCartItem.CustomerId))
            return;

        var existing = await _abandonedCartItemService.GetOpenByCustomerStoreAsync(
            shoppingCartItem.CustomerId,
            shoppingCartItem.StoreId);

        if (existing is null)
        {
            var abandonedCartItem = new AbandonedCartItem
            {
                CustomerId = shoppingCartItem.CustomerId,
                StoreId = shoppingCartItem.StoreId,
                AbandonedCartStatus = AbandonedCartStatus.New,
                Message1Id = default,
                Message2Id = default,
                Message3Id = default,
                OrderId = default,
                CreatedOnUtc = DateTime.UtcNow
            };

            await _abandonedCartItemService.InsertAsync(abandonedCartItem);
            await LogAsync($@"Abandoned_Cart_Items record was created for customer:{shoppingCartItem.CustomerId} and store:{shoppingCartItem.StoreId}");
        }
        else
        {
            existing.CreatedOnUtc = DateTime.UtcNow;
            await _abandonedCartItemService.UpdateAsync(existing);
            await LogAsync($@"Abandoned_Cart_Items record CreatedOnUtc was updated for record_id:{existing.Id}");
        }
    }

    /// <summary>
    /// Treats cart modification as activity (qty change, attribute edits); does not create new rows.
    /// </summary>
    public async Task HandleEventAsync(EntityUpdatedEvent<ShoppingCartItem> eventMessage)
    {
        var shoppingCartItem = eventMessage?.Entity;
        if (!IsRelevantCart(shoppingCartItem))
            return;

        if (!await CanTrackCustomerAsync(shoppingCartItem.CustomerId))
            return;

        var existing = await _abandonedCartItemService.GetOpenByCustomerStoreAsync(
            shoppingCartItem.CustomerId,
            shoppingCartItem.StoreId);

        if (existing is null)
            return;

        if (DateTime.UtcNow - existing.CreatedOnUtc <= TimeSpan.FromSeconds(AbandonedCartEmailsDefaults.RefreshDebounceSeconds))
            return;

        existing.CreatedOnUtc = DateTime.UtcNow;
        await _abandonedCartItemService.UpdateAsync(existing);
        await LogAsync($@"Abandoned_Cart_Items record CreatedOnUtc was updated for record_id:{existing.Id}");
    }

    /// <summary>
    /// Removes the reminder row when the customer's last cart item is deleted, unless the customer
    /// has a recent order. While items remain, the activity timestamp is refreshed instead.
    /// </summary>
    public async Task HandleEventAsync(EntityDeletedEvent<ShoppingCartItem> eventMessage)
    {
        var shoppingCartItem = eventMessage?.Entity;
        if (!IsRelevantCart(shoppingCartItem))
            return;

        if (!await CanTrackCustomerAsync(shoppingCartItem.CustomerId))
            return;

        var existing = await _abandonedCartItemService.GetOpenByCustomerStoreAsync(
            shoppingCartItem.CustomerId,
            shoppingCartItem.StoreId);

        if (existing is null)
            return;

        if (await CustomerHasRecentOrderAsync(existing))
        {
            await LogAsync($@"Abandoned_Cart_Items record {existing.Id} left as-is; customer has a recent order.");
            return;
        }

        var itemsLeft = await GetRemainingItemCountAsync(
            shoppingCartItem.CustomerId,
            shoppingCartItem.StoreId,
            shoppingCartItem.Id);

        if (itemsLeft == 0)
        {
            await _emailSender.CancelUnsentRemindersAsync(existing);
            await _abandonedCartItemService.DeleteAsync(existing);
            await LogAsync($@"Abandoned_Cart_Items record {existing.Id} was deleted; cart is empty and no order yet.");
        }
        else
        {
            existing.CreatedOnUtc = DateTime.UtcNow;
            await _abandonedCartItemService.UpdateAsync(existing);
            await LogAsync($@"Abandoned_Cart_Items record CreatedOnUtc was updated for record_id:{existing.Id}");
        }
    }

    /// <summary>
    /// Stops reminders and marks the row purchased when the order is placed; otherwise deletes the
    /// plugin row.
    /// </summary>
    public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
    {
        var order = eventMessage?.Order;
        if (order is null)
            return;

        var existing = await _abandonedCartItemService.GetOpenByCustomerStoreAsync(
            order.CustomerId,
            order.StoreId);

        if (existing is null)
            return;

        if (await _emailSender.CancelUnsentRemindersAsync(existing))
        {
            existing.OrderId = order.Id;
            existing.AbandonedCartStatus = AbandonedCartStatus.Purchased;
            await _abandonedCartItemService.UpdateAsync(existing);
            await LogAsync($@"Abandoned_Cart_Items record {existing.Id} marked purchased for order_id:{order.Id}");
        }
        else
        {
            await _abandonedCartItemService.DeleteAsync(existing);
            await LogAsync($@"Abandoned_Cart_Items record {existing.Id} was deleted after order_id:{order.Id}");
        }
    }

    #endregion
}
