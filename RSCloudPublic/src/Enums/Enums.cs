using System;

namespace RSCloudPublic.Enums
{
    public enum TIY_TuneState
    {
        Normal = 0,
        NotStarted = 1,
        InProgress = 2,
        Complete = 3
    }

    public enum TIY_DriveType
    {
        Unknown = 0,
        FWD = 1,
        RWD = 2,
        AWD = 3
    }

    /// <summary>
    /// The state of a store purchase; its name is shown to the user.
    /// </summary>
    public enum LicensePurchaseState
    {
        Purchased = 0,
        Canceled = 1,
        Refunded = 2,
        Failed = 3,
        Restored = 4,
        PaymentPending = 5
    }

    [Flags]
    public enum LicensePurchasePlatforms
    {
        None = 0,
        Android = 1,
        iOS = 2
    }

    [Flags]
    public enum LicenseAccessFlags
    {
        None = 0
    }
}
