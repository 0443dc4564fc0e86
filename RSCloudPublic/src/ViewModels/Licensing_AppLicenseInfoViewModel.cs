/*
 * Data holder for the purchase side of an app license: which platforms sell it, the product ids
 * for monthly and yearly purchase, an info URL and a description model.
 */
using RSCloudPublic.Enums;
using RSCloudPublic.BindingModels;

namespace RSCloudPublic.ViewModels
{
    public class Licensing_AppLicenseInfoViewModel
    {
        public LicensePurchasePlatforms AvailablePurchasePlatforms { get; set; }
        public string LicenseProductId { get; set; }
        public string PurchaseProductId_Monthly { get; set; }
        public string LicenseInfoUrl { get; set; }
        public string PurchaseProductId_Yearly { get; set; }
        public Licensing_AppLicenseDescriptionBindingModel LicenseInfo { get; set; }
    }
}
