/*
 * Makes nopCommerce store AbandonedCartItem under the prefixed table name that both migrations
 * hard-code.
 */
using MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Data;

public class BaseNameCompatibility : INameCompatibility
{
    public Dictionary<Type, string> TableNames => new()
    {
        { typeof(AbandonedCartItem), "ZENDATRA_AbandonedCartItem" }
    };

    /// <summary>
    /// The empty map leaves every column under its property name.
    /// </summary>
    public Dictionary<(Type, string), string> ColumnName => new();
}
