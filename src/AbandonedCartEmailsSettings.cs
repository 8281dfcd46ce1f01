/*
 * Holds the plugin's persisted configuration, which is saved and deleted as a whole through the
 * nopCommerce setting service. Three numbered groups describe the reminder e-mails, each with its
 * own switch and delay.
 */
using MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Misc.AbandonedCartEmails
{
    public class AbandonedCartEmailsSettings : ISettings
    {
        public bool Enabled { get; set; }
        public int EmailAccountId { get; set; }

        public bool EnabledEmail1 { get; set; }
        /// <summary>
        /// A stage's delay is its WaitTime counted in PeriodTime units, so WaitTime1 of 4 with
        /// Hours gives four hours.
        /// </summary>
        public PeriodTime PeriodTime1 { get; set; }
        public int WaitTime1 { get; set; }

        public bool EnabledEmail2 { get; set; }
        public PeriodTime PeriodTime2 { get; set; }
        public int WaitTime2 { get; set; }

        public bool EnabledEmail3 { get; set; }
        public PeriodTime PeriodTime3 { get; set; }
        public int WaitTime3 { get; set; }

        public bool SendToGuests { get; set; }
        public bool SendOnlyFirstEmailToGuests { get; set; }

        public int ClearMessageDays { get; set; }
        public bool showDebugInfo { get; set; }
        public string SerialNumber { get; set; }

        /// <summary>
        /// UpdateAsync compares this with the release version and raises it when it is lower.
        /// </summary>
        public int Version { get; set; }
       
    }
}
