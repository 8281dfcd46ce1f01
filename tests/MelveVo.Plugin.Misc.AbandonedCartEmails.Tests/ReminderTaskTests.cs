/*
 * Runs the reminder schedule task through TestHost and checks which QueuedEmail rows it creates
 * and how it changes the AbandonedCartItem rows. Adding to a cart produces a tracking row. Rather
 * than waiting, tests move the row's CreatedOnUtc into the past with AgeRowsAsync, run the task
 * once or twice, and compare rows and emails in id order. StartEnabledAsync switches the plug-in
 * on with waits of 1, 10 and 20 minutes, so each reminder slot becomes due at a later row age.
 * Queued emails stand for earlier reminders; a null SentOnUtc means not yet delivered.
 */
using MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Tests;

public class ReminderTaskTests
{
    /// <summary>
    /// Returns a running host, and the caller disposes it through a using declaration.
    /// </summary>
    private static async Task<TestHost> StartEnabledAsync()
    {
        var host = await TestHost.StartAsync();
        await host.ChangeSettingsAsync(settings =>
        {
            settings.Enabled = true;
            (settings.WaitTime1, settings.WaitTime2, settings.WaitTime3) = (1, 10, 20);
            // Storing under store 0 makes these the shared settings for every store unless a store
            // overrides them.
            settings.PeriodTime1 = settings.PeriodTime2 = settings.PeriodTime3 = PeriodTime.Minutes;
        });
        return host;
    }

    /// <summary>
    /// billingEmail only takes effect for guests, because CustomerAsync adds an address only then.
    /// storeId is passed as the last AddToCartAsync argument.
    /// </summary>
    private static async Task<Customer> CustomerWithCartAsync(TestHost host, string email, string billingEmail = null, bool guest = false, int storeId = 1)
    {
        var customer = await host.CustomerAsync(email, billingEmail, guest);
        await host.Resolve<IShoppingCartService>().AddToCartAsync(customer.Id, 10, 1, storeId);
        return customer;
    }

    private static async Task<QueuedEmail> QueueEmailAsync(TestHost host, DateTime? sentOnUtc = null)
    {
        var email = new QueuedEmail { To = "someone@shop.test", Subject = "earlier reminder", CreatedOnUtc = DateTime.UtcNow, SentOnUtc = sentOnUtc };
        await host.Repository<QueuedEmail>().InsertAsync(email);
        return email;
    }

    [Fact]
    public async Task Task_QueuesEachSlotOnceByItsOwnWaitTime()
    {
        using var host = await StartEnabledAsync();
        await CustomerWithCartAsync(host, "jane@shop.test");
        // An age of 2 minutes is past slot 1's 1-minute wait but short of slot 2's 10 minutes.
        await host.AgeRowsAsync(TimeSpan.FromMinutes(2));

        await host.RunTaskAsync();
        // The second run must not queue slot 1 again.
        await host.RunTaskAsync();
        var row = Assert.Single(await host.RowsAsync());
        var email = Assert.Single(await host.EmailsAsync());
        // Message1Id points at the queued email. A Message2Id of 0 means slot 2 has not been
        // queued yet.
        Assert.Equal((AbandonedCartStatus.Sent, email.Id, 0), (row.AbandonedCartStatus, row.Message1Id, row.Message2Id));
        Assert.Equal(("jane@shop.test", "Abandoned Cart Email 1"), (email.To, email.Subject));

        // Total age is 2 + 9 = 11 minutes, which is past 10 but short of 20, so only slot 2
        // becomes due.
        await host.AgeRowsAsync(TimeSpan.FromMinutes(9));
        await host.RunTaskAsync();
        await host.RunTaskAsync();
        Assert.Equal(new[] { "Abandoned Cart Email 1", "Abandoned Cart Email 2" }, (await host.EmailsAsync()).Select(e => e.Subject));

        // Total age is 21 minutes, which is past slot 3's 20 minutes.
        await host.AgeRowsAsync(TimeSpan.FromMinutes(10));
        await host.RunTaskAsync();
        await host.RunTaskAsync();
        var emails = await host.EmailsAsync();
        row = Assert.Single(await host.RowsAsync());
        // Message ids in slot order must equal the email ids in insertion order.
        Assert.Equal(emails.Select(e => e.Id), new[] { row.Message1Id, row.Message2Id, row.Message3Id });
    }

