// Stand-in for nopCommerce: the Nop.Web.Framework and admin area types the plug-in's controllers, models and menu use.
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Infrastructure;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Models.ShoppingCart;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Models.Extensions;

namespace Nop.Web.Framework.Menu
{
    public class SiteMapNode
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string ControllerName { get; set; }
        public string ActionName { get; set; }
        public RouteValueDictionary RouteValues { get; set; }
        public string Url { get; set; }
        public IList<SiteMapNode> ChildNodes { get; set; } = new List<SiteMapNode>();
        public string IconClass { get; set; }
        public bool Visible { get; set; }
    }

    public interface IAdminMenuPlugin : Services.Plugins.IPlugin
    {
        Task ManageSiteMapAsync(SiteMapNode rootNode);
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;

    public record BaseNopEntityModel : BaseNopModel
    {
        public int Id { get; set; }
    }

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }

    /// <summary>
    /// A grid's request as DataTables posts it (draw, start, length)
    /// </summary>
    public record BaseSearchModel : BaseNopModel
    {
        public string Draw { get; set; }
        public int Start { get; set; }
        public int Length { get; set; } = 10;
        public int Page => Length > 0 ? Start / Length + 1 : 1;
        public int PageSize => Length > 0 ? Length : int.MaxValue;
        public string AvailablePageSizes { get; set; }

        public void SetGridPageSize(int pageSize = 15)
        {
            Start = 0;
            Length = pageSize;
            AvailablePageSizes = "15, 50, 100";
        }
    }

    public record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
    {
        public IEnumerable<T> Data { get; set; }
        public string Draw { get; set; }
        public int RecordsFiltered { get; set; }
        public int RecordsTotal { get; set; }
    }
}

namespace Nop.Web.Framework.Models.Extensions
{
    public static class PagedListModelExtensions
    {
        public static TListModel PrepareToGrid<TListModel, TModel, TObject>(this TListModel listModel, BaseSearchModel searchModel,
            IPagedList<TObject> objectList, Func<IEnumerable<TModel>> dataFillFunction)
            where TListModel : BasePagedListModel<TModel> where TModel : BaseNopModel
        {
            listModel.Data = dataFillFunction();
            listModel.Draw = searchModel?.Draw;
            listModel.RecordsTotal = objectList.TotalCount;
            listModel.RecordsFiltered = objectList.TotalCount;
            return listModel;
        }
    }
}

namespace Nop.Web.Framework.Mvc
{
    public class NullJsonResult : JsonResult
    {
        public NullJsonResult() : base(null)
        {
        }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    public sealed class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) => ResourceKey = resourceKey;

        public string ResourceKey { get; }

        public override string DisplayName => EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).Result;
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    [Area("Admin")]
    public abstract class BaseAdminController : Controller
    {
        /// <summary>
        /// In this stub this answers with a bare 403 status and fixed text, whereas nopCommerce's
        /// AccessDeniedView redirects to its access-denied page.
        /// </summary>
        protected virtual IActionResult AccessDeniedView() => StatusCode(403, "You do not have permission to perform the selected operation.");

        protected virtual Task<IActionResult> AccessDeniedDataTablesJson()
        {
            return Task.FromResult<IActionResult>(StatusCode(403, new { error = "You do not have permission to perform the selected operation." }));
        }
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Warning,
        Fail,
        CopyrightRemovalKey
    }

    public record SystemWarningModel : BaseNopModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Areas.Admin.Models.ShoppingCart
{
    public record ShoppingCartItemSearchModel : BaseSearchModel
    {
        public int CustomerId { get; set; }
        public ShoppingCartType ShoppingCartType { get; set; }
    }

    public record ShoppingCartItemModel : BaseNopEntityModel
    {
        public string Store { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
        public DateTime UpdatedOn { get; set; }
    }

    public record ShoppingCartItemListModel : BasePagedListModel<ShoppingCartItemModel>;
}

namespace Nop.Web.Areas.Admin.Factories
{
    public interface IShoppingCartModelFactory
    {
        Task<ShoppingCartItemListModel> PrepareShoppingCartItemListModelAsync(ShoppingCartItemSearchModel searchModel, Customer customer);
    }

    public class ShoppingCartModelFactory : IShoppingCartModelFactory
    {
        private readonly IDateTimeHelper _dateTimeHelper;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IStoreService _storeService;

        public ShoppingCartModelFactory(IDateTimeHelper dateTimeHelper, IShoppingCartService shoppingCartService, IStoreService storeService)
        {
            _dateTimeHelper = dateTimeHelper;
            _shoppingCartService = shoppingCartService;
            _storeService = storeService;
        }

        public async Task<ShoppingCartItemListModel> PrepareShoppingCartItemListModelAsync(ShoppingCartItemSearchModel searchModel, Customer customer)
        {
            var items = new PagedList<ShoppingCartItem>(await _shoppingCartService.GetShoppingCartAsync(customer, searchModel.ShoppingCartType), searchModel.Page - 1, searchModel.PageSize);
            var models = new List<ShoppingCartItemModel>();
            foreach (var item in items)
            {
                models.Add(new ShoppingCartItemModel
                {
                    Id = item.Id,
                    Store = (await _storeService.GetStoreByIdAsync(item.StoreId))?.Name ?? string.Empty,
                    ProductId = item.ProductId,
                    Quantity = item.Quantity,
                    UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(item.UpdatedOnUtc, DateTimeKind.Utc)
                });
            }

            return new ShoppingCartItemListModel().PrepareToGrid(searchModel, items, () => models);
        }
    }
}
