/*
 * Adds two lookup indexes to the abandoned-cart table as an update migration. Every step is
 * guarded by an existence check, so it runs cleanly where the table is missing or the indexes
 * already exist; Up and Down touch only these two indexes, never the table.
 */
using FluentMigrator;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Data;

[NopMigration("2026/07/16 10:00:00:0000000", "MelveVo.AbandonedCartEmails add indexes", MigrationProcessType.Update)]
public class IndexMigration : Migration
{
    /// <summary>
    /// Must match the name in BaseNameCompatibility, or the first existence check fails and Up
    /// returns without creating anything.
    /// </summary>
    private const string TableName = "ZENDATRA_AbandonedCartItem";

    public override void Up()
    {
        if (!Schema.Table(TableName).Exists())
            return;

        if (!Schema.Table(TableName).Index("IX_ZENDATRA_ACI_Rule_Customer_Product").Exists())
        {
            // Column order lets lookups by rule, by rule and customer, or by all three use this
            // index.
            Create.Index("IX_ZENDATRA_ACI_Rule_Customer_Product")
                .OnTable(TableName)
                .OnColumn("RuleSequenceId").Ascending()
                .OnColumn("CustomerId").Ascending()
                .OnColumn("ProductId").Ascending();
        }

        if (!Schema.Table(TableName).Index("IX_ZENDATRA_ACI_Customer_Since").Exists())
        {
            // Serves queries for one customer's items filtered or ordered by abandonment time.
            Create.Index("IX_ZENDATRA_ACI_Customer_Since")
                .OnTable(TableName)
                .OnColumn("CustomerId").Ascending()
                .OnColumn("AbandonedCartSinceUtc").Ascending();
        }
    }

    public override void Down()
    {
        if (!Schema.Table(TableName).Exists())
            return;

        if (Schema.Table(TableName).Index("IX_ZENDATRA_ACI_Rule_Customer_Product").Exists())
            Delete.Index("IX_ZENDATRA_ACI_Rule_Customer_Product").OnTable(TableName);

        if (Schema.Table(TableName).Index("IX_ZENDATRA_ACI_Customer_Since").Exists())
            Delete.Index("IX_ZENDATRA_ACI_Customer_Since").OnTable(TableName);
    }
}
