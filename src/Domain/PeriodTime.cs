/*
 * Units in which a configured wait time is counted.
 */
namespace MelveVo.Plugin.Misc.AbandonedCartEmails.Domain;

public enum PeriodTime
{
    Minutes = 0,
    Hours = 1,
    Days = 2
}
