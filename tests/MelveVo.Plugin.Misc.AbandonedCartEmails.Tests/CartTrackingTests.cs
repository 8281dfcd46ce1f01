/*
 * Checks that cart events keep one tracking row per customer. Adding, changing and removing cart
 * items create, refresh or delete that row, and placing an order marks it purchased or drops it.
 * The tests change carts through the shopping cart and order services. They push row timestamps
 * back with AgeRowsAsync to stand for elapsed time, and use RunTaskAsync when a queued reminder is
 * needed. Then they read back the rows and queued emails.
 */
using MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Tests;

public class CartTrackingTests
{
    /// <summary>
    /// Every cart item here goes to store 1, and the rows are expected to carry that store.
    /// </summary>
    private const int StoreId = 1;

    /// <summary>
    /// Adds quantity 1 of a product, to the shopping cart unless another cart type is passed.
    /// </summary>
    private static Task<ShoppingCartItem> AddAsync(TestHost host, int customerId, int productId, ShoppingCartType type = ShoppingCartType.ShoppingCart) =>
        host.Resolve<IShoppingCartService>().AddToCartAsync(customerId, productId, 1, StoreId, type);

    [Fact]
    public async Task ItemAdded_MakesOneRowPerCustomerAndRefreshesItOnTheNextItem()
    {
        using var host = await TestHost.StartAsync();
        var registered = await host.CustomerAsync("jane@shop.test");
        var guest = await host.CustomerAsync(null, "gus@shop.test", guest: true);

        await AddAsync(host, registered.Id, 10);
        await AddAsync(host, guest.Id, 10);
        // Aging both rows by an hour lets the refreshed registered row be told apart from the
        // guest row, which is left untouched.
        await host.AgeRowsAsync(TimeSpan.FromHours(1));
        await AddAsync(host, registered.Id, 11);

        var rows = await host.RowsAsync();
        // There are still two rows, in creation order, so the second add refreshed the existing
        // row rather than inserting another.
        Assert.Equal(new[] { registered.Id, guest.Id }, rows.Select(row => row.CustomerId));
        Assert.All(rows, row => Assert.Equal((AbandonedCartStatus.New, StoreId, 0), (row.AbandonedCartStatus, row.StoreId, row.OrderId)));
        Assert.True(rows[0].CreatedOnUtc > DateTime.UtcNow.AddMinutes(-1));
        // The guest row kept its aged timestamp, while the registered row was reset to the current
        // time.
        Assert.True(rows[1].CreatedOnUtc < DateTime.UtcNow.AddMinutes(-59));
    }

    [Fact]
    public async Task ItemAdded_IgnoresWishlistSystemAccountAndUnknownCustomer()
    {
        using var host = await TestHost.StartAsync();
        var customer = await host.CustomerAsync("jane@shop.test");
        // A system account in the guest role must not be tracked. The same holds for a wishlist
        // item and for customer id 999, which has no customer.
        var system = new Customer { Email = "builtin@search_engine_record.com", IsSystemAccount = true };
        await host.Resolve<Nop.Services.Customers.ICustomerService>().InsertCustomerAsync(system, NopCustomerDefaults.GuestsRoleName);

        await AddAsync(host, customer.Id, 10, ShoppingCartType.Wishlist);
        await AddAsync(host, system.Id, 10);
        await AddAsync(host, 999, 10);

        Assert.Empty(await host.RowsAsync());
    }

    [Fact]
    public async Task ItemChanged_RefreshesOnlyRowsOlderThanSixtySeconds()
    {
        using var host = await TestHost.StartAsync();
        var customer = await host.CustomerAsync("jane@shop.test");
        var item = await AddAsync(host, customer.Id, 10);
        await host.AgeRowsAsync(TimeSpan.FromSeconds(30));
        var recent = (await host.RowsAsync())[0].CreatedOnUtc;

        // A quantity change on a row only 30 seconds old leaves CreatedOnUtc unchanged, compared
        // within a tolerance of 1 ms.
        await host.Resolve<IShoppingCartService>().UpdateShoppingCartItemAsync(item.Id, 2);
        Assert.Equal(recent, (await host.RowsAsync())[0].CreatedOnUtc, TimeSpan.FromMilliseconds(1));

        // Once the row has been aged by another minute, the next quantity change sets CreatedOnUtc
        // back to the current time.
        await host.AgeRowsAsync(TimeSpan.FromMinutes(1));
        await host.Resolve<IShoppingCartService>().UpdateShoppingCartItemAsync(item.Id, 3);
        Assert.True((await host.RowsAsync())[0].CreatedOnUtc > DateTime.UtcNow.AddSeconds(-10));
    }

