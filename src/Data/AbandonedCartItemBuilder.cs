/*
 * Defines the column layout nopCommerce uses when it creates the AbandonedCartItem table.
 * Create.TableFor in SchemaMigration reads this mapping, and the table name comes from
 * BaseNameCompatibility.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Data;

public class AbandonedCartItemBuilder : NopEntityBuilder<AbandonedCartItem>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // Seven integer columns and one date column, none nullable, so every insert must supply
        // each value; the chain order sets the column order of the created table.
        table.WithColumn(nameof(AbandonedCartItem.StoreId)).AsInt32().NotNullable()
            .WithColumn(nameof(AbandonedCartItem.RuleSequenceId)).AsInt32().NotNullable()
            .WithColumn(nameof(AbandonedCartItem.CustomerId)).AsInt32().NotNullable()
            .WithColumn(nameof(AbandonedCartItem.ShoppingCartItemId)).AsInt32().NotNullable()
            .WithColumn(nameof(AbandonedCartItem.ProductId)).AsInt32().NotNullable()
            .WithColumn(nameof(AbandonedCartItem.Status)).AsInt32().NotNullable()
            .WithColumn(nameof(AbandonedCartItem.Attempts)).AsInt32().NotNullable()
            .WithColumn(nameof(AbandonedCartItem.AbandonedCartSinceUtc)).AsDateTime().NotNullable();
    }
}
