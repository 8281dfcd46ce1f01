// Stand-in for nopCommerce: the host's entities (its tables) and the events and settings that go with them.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Customers
{
    /// <summary>
    /// Holds only a few of nopCommerce's customer columns; fields such as Active, Deleted and the
    /// customer GUID are absent here, so code that reads them will not compile against this stub.
    /// </summary>
    public class Customer : BaseEntity
    {
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public bool IsSystemAccount { get; set; }
        public int? LanguageId { get; set; }
        public int? BillingAddressId { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class CustomerRole : BaseEntity
    {
        public string Name { get; set; }
        public string SystemName { get; set; }
        public bool Active { get; set; }
    }

    public class CustomerCustomerRoleMapping : BaseEntity
    {
        public int CustomerId { get; set; }
        public int CustomerRoleId { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public const string AdministratorsRoleName = "Administrators";
        public const string RegisteredRoleName = "Registered";
        public const string GuestsRoleName = "Guests";
    }
}

namespace Nop.Core.Domain.Common
{
    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    public enum ShoppingCartType
    {
        ShoppingCart = 1,
        Wishlist = 2
    }

    public class ShoppingCartItem : BaseEntity
    {
        public int StoreId { get; set; }
        public int ShoppingCartTypeId { get; set; }
        public int CustomerId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime UpdatedOnUtc { get; set; }

        public ShoppingCartType ShoppingCartType
        {
            get => (ShoppingCartType)ShoppingCartTypeId;
            set => ShoppingCartTypeId = (int)value;
        }
    }

    /// <summary>
    /// Holds only the store, customer, total and creation time; nopCommerce's order carries many
    /// more columns, including status, payment and shipping data.
    /// </summary>
    public class Order : BaseEntity
    {
        public int StoreId { get; set; }
        public int CustomerId { get; set; }
        public decimal OrderTotal { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }

    public class OrderPlacedEvent
    {
        public OrderPlacedEvent(Order order) => Order = order;
        public Order Order { get; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public int DefaultLanguageId { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public string UniqueSeoCode { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }

    public class LocaleStringResource : BaseEntity
    {
        public int LanguageId { get; set; }
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }

    /// <summary>
    /// Exposes only one switch; nopCommerce's localization settings hold many more options.
    /// </summary>
    public class LocalizationSettings : ISettings
    {
        public bool SeoFriendlyUrlsForLanguagesEnabled { get; set; }
    }
}

namespace Nop.Core.Domain.Messages
{
    public class EmailAccount : BaseEntity
    {
        public string Email { get; set; }
        public string DisplayName { get; set; }
    }

    public class MessageTemplate : BaseEntity
    {
        public string Name { get; set; }
        public string BccEmailAddresses { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsActive { get; set; }
        public int? DelayBeforeSend { get; set; }
        /// <summary>0: hours, 1: days</summary>
        public int DelayPeriodId { get; set; }
        public int AttachedDownloadId { get; set; }
        public int EmailAccountId { get; set; }
        public bool LimitedToStores { get; set; }
    }

    public class QueuedEmail : BaseEntity
    {
        public string From { get; set; }
        public string FromName { get; set; }
        public string To { get; set; }
        public string ToName { get; set; }
        public string Bcc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public DateTime? DontSendBeforeDateUtc { get; set; }
        public DateTime? SentOnUtc { get; set; }
        public int EmailAccountId { get; set; }
    }

    public class MessageTokensAddedEvent<U>
    {
        public MessageTokensAddedEvent(MessageTemplate message, IList<U> tokens)
        {
            Message = message;
            Tokens = tokens;
        }

        public MessageTemplate Message { get; }
        public IList<U> Tokens { get; }
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastEndUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    public class Log : BaseEntity
    {
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}