    [Fact]
    public async Task ItemRemoved_RefreshesWhileItemsRemainAndDeletesRowWithUnsentRemindersOnTheLast()
    {
        using var host = await TestHost.StartAsync();
        var customer = await host.CustomerAsync("jane@shop.test");
        var first = await AddAsync(host, customer.Id, 10);
        var second = await AddAsync(host, customer.Id, 11);
        // A first reminder after 1 minute, on rows aged 2 minutes, makes the task queue one email
        // before any item is removed.
        await host.ChangeSettingsAsync(settings => (settings.Enabled, settings.WaitTime1, settings.PeriodTime1) = (true, 1, PeriodTime.Minutes));
        await host.AgeRowsAsync(TimeSpan.FromMinutes(2));
        await host.RunTaskAsync();
        await host.AgeRowsAsync(TimeSpan.FromHours(1));

        // Removing one of the two items refreshes the row and keeps the queued reminder.
        await host.Resolve<IShoppingCartService>().DeleteShoppingCartItemAsync(first.Id);
        var row = Assert.Single(await host.RowsAsync());
        Assert.True(row.CreatedOnUtc > DateTime.UtcNow.AddMinutes(-1));
        Assert.Single(await host.EmailsAsync());

        // Removing the last item deletes the row together with its unsent reminder.
        await host.Resolve<IShoppingCartService>().DeleteShoppingCartItemAsync(second.Id);
        Assert.Empty(await host.RowsAsync());
        Assert.Empty(await host.EmailsAsync());
    }

    [Fact]
    public async Task ItemRemoved_KeepsRowWhenCustomerOrderedSinceIt()
    {
        using var host = await TestHost.StartAsync();
        var customer = await host.CustomerAsync("jane@shop.test");
        var item = await AddAsync(host, customer.Id, 10);
        await host.AgeRowsAsync(TimeSpan.FromMinutes(5));
        // The order is dated after the row's creation. That keeps the row when the cart empties,
        // whereas in the test above the row was deleted.
        await host.Repository<Order>().InsertAsync(new Order { CustomerId = customer.Id, StoreId = StoreId, CreatedOnUtc = DateTime.UtcNow });

        await host.Resolve<IShoppingCartService>().DeleteShoppingCartItemAsync(item.Id);

        Assert.Single(await host.RowsAsync());
    }

    [Fact]
    public async Task OrderPlaced_MarksRowPurchasedWhenAReminderWentOutElseDeletesIt()
    {
        using var host = await TestHost.StartAsync();
        var reminded = await host.CustomerAsync("jane@shop.test");
        var quick = await host.CustomerAsync("quick@shop.test");
        await AddAsync(host, reminded.Id, 10);
        await host.ChangeSettingsAsync(settings => (settings.Enabled, settings.WaitTime1, settings.PeriodTime1) = (true, 1, PeriodTime.Minutes));
        await host.AgeRowsAsync(TimeSpan.FromMinutes(2));
        await host.RunTaskAsync();
        var email = Assert.Single(await host.EmailsAsync());
        // Marking the reminder as sent is what turns this customer's row into Purchased on
        // ordering instead of deleting it.
        email.SentOnUtc = DateTime.UtcNow;
        await host.Repository<QueuedEmail>().UpdateAsync(email);
        // The second customer's row is created after the task ran, so no reminder exists for it.
        await AddAsync(host, quick.Id, 10);

        var order = await host.Resolve<IOrderService>().PlaceOrderAsync(reminded.Id, StoreId);
        await host.Resolve<IOrderService>().PlaceOrderAsync(quick.Id, StoreId);

        // Only the reminded customer's row survives, with the order id recorded and Message1Id
        // unchanged. The other row is deleted, and the sent email stays.
        var row = Assert.Single(await host.RowsAsync());
        Assert.Equal((reminded.Id, AbandonedCartStatus.Purchased, order.Id, email.Id), (row.CustomerId, row.AbandonedCartStatus, row.OrderId, row.Message1Id));
        Assert.Single(await host.EmailsAsync());
    }
}