    [Fact]
    public async Task Task_SendsNothingForADisabledSlotOrZeroWaitOrADisabledStoreButStillCleansIt()
    {
        using var host = await StartEnabledAsync();
        var second = new Store { Name = "Second store", Url = "http://second.test/", DefaultLanguageId = 1 };
        await host.Repository<Store>().InsertAsync(second);
        // Saves a per-store override that turns the second store off, while store 1 keeps the
        // shared enabled settings.
        await host.ChangeSettingsAsync(settings => settings.Enabled = false, second.Id);
        await CustomerWithCartAsync(host, "jane@shop.test");
        await CustomerWithCartAsync(host, "sam@shop.test", storeId: second.Id);
        var emptied = await host.CustomerAsync("emptied@shop.test");
        // A row with no cart behind it in the disabled store. The test name expects cleanup to
        // reach such a row even though nothing is sent there.
        await host.Repository<AbandonedCartItem>().InsertAsync(new AbandonedCartItem { CustomerId = emptied.Id, StoreId = second.Id, CreatedOnUtc = DateTime.UtcNow });
        // Two days is past every slot's wait, so the only thing that can stop sending is the
        // settings.
        await host.AgeRowsAsync(TimeSpan.FromDays(2));

        await host.ChangeSettingsAsync(settings => settings.EnabledEmail1 = false);
        await host.RunTaskAsync();
        // The first run had slot 1 switched off. This run has it on but with a wait of 0, and
        // neither run may queue an email.
        await host.ChangeSettingsAsync(settings => (settings.EnabledEmail1, settings.WaitTime1) = (true, 0));
        await host.RunTaskAsync();

        Assert.Empty(await host.EmailsAsync());
        // The store-1 row and the second store's cart row remain, while the emptied row is gone.
        Assert.Equal(new[] { 1, second.Id }, (await host.RowsAsync()).Select(row => row.StoreId));
    }

    [Fact]
    public async Task Task_FollowsTheGuestRules()
    {
        using var host = await StartEnabledAsync();
        // One guest has an email only on the billing address, and the other has no email at all.
        await CustomerWithCartAsync(host, null, "gus@shop.test", guest: true);
        var anonymous = await CustomerWithCartAsync(host, null, guest: true);
        await host.AgeRowsAsync(TimeSpan.FromMinutes(30));

        await host.RunTaskAsync();
        Assert.Empty(await host.EmailsAsync());
        // With SendToGuests off, nothing is sent, and the anonymous guest has no row afterwards.
        Assert.DoesNotContain(anonymous.Id, (await host.RowsAsync()).Select(row => row.CustomerId));

        await host.ChangeSettingsAsync(settings => (settings.SendToGuests, settings.SendOnlyFirstEmailToGuests) = (true, true));
        // This run queues email 1 to the guest's billing address.
        await host.RunTaskAsync();
        await host.AgeRowsAsync(TimeSpan.FromMinutes(30));
        // Total age is 60 minutes, past slots 2 and 3. SendOnlyFirstEmailToGuests still keeps slot
        // 2 unqueued.
        await host.RunTaskAsync();

        var email = Assert.Single(await host.EmailsAsync());
        // A guest customer has no names of its own, so the recipient name comes from the billing
        // address.
        Assert.Equal(("gus@shop.test", "Gus Guest"), (email.To, email.ToName));
        Assert.Equal(0, Assert.Single(await host.RowsAsync()).Message2Id);
    }

    [Fact]
    public async Task Task_CancelsRemindersOfAnEmptiedCartAndRemovesTheRow()
    {
        using var host = await StartEnabledAsync();
        var customer = await host.CustomerAsync("jane@shop.test");
        var earlier = await QueueEmailAsync(host);
        // A row claiming a reminder was queued for a customer with no cart, and the reminder in
        // the queue is still unsent.
        await host.Repository<AbandonedCartItem>().InsertAsync(new AbandonedCartItem
        {
            CustomerId = customer.Id, StoreId = 1, Message1Id = earlier.Id, AbandonedCartStatus = AbandonedCartStatus.Sent, CreatedOnUtc = DateTime.UtcNow.AddHours(-1)
        });

        await host.RunTaskAsync();

        Assert.Empty(await host.RowsAsync());
        Assert.Empty(await host.EmailsAsync());
    }

