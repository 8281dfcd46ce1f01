namespace MelveVo.Plugin.Misc.AbandonedCartEmails
{
    /// <summary>
    /// Represents what the licence server last granted
    /// </summary>
    public enum LicenseStatus
    {
        NotRegistered = 0,
        Trial = 1,
        TrialExpired = 2,
        Registered = 3
    }
}
