/*
 * Serves the admin pages for abandoned-cart records: a filterable, paged grid of the records, the
 * cart contents of one customer, and deletion of single or selected records. List renders the view
 * with filter options from PrepareAbandonedCartItemSearchModelAsync, and the grid then posts to
 * ItemList. ItemList loads one page of records and looks up their customers, stores, queued emails
 * and orders once each, keeping them in dictionaries keyed by id. It then builds each row, using
 * GetMessageHTMLAsync and GetOrderHTMLAsync for the link cells. Every action first checks the
 * ManageCampaigns permission, and both delete actions call the email sender's
 * CancelUnsentRemindersAsync for each record before removing it.
 */
using MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Models;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.ShoppingCart;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Web.Areas.Admin.Factories;
using Nop.Core;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Controllers
{
    /// <summary>
    /// Admin controller whose actions answer the plugin's List view and the AJAX calls made by its
    /// grids.
    /// </summary>
    public class AbandonedCartEmailsController : BaseAdminController
    {
        #region Fields

        /// <summary>
        /// Used only by Delete and DeleteSelected, once per record, before that record is removed.
        /// </summary>
        private readonly IAbandonedCartEmailSender _emailSender;

        private readonly IAbandonedCartItemService _abandonedCartItemService;
        private readonly IAddressService _addressService;
        private readonly ICustomerService _customerService;
        private readonly IDateTimeHelper _dateTimeHelper;
        private readonly ILocalizationService _localizationService;
        private readonly IOrderService _orderService;
        private readonly IPermissionService _permissionService;
        /// <summary>
        /// Used only to look up queued emails by id for the reminder columns of the grid.
        /// </summary>
        private readonly IQueuedEmailService _queuedEmailService;
        private readonly IShoppingCartModelFactory _shoppingCartModelFactory;
        private readonly IStoreContext _storeContext;
        private readonly IStoreService _storeService;
        private readonly IWebHelper _webHelper;

        #endregion

        #region Ctor

        public AbandonedCartEmailsController(IAbandonedCartEmailSender emailSender,
            IAbandonedCartItemService abandonedCartItemService,
            IAddressService addressService,
            ICustomerService customerService,
            IDateTimeHelper dateTimeHelper,
            ILocalizationService localizationService,
            IOrderService orderService,
            IPermissionService permissionService,
            IQueuedEmailService queuedEmailService,
            IShoppingCartModelFactory shoppingCartModelFactory,
            IStoreContext storeContext,
            IStoreService storeService,
            IWebHelper webHelper)
        {
            _emailSender = emailSender;

            _abandonedCartItemService = abandonedCartItemService;
            _addressService = addressService;
            _customerService = customerService;
            _dateTimeHelper = dateTimeHelper;
            _localizationService = localizationService;
            _orderService = orderService;
            _permissionService = permissionService;
            _queuedEmailService = queuedEmailService;
            _shoppingCartModelFactory = shoppingCartModelFactory;
            _storeContext = storeContext;
            _storeService = storeService;
            _webHelper = webHelper;
        }

        #endregion
        #region Private methods
        private string WrapHtmlContent(string htmlContent)
        {
            return "<html> <head> <meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" /> </head>" +
                "<body> " + htmlContent + "</body> </html>";
        }
        /// <summary>
        /// Fills the store and status dropdowns of the filter panel and sets the grid page size; a
        /// null model is replaced with a new one, so callers always get a usable model back.
        /// </summary>
        private async Task<AbandonedCartItemSearchModel> PrepareAbandonedCartItemSearchModelAsync(AbandonedCartItemSearchModel searchModel)
        {
            if (searchModel == null)
                searchModel = new AbandonedCartItemSearchModel();

            //prepare available stores
            var stores = await _storeService.GetAllStoresAsync();
            // With one store, or none, the store selector is hidden, since "All" would be the only
            // real choice.
            searchModel.HideStoresList = stores.Count < 2;

            // The "All" entry comes first with value 0 and is preselected; the stores follow in
            // the order the store service returns them, each with its numeric id as the value.
            searchModel.AvailableStores = new List<SelectListItem>
            {
                new SelectListItem
                {
                    Text = await _localizationService.GetResourceAsync("Admin.Common.All"),
                    Value = "0",
                    Selected = true
                }
            };

            foreach (var store in stores)
            {
                searchModel.AvailableStores.Add(new SelectListItem { Text = store.Name, Value = store.Id.ToString() });
            }


            // set the valid status to all option
            searchModel.AbandonedCartStatusTypeId = -1;

            // The first entry's value -1 matches AbandonedCartStatusTypeId set just above, so
            // "All" is the preselected status.
            searchModel.AbandonedCartStatusTypes = new List<SelectListItem>
            {
                new SelectListItem
                {
                    Text = await _localizationService.GetResourceAsync("Admin.Common.All"),
                    Value = "-1",
                    Selected = true
                }
            };

            // Adds one entry per AbandonedCartStatus member, with the localized enum text as the
            // label and the numeric enum value as the option value.
            foreach (AbandonedCartStatus status in Enum.GetValues(typeof(AbandonedCartStatus)))
            {
                searchModel.AbandonedCartStatusTypes.Add(new SelectListItem
                {
                    Text = await _localizationService.GetLocalizedEnumAsync(status),
                    Value = ((int)status).ToString()
                });
            }


            searchModel.SetGridPageSize();

            return searchModel;
        }
        /// <summary>
        /// Builds the cell for one reminder column. A zero id means no reminder is linked, and its
        /// "not applicable" text is returned. A linked id whose email was not loaded gives the "not
        /// exists" text. Otherwise the result is a link to the message queue edit page, labelled
        /// with the send time or the "not sent" text. For example, id 57 with SentOnUtc set links
        /// to the store location plus "Admin/MessageQueue/Edit/57", showing the send time in the
        /// user's zone.
        /// </summary>
        private async Task<string> GetMessageHTMLAsync(int messageId, QueuedEmail email)
        {
            if (messageId == 0)
            {
                return await _localizationService.GetResourceAsync("Nop.Plugin.MelveVo.AbandonedCart.Abandoned.NotApplicable");
            }
            // Also reached for negative ids, because ItemList passes a null email for any id that
            // is not above zero.
            if (email == null)
            {
                return await _localizationService.GetResourceAsync("Nop.Plugin.MelveVo.AbandonedCart.Abandoned.NotExists");
            }

            string statusText;
            if (email.SentOnUtc.HasValue)
            {
                // The value of the email.SentOnUtc is in UTC time.
                // We need to convert the time to the local user time.
                var localDate = await _dateTimeHelper.ConvertToUserTimeAsync((DateTime)email.SentOnUtc, DateTimeKind.Utc);
                // The "g" format gives the short date and short time in the current culture.
                statusText = localDate.ToString("g");
            }
            else
            {
                statusText = await _localizationService.GetResourceAsync("Nop.Plugin.MelveVo.AbandonedCart.Abandoned.Notsent");
            }

            string messageLink = _webHelper.GetStoreLocation() + "Admin/MessageQueue/Edit/" + messageId;
            return "<a target='_blank' href='" + messageLink + "'>" + statusText + "</a>";
        }

        /// <summary>
        /// Builds the order cell. An id of zero gives "NA". Any other id gives a link to the order
        /// edit page, and the creation time is appended only when the order was loaded. For
        /// example, id 12 with no loaded order yields "In order &lt;a …&gt;#12&lt;/a&gt; at " with
        /// nothing after "at".
        /// </summary>
        private async Task<string> GetOrderHTMLAsync(int orderId, Order order)
        {
            if (orderId == 0)
            {
                return "NA";
            }
            string statusLink = _webHelper.GetStoreLocation() + "Admin/Order/Edit/" + orderId;
            string statusString = "In order  <a target='_blank' href='" + statusLink + "'>#" + orderId + "</a> at ";
            if (order != null)
            {
                // The value of the order.CreatedOnUtc is in UTC time.
                // We need to convert the time to the local user time.
                var localDate = await _dateTimeHelper.ConvertToUserTimeAsync(order.CreatedOnUtc, DateTimeKind.Utc);
                statusString = statusString + " Order Status = " + localDate.ToString("g");
            }
            return statusString;
        }
        #endregion
        #region Methods
        /// <summary>
        /// Entry page of the plugin; it renders the plugin's own view by full path with a fresh
        /// filter model.
        /// </summary>
        public async Task<IActionResult> List()
        {
            //check permission
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageCampaigns))
                return AccessDeniedView();


            var model = await PrepareAbandonedCartItemSearchModelAsync(new AbandonedCartItemSearchModel());


            return View("~/Plugins/MelveVo.Plugin.Misc.AbandonedCartEmails/Views/List.cshtml", model);
        }

        /// <summary>
        /// Grid data source. Related data is looked up once per distinct id rather than once per
        /// row, so a customer or store shared by many records costs a single query.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ItemList(AbandonedCartItemSearchModel searchModel)
        {
            //check permission
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageCampaigns))
                return await AccessDeniedDataTablesJson();

            if (searchModel == null) searchModel = new AbandonedCartItemSearchModel();


            // Page is lowered by one before it is passed, so grid page 1 is requested from the
            // service as index 0.
            var items = await _abandonedCartItemService.GetAllAsync(searchModel.SearchStoreId, searchModel.AbandonedCartStatusTypeId, searchModel.Page - 1, searchModel.PageSize);

            // Pre-load related people (By Ids)
            var customerIds = items.Select(x => x.CustomerId).Distinct().ToList();
            // Per customer: display name, email, and whether the customer record still exists. A
            // missing customer gets the "customer not exists" text as its name, an empty email and
            // false.
            var customerInfo = new Dictionary<int, (string FullName, string Email, bool Exists)>();

            foreach (var cid in customerIds)
            {
                var customer = await _customerService.GetCustomerByIdAsync(cid);
                if (customer == null)
                {
                    customerInfo[cid] = (await _localizationService.GetResourceAsync("Nop.Plugin.MelveVo.AbandonedCart.Abandoned.CustomerNotExists"), string.Empty, false);
                    continue;
                }


                string fullName;

                // Guests have no full name, so the localized "Guest" label is shown instead, with
                // the best email that can be found.
                if (await _customerService.IsGuestAsync(customer))
                {
                    fullName = await _localizationService.GetResourceAsync("Admin.Customers.Customers.Guest");


                    string email = string.Empty;
                    // The billing address email is preferred. The customer's own email is the
                    // fallback when there is no billing address id, the address is not found, or
                    // its email is empty.
                    if (customer.BillingAddressId != null && customer.BillingAddressId > 0)
                    {
                        var address = await _addressService.GetAddressByIdAsync((int)customer.BillingAddressId);
                        email = address?.Email ?? string.Empty;
                    }

                    if (String.IsNullOrEmpty(email)) email = customer.Email ?? string.Empty;

                    customerInfo[cid] = (fullName, email, true); 
                }
                else
                {
                    fullName = await _customerService.GetCustomerFullNameAsync(customer);
                    string email = customer.Email ?? string.Empty;

                    customerInfo[cid] = (fullName, email, true);
                }
            }

            // Stores
            var storeIds = items.Select(x => x.StoreId).Distinct().ToList();
            var storeNames = new Dictionary<int, string>();
            foreach (var sid in storeIds)
            {
                var store = await _storeService.GetStoreByIdAsync(sid);
                storeNames[sid] = store?.Name ?? string.Empty;
            }

            // Messages and Orders
            var messageIds = items.SelectMany(x => new[] { x.Message1Id, x.Message2Id, x.Message3Id })
                                  .Where(id => id > 0).Distinct().ToList();

            var emailQueue = new Dictionary<int, QueuedEmail>();
            foreach (var mid in messageIds)
            {
                var email = await _queuedEmailService.GetQueuedEmailByIdAsync(mid);

                // Emails that are no longer in the queue are left out of the dictionary;
                // GetMessageHTMLAsync then shows the "not exists" text for them.
                if (email != null)
                {
                    emailQueue[mid] = email;
                }
            }


            // Records with no order (id zero or below) are skipped; orders that cannot be found
            // are simply absent from the dictionary.
            var orderIds = items.Select(x => x.OrderId).Where(id => id > 0).Distinct().ToList();
            var orders = new Dictionary<int, Order>();
            foreach (var oid in orderIds)
            {
                var order = await _orderService.GetOrderByIdAsync(oid);
                if (order != null)
                {
                    orders[oid] = order;
                }
            }

            // Build view models
            var rowModels = new List<AbandonedCartItemModel>(items.Count);
            foreach (var x in items)
            {
                var info = customerInfo.TryGetValue(x.CustomerId, out var ci) ? ci : (string.Empty, string.Empty, false);
                var statusText = await _localizationService.GetLocalizedEnumAsync(x.AbandonedCartStatus);

                // Apply status override based on messages queue
                if (x.AbandonedCartStatusId == (int)AbandonedCartStatus.Cleared)
                {
                    var msgs = new[] { x.Message1Id, x.Message2Id, x.Message3Id }
                        .Where(id => id > 0 && emailQueue.ContainsKey(id))
                        .Select(id => emailQueue[id])
                        .ToList();

                    // Without this check, All would be true on an empty list and the override
                    // would also hit records with no loaded reminders.
                    if (msgs.Count > 0)
                    {
                        bool allNotSent = msgs.All(e => !e.SentOnUtc.HasValue);
                        if (allNotSent)
                        {
                            statusText = await _localizationService.GetResourceAsync("Nop.Plugin.MelveVo.AbandonedCart.Abandoned.CheckCartState");
                        }
                    }
                }

                var model = new AbandonedCartItemModel
                {
                    Id = x.Id,
                    CustomerId = x.CustomerId,
                    StoreId = x.StoreId,
                    CustomerFullName = info.Item1,
                    CustomerEmail = info.Item2,
                    CustomerExists = info.Item3,
                    Store = storeNames.TryGetValue(x.StoreId, out var sname) ? sname : string.Empty,
                    AbandonedCartStatusId = x.AbandonedCartStatusId,
                    AbandonedCartStatus = statusText,
                    CreatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(x.CreatedOnUtc, DateTimeKind.Utc),
                    Message1Id = x.Message1Id,
                    Message2Id = x.Message2Id,
                    Message3Id = x.Message3Id,
                    OrderId = x.OrderId,
                    Message1HTML = await GetMessageHTMLAsync(x.Message1Id, x.Message1Id > 0 && emailQueue.TryGetValue(x.Message1Id, out var e1) ? e1 : null),
                    Message2HTML = await GetMessageHTMLAsync(x.Message2Id, x.Message2Id > 0 && emailQueue.TryGetValue(x.Message2Id, out var e2) ? e2 : null),
                    Message3HTML = await GetMessageHTMLAsync(x.Message3Id, x.Message3Id > 0 && emailQueue.TryGetValue(x.Message3Id, out var e3) ? e3 : null),
                    OrderHTML = await GetOrderHTMLAsync(x.OrderId, x.OrderId > 0 && orders.TryGetValue(x.OrderId, out var o) ? o : null),

                };

                rowModels.Add(model);
            }

            // The paged items give the grid its totals and paging data, while rowModels supplies
            // the rows that are shown.
            var gridModel = new AbandonedCartItemListModel().PrepareToGrid(searchModel, items, () => rowModels);
            return Json(gridModel);
        }

        /// <summary>
        /// Returns the shopping cart grid of the customer behind a record. An unknown customer id
        /// gives an empty grid page instead of an error, so the grid still gets a valid response.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> GetCartDetails(ShoppingCartItemSearchModel searchModel)
        {
            //check permission
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageCampaigns))
                return await AccessDeniedDataTablesJson();

            var customer = await _customerService.GetCustomerByIdAsync(searchModel.CustomerId);

            if (customer == null)
            {
                var noProducts = new PagedList<ShoppingCartItem>(new List<ShoppingCartItem>(), 0, searchModel.PageSize);

                var emptyModel = new ShoppingCartItemListModel().PrepareToGrid(searchModel, noProducts, () =>
                {
                    return new List<ShoppingCartItemModel>();
                });
                return Json(emptyModel);
            }


            // Any cart type sent with the request is overwritten, so only shopping cart items are
            // returned to this grid.
            searchModel.ShoppingCartType = ShoppingCartType.ShoppingCart;

            var model = await _shoppingCartModelFactory.PrepareShoppingCartItemListModelAsync(searchModel, customer);

            return Json(model);
        }

        /// <summary>
        /// Deletes every record whose id was selected. Ids with no matching record are skipped by
        /// the lookup. Reminders are cancelled for each record first, then all the records are
        /// deleted in one call. A null or empty selection does nothing and still reports success.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> DeleteSelected(ICollection<int> selectedIds)
        {
            //check permission
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageCampaigns))
                return AccessDeniedView();

            if (selectedIds != null && selectedIds.Any())
            {
                var items = await _abandonedCartItemService.GetByIdsAsync(selectedIds.ToList());

                foreach (var item in items)
                {
                    await _emailSender.CancelUnsentRemindersAsync(item);
                }

                // Runs only after the cancel calls for every item have finished.
                await _abandonedCartItemService.DeleteAsync(items);
            }

            return Json(new { Result = true });
        }

        /// <summary>
        /// Deletes one record after cancelling its reminders. An id that matches no record is
        /// ignored, and the same empty JSON result is returned whether or not anything was deleted.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Delete(int id)
        {
            //check permission
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageCampaigns))
                return AccessDeniedView();

            var item = await _abandonedCartItemService.GetByIdAsync(id);
            if (item != null)
            {
                await _emailSender.CancelUnsentRemindersAsync(item);
                await _abandonedCartItemService.DeleteAsync(item);
            }

            return new NullJsonResult();
        }

        #endregion
    }
}
