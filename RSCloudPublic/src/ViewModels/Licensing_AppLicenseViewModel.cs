/*
 * Property bag describing an app license's limits and purchase options; the
 * Licensing_UserLicenseViewModel constructor copies its name, grace period, flags, storage, device
 * count and RSDL.
 */
using RSCloudPublic.Enums;

namespace RSCloudPublic.ViewModels
{
    public class Licensing_AppLicenseViewModel
    {
        public string LicenseProductId { get; set; }
        public string LicenseInfoUrl { get; set; }
        public LicensePurchasePlatforms AvailablePlatforms { get; set; }
        public int MaxDevices { get; set; }
        public int GracePeriodDays { get; set; }
        public LicenseAccessFlags LicenseAccessFlags { get; set; }
        public int AnalysisStorageMB { get; set; }
        public bool HasPermanentOption { get; set; }
        public bool HasMonthlyOption { get; set; }
        public bool HasYearlyOption { get; set; }
        public long RSDL { get; set; }
        /// <summary>
        /// Defaults to empty rather than null.
        /// </summary>
        public string LicenseName { get; set; } = string.Empty;
    }
}
