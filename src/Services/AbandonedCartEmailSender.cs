/*
 * Queues abandoned-cart reminder emails and cancels reminders that have not yet been sent.
 * SendReminderAsync works in this order: it checks the cart row, store, customer and guest
 * settings, then picks a recipient address and name. It then loads the slot's active template for
 * the store, picks an email account and a language, and builds the token list. It hands all of
 * this to the workflow message service and pushes the queued email's earliest send time out by a
 * grace period. CancelUnsentRemindersAsync deletes each unsent queued email referenced by the row
 * and zeroes that id on the row in memory only, since nothing here saves the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Events;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Services
{
    /// <summary>
    /// Sends reminder emails for abandoned carts using the AbandonedCartEmailsDefaults.MessageTemplateName1/2/3 message templates.
    /// </summary>
    public class AbandonedCartEmailSender : IAbandonedCartEmailSender
    {
        #region Fields

        private readonly ICustomerService _customerService;
        private readonly IEmailAccountService _emailAccountService;
        private readonly IEventPublisher _eventPublisher;
        private readonly ILanguageService _languageService;
        private readonly ILocalizationService _localizationService;
        private readonly LocalizationSettings _localizationSettings;
        private readonly IMessageTemplateService _messageTemplateService;
        private readonly IMessageTokenProvider _messageTokenProvider;
        private readonly IQueuedEmailService _queuedEmailService;
        private readonly IStoreService _storeService;
        private readonly ITokenizer _tokenizer;
        private readonly IWorkflowMessageService _workflowMessageService;

        #endregion

        #region Ctor

        /// <summary>
        /// Ctor
        /// </summary>
        public AbandonedCartEmailSender(
            ICustomerService customerService,
            IEmailAccountService emailAccountService,
            IEventPublisher eventPublisher,
            ILanguageService languageService,
            ILocalizationService localizationService,
            LocalizationSettings localizationSettings,
            IMessageTemplateService messageTemplateService,
            IMessageTokenProvider messageTokenProvider,
            IQueuedEmailService queuedEmailService,
            IStoreService storeService,
            ITokenizer tokenizer,
            IWorkflowMessageService workflowMessageService)
        {
            _customerService = customerService;
            _emailAccountService = emailAccountService;
            _eventPublisher = eventPublisher;
            _languageService = languageService;
            _localizationService = localizationService;
            _localizationSettings = localizationSettings;
            _messageTemplateService = messageTemplateService;
            _messageTokenProvider = messageTokenProvider;
            _queuedEmailService = queuedEmailService;
            _storeService = storeService;
            _tokenizer = tokenizer;
            _workflowMessageService = workflowMessageService;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Maps a reminder slot (1..3) to the corresponding message template system name.
        /// </summary>
        protected virtual string GetTemplateNameForSlot(int slot)
        {
            // Any slot outside 1..3, including 0 or a negative number, yields null, which
            // SendReminderAsync treats as nothing to send.
            return slot switch
            {
                1 => AbandonedCartEmailsDefaults.MessageTemplateName1,
                2 => AbandonedCartEmailsDefaults.MessageTemplateName2,
                3 => AbandonedCartEmailsDefaults.MessageTemplateName3,
                _ => null,
            };
        }

        /// <summary>
        /// Picks the language to use for the reminder email: customer's language if possible,
        /// otherwise the store's default language, falling back to the first available language.
        /// </summary>
        protected virtual async Task<int> ResolveLanguageIdAsync(int customerLanguageId, int storeDefaultLanguageId, int storeId)
        {
            // A customer language id of 0 falls back to the store default; for example, customer 0
            // and store default 2 give langId 2, while both 0 skip the lookup entirely.
            var langId = customerLanguageId > 0 ? customerLanguageId : storeDefaultLanguageId;
            var language = langId > 0 ? await _languageService.GetLanguageByIdAsync(langId) : null;
            // A missing or unpublished language is replaced first by the first language available
            // to the store, then by the first language overall; with no languages at all the
            // result is 0.
            if (language == null || !language.Published)
                language = (await _languageService.GetAllLanguagesAsync(storeId: storeId)).FirstOrDefault();
            if (language == null)
                language = (await _languageService.GetAllLanguagesAsync()).FirstOrDefault();
            return language?.Id ?? 0;
        }

        /// <summary>
        /// Sends a single reminder for the specified reminder slot.
        /// Replacement parameters are added through nopCommerce's built-in token provider
        /// (store, customer) plus a link back to the shopping cart.
        /// </summary>
        /// <param name="item">Abandoned cart row</param>
        /// <param name="reminderSlot">Reminder slot (1..3)</param>
        /// <returns>ID of the queued email; 0 if nothing was queued</returns>
        public virtual async Task<int> SendReminderAsync(AbandonedCartItem item, int reminderSlot, AbandonedCartEmailsSettings settings)
        {
            // Every early return yields 0, the same value as "nothing queued", so the caller
            // cannot tell the reason from the result.
            if (item == null || settings == null)
                return 0;

            var templateName = GetTemplateNameForSlot(reminderSlot);
            if (string.IsNullOrEmpty(templateName))
                return 0;

            // resolve store
            var store = await _storeService.GetStoreByIdAsync(item.StoreId);
            if (store == null)
                return 0;

            // resolve customer
            var customer = await _customerService.GetCustomerByIdAsync(item.CustomerId);
            if (customer == null)
                return 0;

            var isGuest = await _customerService.IsGuestAsync(customer, true);
            // Guests can be excluded entirely or limited to the first slot; for example, with
            // SendOnlyFirstEmailToGuests on, slot 2 for a guest returns 0 here.
            if (isGuest && !settings.SendToGuests)
                return 0;
            if (isGuest && settings.SendOnlyFirstEmailToGuests && reminderSlot > 1)
                return 0;

            // for guests, take the contact details from the billing address
            string guestEmail = null, guestFirstName = null, guestLastName = null;
            if (isGuest)
            {
                // Guest contact details come from the billing address; null names become empty
                // strings, so a non-null guestFirstName later means an address was found.
                var address = await _customerService.GetCustomerBillingAddressAsync(customer);
                if (address != null)
                {
                    guestEmail = address.Email;
                    guestFirstName = address.FirstName ?? string.Empty;
                    guestLastName = address.LastName ?? string.Empty;
                }
            }

            // The account email takes precedence over the billing-address email; with neither
            // there is no recipient, so nothing is queued.
            var toEmail = string.IsNullOrEmpty(customer.Email) ? guestEmail : customer.Email;
            if (string.IsNullOrEmpty(toEmail))
                return 0;

            var toName = await _customerService.GetCustomerFullNameAsync(customer);
            // The fallback name is used only when the customer name is empty and an address was
            // found; Trim drops the joining space when a part is empty, e.g. "Ann" and "" give
            // "Ann".
            if (string.IsNullOrEmpty(toName) && isGuest && guestFirstName != null)
                toName = (guestFirstName + " " + guestLastName).Trim();

            // load template for this store
            var templates = await _messageTemplateService.GetMessageTemplatesByNameAsync(templateName, storeId: store.Id);
            // Only the first template returned for the store is considered; if it is inactive the
            // send stops rather than trying another match.
            var template = templates.FirstOrDefault();
            if (template == null || !template.IsActive)
                return 0;

            // resolve email account
            EmailAccount emailAccount = null;
            // A configured account id that does not resolve falls back to the first account from
            // the service; with no accounts at all the reminder is skipped.
            if (settings.EmailAccountId > 0)
                emailAccount = await _emailAccountService.GetEmailAccountByIdAsync(settings.EmailAccountId);
            if (emailAccount == null)
            {
                var accounts = await _emailAccountService.GetAllEmailAccountsAsync();
                emailAccount = accounts.FirstOrDefault();
            }
            if (emailAccount == null)
                return 0;

            // A null customer language id is passed as 0, which makes ResolveLanguageIdAsync start
            // from the store default.
            var languageId = await ResolveLanguageIdAsync(customer.LanguageId ?? 0, store.DefaultLanguageId, store.Id);

            // build token bag through nopCommerce's added tokens
            var tokens = new List<Token>();
            // Store and customer tokens go in first so the guest block below can replace the
            // customer name tokens afterwards.
            await _messageTokenProvider.AddStoreTokensAsync(tokens, store, emailAccount);
            await _messageTokenProvider.AddCustomerTokensAsync(tokens, customer);

            // swap customer tokens to the visitor's name for guests
            if (isGuest && guestFirstName != null)
            {
                // Removing before adding leaves a single value per key, so the template renders
                // the billing-address names instead of the guest account's.
                tokens.RemoveAll(t => t.Key == "Customer.FullName" || t.Key == "Customer.FirstName" || t.Key == "Customer.LastName");
                tokens.Add(new Token("Customer.FullName", (guestFirstName + " " + guestLastName).Trim()));
                tokens.Add(new Token("Customer.FirstName", guestFirstName));
                tokens.Add(new Token("Customer.LastName", guestLastName));
            }

            // shopping cart link pointing back to the store's cart, prefixed with language code when SEO URLs are on
            var storeUrl = store.Url?.TrimEnd('/') ?? string.Empty;
            var cartPath = "/cart";
            // The language prefix is added only when SEO URLs for languages are on and a language
            // was resolved; a language without an SEO code keeps the plain "/cart" path.
            if (_localizationSettings.SeoFriendlyUrlsForLanguagesEnabled && languageId > 0)
            {
                var language = await _languageService.GetLanguageByIdAsync(languageId);
                if (!string.IsNullOrEmpty(language?.UniqueSeoCode))
                    cartPath = "/" + language.UniqueSeoCode + "/cart";
            }
            // The third argument marks the token so its value is not HTML-encoded when the
            // template is rendered.
            tokens.Add(new Token("Abandonedcart.CartUrl", storeUrl + cartPath, true));

            // Publishing only after every token is in place lets event consumers see and change
            // the complete list before it is used.
            await _eventPublisher.MessageTokensAddedAsync(template, tokens);

            // use a minimal DelayBeforeSend if the template doesn't have one
            var templateForQueueing = template;
            // A template delay that is null, 0 or negative counts as missing; only then is a copy
            // made, so the stored template itself is never modified.
            var injectedDelay = !(template.DelayBeforeSend.HasValue && template.DelayBeforeSend.Value > 0);
            if (injectedDelay)
            {
                // The copy carries a nonzero DelayBeforeSend so the workflow service queues the
                // email with a delay; the resulting send date is overwritten below in any case.
                templateForQueueing = new MessageTemplate
                {
                    Id = template.Id,
                    Name = template.Name,
                    BccEmailAddresses = template.BccEmailAddresses,
                    Subject = template.Subject,
                    Body = template.Body,
                    IsActive = template.IsActive,
                    AttachedDownloadId = template.AttachedDownloadId,
                    EmailAccountId = template.EmailAccountId,
                    LimitedToStores = template.LimitedToStores,
                    DelayBeforeSend = 1,
                    DelayPeriodId = 0,
                };
            }

            // queue the email
            var queuedEmailId = await _workflowMessageService.SendNotificationAsync(
                templateForQueueing,
                emailAccount,
                languageId,
                tokens,
                toEmail,
                toName,
                attachmentFilePath: null, attachmentFileName: null,
                replyToEmailAddress: null, replyToName: null,
                fromEmail: emailAccount.Email, fromName: emailAccount.DisplayName, subject: null);

            // make sure the email is not sent within the next five minutes
            if (queuedEmailId > 0)
            {
                // The queued row is reloaded because the workflow service returns only the id, and
                // the send date has to be adjusted on the row itself.
                var queuedEmail = await _queuedEmailService.GetQueuedEmailByIdAsync(queuedEmailId);
                if (queuedEmail != null)
                {
                    var minSendDate = DateTime.UtcNow.AddMinutes(AbandonedCartEmailsDefaults.SendGracePeriodMinutes);
                    // With an injected delay the date is always overwritten; otherwise it is only
                    // moved later, never earlier, so a template delay reaching past the grace
                    // period keeps its own date.
                    if (injectedDelay || (!queuedEmail.DontSendBeforeDateUtc.HasValue || queuedEmail.DontSendBeforeDateUtc.Value < minSendDate))
                    {
                        queuedEmail.DontSendBeforeDateUtc = minSendDate;
                        await _queuedEmailService.UpdateQueuedEmailAsync(queuedEmail);
                    }
                }
            }

            // This is the workflow service's id, or 0 when it queued nothing.
            return queuedEmailId;
        }

        /// <summary>
        /// Removes any queued-but-not-yet-sent reminders for this row (e.g. after the customer placed the order).
        /// For each slot whose queued email hasn't gone out, the queued-email row is deleted and the row's corresponding pointer is cleared.
        /// </summary>
        public virtual async Task<bool> CancelUnsentRemindersAsync(AbandonedCartItem item)
        {
            if (item == null)
                return false;

            // Slots 1..3 read Message1Id..Message3Id; an id of 0 marks a slot with nothing queued.
            for (var slot = 1; slot <= 3; slot++)
            {
                var queuedEmailId = slot switch { 1 => item.Message1Id, 2 => item.Message2Id, _ => item.Message3Id };
                if (queuedEmailId == 0)
                    continue;

                var queuedEmail = await _queuedEmailService.GetQueuedEmailByIdAsync(queuedEmailId);
                // When the queued row no longer exists, its id stays on the item and still counts
                // toward the return value.
                if (queuedEmail == null)
                    continue;

                // already sent — nothing to cancel
                if (queuedEmail.SentOnUtc != null)
                    continue;

                // The delete happens before the id is cleared, so if the delete throws, the row
                // still points at the email.
                await _queuedEmailService.DeleteQueuedEmailAsync(queuedEmail);
                switch (slot)
                {
                    case 1: item.Message1Id = 0; break;
                    case 2: item.Message2Id = 0; break;
                    case 3: item.Message3Id = 0; break;
                }
            }

            // True means some slot still holds an id, either for a sent email or for one whose
            // queued row was not found; false means every slot is now 0.
            return item.Message1Id != 0 || item.Message2Id != 0 || item.Message3Id != 0;
        }

        #endregion
    }
}
