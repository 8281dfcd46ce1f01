/*
 * Creates the abandoned-cart table when the plugin is installed. Up drops any existing table,
 * builds it from the entity mapping, then adds two composite indexes; Down only removes the table,
 * and the indexes go with it.
 */
using Nop.Data.Extensions;
using Nop.Data.Migrations;
using FluentMigrator;
using MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Data;

/// <summary>
/// Base schema.
/// </summary>
[NopMigration("2026/05/20 21:12:13:5451832", "MelveVo.AbandonedCartEmails base schema", MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
    protected IMigrationManager _migrationManager;

    public SchemaMigration(IMigrationManager migrationManager)
    {
        _migrationManager = migrationManager;
    }

    public override void Up()
    {
        // Dropping first means a reinstall discards existing rows instead of failing on a table
        // that already exists.
        Drop();
        Create.TableFor<AbandonedCartItem>();

        // Leads with StoreId, so lookups scoped to a store, then a rule, then a customer can use
        // it.
        Create.Index("IX_AbandonedCartEmail_StoreId_RuleSequenceId_CustomerId")
            .OnTable("ZENDATRA_AbandonedCartItem")
            .OnColumn(nameof(AbandonedCartItem.StoreId)).Ascending()
            .OnColumn(nameof(AbandonedCartItem.RuleSequenceId)).Ascending()
            .OnColumn(nameof(AbandonedCartItem.CustomerId)).Ascending();

        Create.Index("IX_AbandonedCartEmail_CustomerId_AbandonedCartSinceUtc")
            .OnTable("ZENDATRA_AbandonedCartItem")
            .OnColumn(nameof(AbandonedCartItem.CustomerId)).Ascending()
            .OnColumn(nameof(AbandonedCartItem.AbandonedCartSinceUtc)).Ascending();
    }

    public override void Down()
    {
        Drop();
    }

    private void Drop()
    {
        // Probing the Id column tells whether the table exists, so Drop does nothing on a fresh
        // database and Down can safely run twice.
        if (Schema.Table("ZENDATRA_AbandonedCartItem").Column("Id").Exists())
            Delete.Table("ZENDATRA_AbandonedCartItem");
    }
}