    [Fact]
    public async Task Task_TakesBackTheReminderAndMarksTheRowPurchasedWhenTheCustomerOrdered()
    {
        using var host = await StartEnabledAsync();
        var customer = await CustomerWithCartAsync(host, "jane@shop.test");
        // The reminder went out 20 minutes ago and the row is 30 minutes old. The order is only 5
        // minutes old, so it came after the reminder.
        var sent = await QueueEmailAsync(host, DateTime.UtcNow.AddMinutes(-20));
        var row = Assert.Single(await host.RowsAsync());
        (row.Message1Id, row.CreatedOnUtc) = (sent.Id, DateTime.UtcNow.AddMinutes(-30));
        await host.Repository<AbandonedCartItem>().UpdateAsync(row);
        var order = new Order { CustomerId = customer.Id, StoreId = 1, CreatedOnUtc = DateTime.UtcNow.AddMinutes(-5) };
        await host.Repository<Order>().InsertAsync(order);

        await host.RunTaskAsync();

        row = Assert.Single(await host.RowsAsync());
        // The row is marked Purchased and linked to the order. The delivered reminder is kept and
        // no slot-2 reminder is queued, even though 30 minutes passes slot 2's 10-minute wait.
        Assert.Equal((AbandonedCartStatus.Purchased, order.Id, sent.Id, 0), (row.AbandonedCartStatus, row.OrderId, row.Message1Id, row.Message2Id));
        Assert.Equal(sent.Id, Assert.Single(await host.EmailsAsync()).Id);
    }

    [Fact]
    public async Task Task_RemovesOldRowsWithoutAnOrderWithTheirUnsentReminders()
    {
        // The plug-in is left disabled here, and the old row is still expected to go.
        using var host = await TestHost.StartAsync();
        // Rows older than 3 days are removed. Ageing two rows by 4 days puts them past that limit.
        await host.ChangeSettingsAsync(settings => settings.ClearMessageDays = 3);
        var old = await CustomerWithCartAsync(host, "old@shop.test");
        var purchased = await CustomerWithCartAsync(host, "bought@shop.test");
        var fresh = await CustomerWithCartAsync(host, "fresh@shop.test");
        var unsent = await QueueEmailAsync(host);
        foreach (var row in await host.RowsAsync())
        {
            if (row.CustomerId == old.Id)
                (row.Message1Id, row.CreatedOnUtc) = (unsent.Id, DateTime.UtcNow.AddDays(-4));
            if (row.CustomerId == purchased.Id)
                (row.OrderId, row.CreatedOnUtc) = (7, DateTime.UtcNow.AddDays(-4));
            await host.Repository<AbandonedCartItem>().UpdateAsync(row);
        }

        await host.RunTaskAsync();

        // The old row and its unsent reminder are removed, while the purchased and fresh rows
        // stay.
        Assert.Equal(new[] { purchased.Id, fresh.Id }, (await host.RowsAsync()).Select(row => row.CustomerId));
        Assert.Empty(await host.EmailsAsync());
    }

    [Fact]
    public async Task ReminderEmail_UsesTemplateAccountLanguageTokensAndCartLinkAndWaitsFiveMinutes()
    {
        using var host = await StartEnabledAsync();
        var account = new EmailAccount { Email = "reminders@shop.test", DisplayName = "Reminders" };
        await host.Repository<EmailAccount>().InsertAsync(account);
        await host.ChangeSettingsAsync(settings => settings.EmailAccountId = account.Id);
        var german = new Language { Name = "Deutsch", UniqueSeoCode = "de", Published = true, DisplayOrder = 2 };
        await host.Repository<Language>().InsertAsync(german);
        // SEO-friendly language URLs make the cart link carry the customer's language code as its
        // first path segment.
        await host.Resolve<ISettingService>().SaveSettingAsync(new LocalizationSettings { SeoFriendlyUrlsForLanguagesEnabled = true });
        var template = (await host.Repository<MessageTemplate>().Table.ToListAsync()).First(t => t.Name == AbandonedCartEmailsDefaults.MessageTemplateName1);
        // Three tokens in one body let the store name, customer name and cart link all be checked
        // in a single comparison.
        template.Body = "%Store.Name%|%Customer.FullName%|%Abandonedcart.CartUrl%";
        await host.Repository<MessageTemplate>().UpdateAsync(template);
        var customer = await CustomerWithCartAsync(host, "jane@shop.test");
        // The German language is what puts "/de/" into the cart URL.
        customer.LanguageId = german.Id;
        await host.Repository<Customer>().UpdateAsync(customer);
        await host.AgeRowsAsync(TimeSpan.FromMinutes(2));

        await host.RunTaskAsync();

        var email = Assert.Single(await host.EmailsAsync());
        Assert.Equal(("reminders@shop.test", "Reminders", account.Id), (email.From, email.FromName, email.EmailAccountId));
        Assert.Equal(("jane@shop.test", "Jane Doe"), (email.To, email.ToName));
        Assert.Equal("Your store name|Jane Doe|http://shop.test/de/cart", email.Body);
        // The email must not go out for five minutes. The lower bound of 4.9 minutes allows 6
        // seconds between queuing and this check, and the upper bound holds because the value was
        // set before now.
        Assert.InRange(email.DontSendBeforeDateUtc.Value, DateTime.UtcNow.AddMinutes(4.9), DateTime.UtcNow.AddMinutes(5));
    }
}
