/*
 * Static holder of fixed plugin identifiers: a numeric release constant, differently cased forms
 * of the system name, a wildcard form, a virtual folder path and a release date, all read-only.
 */
namespace MelveVo.Plugin.Misc.AbandonedCartEmails
{
    /// <summary>
    /// Represents plugin constants
    /// </summary>
    public static class PluginLog
    {
        /// <summary>
        /// Being const, this number is baked into callers at compile time, unlike the properties
        /// below.
        /// </summary>
        public const int ReleaseVersion = 104;

        /// <summary>
        /// Gets the plugin system name
        /// </summary>
        public static string SystemName => "melvevo.Misc.AbandonedCartEmails";
        public static string SystemName2 => "MelveVo.Misc.AbandonedCartEmails";
        /// <summary>
        /// Prepends an asterisk to SystemName2, giving "*MelveVo.Misc.AbandonedCartEmails".
        /// </summary>
        public static string SystemName2All => "*" + SystemName2;

        public static string SystemName3 => "Melvevo_AbandonedCartEmails";

        public static string Folder => "~/Plugins/melvevo.Misc.AbandonedCartEmails";
        /// <summary>
        /// Builds a new DateTime with Unspecified kind on every read.
        /// </summary>
        public static System.DateTime NopCommerceReleaseDate => new System.DateTime(2022, 12, 20);
    }
}
