/*
 * Shared constants and one read-only table for an abandoned-cart email feature: a task type and
 * name, three template names, numeric limits, and the seed subject and body for each template.
 */
namespace MelveVo.Plugin.Misc.AbandonedCartEmails
{
    public static class AbandonedCartEmailsDefaults
    {
        public const string TaskType = "MelveVo.Plugin.Misc.AbandonedCartEmails.AbandonedCartEmailsTask";
        public const string TaskName = "Abandoned Cart Emails";

        /// <summary>
        /// Each name constant is reused as the first tuple item in MessageTemplateDefinitions, so
        /// renaming one here changes both.
        /// </summary>
        public const string MessageTemplateName1 = "AbandonedCart.EmailTemplate1";
        public const string MessageTemplateName2 = "AbandonedCart.EmailTemplate2";
        public const string MessageTemplateName3 = "AbandonedCart.EmailTemplate3";

        public const int MaxEmailsPerRun = 25;
        public const int SendGracePeriodMinutes = 5;
        public const int OrderLookbackMinutes = 15;

        public const int RefreshDebounceSeconds = 60;

        /// <summary>
        /// This is static readonly rather than const because C# cannot declare an array as a
        /// constant; the field always refers to the same array, but its elements can still be
        /// reassigned.
        /// </summary>
        public static readonly (string Name, string Subject, string Body)[] MessageTemplateDefinitions =
        {
            new(MessageTemplateName1, "Abandoned Cart Email 1", "Recovery email sent after 1 hour."),
            new(MessageTemplateName2, "Abandoned Cart Email 2", "Recovery email sent after 1 day."),
            new(MessageTemplateName3, "Abandoned Cart Email 3", "Recovery email sent after 3 days.")
        };
    }
}
